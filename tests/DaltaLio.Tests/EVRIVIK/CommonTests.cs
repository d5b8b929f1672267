using System;
using System.Collections.Generic;
using EVRIVIK.Common;
using EVRIVIK.Containers;
using EVRIVIK.Statistics;
using EVRIVIK.Reflection;
using Xunit;
using static EVRIVIK.Reflection.EnumElement;

namespace DaltaLio.Tests.EVRIVIK
{
    [UseDisplayName, DefaultValue(Shade.Blue)]
    public enum Shade
    {
        [DisplayName("Bright red")] Red = 1,
        Green = 2,
        Blue = 3,
        [ExcludeField] Hidden = 4,
        DarkGrey = 5,
    }

    public class CommonTests
    {
        // Loose value conversion: the engine and the providers read cells, attributes and
        // settings through these wrappers.
        [Fact]
        public void Null_text_is_null_and_empty_text_is_only_blank()
        {
            StringValue none = ((string)null).AssistedStringValue();
            StringValue empty = "".AssistedStringValue();

            Assert.True(none.IsNull);
            Assert.False(empty.IsNull);
            Assert.True(empty.IsBlank);
        }

        [Fact]
        public void Blank_and_unreadable_text_give_the_defaults()
        {
            Assert.Equal(0, "".AssistedStringValue().IntValue);
            Assert.Equal(0, "xyz".AssistedStringValue().IntValue);
            Assert.False("xyz".AssistedStringValue().IsInt);
        }

        [Fact]
        public void Int_text_takes_parentheses_as_negative_and_falls_back_to_hex()
        {
            Assert.Equal(-1000, "(1000)".AssistedStringValue().IntValue);
            Assert.Equal(255, "FF".AssistedStringValue().IntValue);
        }

        [Fact]
        public void Bool_text_is_read_from_keywords_and_other_text_is_not_bool()
        {
            Assert.True(" yes ".AssistedStringValue().BoolValue);
            Assert.False("off".AssistedStringValue().BoolValue);
            Assert.False("2".AssistedStringValue().IsBool);
        }

        [Fact]
        public void Negative_number_is_true_as_bool()
        {
            // Yes/no values are often written as -1 for yes, e.g. in exports from MS Access.
            Assert.True((-1).AssistedObjectValue().BoolValue);
        }

        [Fact]
        public void Text_with_only_a_time_is_a_time_without_a_date()
        {
            StringValue time = "14:30".AssistedStringValue();
            Assert.True(time.IsTime);
            Assert.False(time.HasDate);
        }

        [Fact]
        public void Database_nulls_and_empty_markers_are_null_objects()
        {
            Assert.True(DBNull.Value.AssistedObjectValue().IsNull);
            Assert.True(Guid.Empty.AssistedObjectValue().IsNull);
            Assert.True(DateTime.MinValue.AssistedObjectValue().IsNull);
            Assert.True(new byte[0].AssistedObjectValue().IsNull);
            Assert.False(0.AssistedObjectValue().IsNull);
        }

        [Fact]
        public void Coalesce_skips_null_and_empty_values()
        {
            Assert.Equal("x", ValueAssistant.Coalesce<string>(null, "", "x", "y"));
            Assert.True(ValueAssistant.Coalesce(new ValueAssistant[] { "".AssistedStringValue() }).IsNull);
        }

        [Fact]
        public void Text_converts_to_enum_through_its_name()
        {
            Assert.Equal(Shade.Green, "Green".AssistedStringValue().ToEnum<Shade>());
            Assert.Equal(Shade.Blue, "".AssistedStringValue().ToEnum<Shade>());
        }

        // Enum metadata: the wizard lists enum members by display name and reads them back.
        [Fact]
        public void Display_name_comes_from_the_attribute_or_the_split_member_name()
        {
            Assert.Equal("Bright red", ToEnumElement(Shade.Red).DisplayName);
            Assert.Equal("Dark Grey", ToEnumElement(Shade.DarkGrey).DisplayName);
            Assert.Equal("Bright red", ToEnumElement(Shade.Red).ToString());
        }

        [Fact]
        public void Parsing_accepts_name_display_name_and_number()
        {
            Assert.Equal(Shade.Green, ToEnum<Shade>("Green"));
            Assert.Equal(Shade.Red, ToEnum<Shade>("Bright red"));
            Assert.Equal(Shade.DarkGrey, ToEnum<Shade>("Dark Grey"));
            Assert.Equal(Shade.Green, ToEnum<Shade>(2));
        }

        [Fact]
        public void Unknown_text_parses_to_the_declared_default()
        {
            Assert.Equal(Shade.Blue, ToEnum<Shade>("Purple"));
        }

        [Fact]
        public void Excluded_members_are_left_out_of_the_list()
        {
            var names = ConstructList(typeof(Shade)).ConvertAll(e => e.Name);

            Assert.Equal(new[] { "Red", "Green", "Blue", "DarkGrey" }, names);
        }

        [Fact]
        public void Linking_with_a_weight_sets_the_link_weight()
        {
            var g = new Graph();
            Assert.Equal(2.5f, g.LinkNode(g.CreateNewNode("a"), g.CreateNewNode("b"), 2.5f).Weight);
        }

        // Statistics: weights apply to every point, and the outputs combined stay as they were.
        [Fact]
        public void Combine_weights_every_point_and_leaves_the_outputs_unchanged()
        {
            var a = new Analytics.PredictiveAnalytics<int, double>.Output() { Distribution = new List<Analytics.XY<double, double>>() { new Analytics.XY<double, double>() { X = 1, Y = 1 } } };
            var b = new Analytics.PredictiveAnalytics<int, double>.Output() { Distribution = new List<Analytics.XY<double, double>>() { new Analytics.XY<double, double>() { X = 2, Y = 1 } } };
            Assert.Equal(1.75, Analytics.Combine(new List<Analytics.PredictiveAnalytics<int, double>.Output>() { a, b }, new List<double>() { 1, 3 }).WeightedAverage);
            Assert.Equal(3, Analytics.Combine(new List<Analytics.PredictiveAnalytics<int, double>.Output>() { a, a }, new List<double>() { 2, 1 }).Distribution[0].Y);
            Assert.Equal(1, a.Distribution[0].Y);

            var c = new Analytics.PredictiveAnalytics<int, decimal>.Output() { Distribution = new List<Analytics.XY<decimal, decimal>>() { new Analytics.XY<decimal, decimal>() { X = 1, Y = 1 } } };
            var d = new Analytics.PredictiveAnalytics<int, decimal>.Output() { Distribution = new List<Analytics.XY<decimal, decimal>>() { new Analytics.XY<decimal, decimal>() { X = 2, Y = 1 } } };
            Assert.Equal(1.75m, Analytics.Combine(new List<Analytics.PredictiveAnalytics<int, decimal>.Output>() { c, d }, new List<double>() { 1, 3 }).WeightedAverage);
            Assert.Equal(1m, c.Distribution[0].Y);
        }

        [Fact]
        public void Trendline_of_500_points_finds_the_line()
        {
            var values = new double[500];
            for (int i = 0; i < values.Length; i++) values[i] = 2 * i + 1;
            double alpha, beta;
            Analytics.Trendline_SE(values, out alpha, out beta);
            Assert.Equal(2, alpha, 6);
            Assert.Equal(1, beta, 6);
        }

        // Berlin's repeated hour reads as standard time, as TimeZoneInfo does; a time in the spring
        // gap moves forward by the gap.
        [Fact]
        public void Wall_times_at_the_daylight_saving_changes_convert_to_utc()
        {
            var tz = Singleton<TimeZoneConverter>.Instance;
            Assert.Equal(new DateTime(2021, 10, 31, 1, 30, 0), tz.ConvertToUtc(new DateTime(2021, 10, 31, 2, 30, 0), "Europe/Berlin"));
            Assert.Equal(new DateTime(2021, 3, 28, 1, 30, 0), tz.ConvertToUtc(new DateTime(2021, 3, 28, 2, 30, 0), "Europe/Berlin"));
        }
    }
}
