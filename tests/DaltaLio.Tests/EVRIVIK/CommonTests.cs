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

        [Fact]
        public void Thread_safe_dictionary_removes_only_what_it_holds()
        {
            var d = new ThreadSafeDictionary<string, int>() { { "a", 1 } };
            Assert.False(d.Contains(new KeyValuePair<string, int>("a", 2)));
            Assert.False(d.Remove(new KeyValuePair<string, int>("a", 2)));
            Assert.Equal(1, d["a"]);
            Assert.True(d.Remove(new KeyValuePair<string, int>("a", 1)));
            Assert.False(d.Remove("a"));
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

        [Fact]
        public void Trendlines_of_50000_points_find_the_line()
        {
            var values = new double[50000];
            var amounts = new decimal[values.Length];
            for (int i = 0; i < values.Length; i++) amounts[i] = (decimal)(values[i] = 2 * i + 1);
            double a, b;
            decimal c, d;
            Analytics.Trendline_SE(values, out a, out b);
            Assert.Equal(2, a, 6);
            Analytics.Trendline(values, out a, out b);
            Assert.Equal(2, a, 6);
            Analytics.Trendline_SE(amounts, out c, out d);
            Assert.Equal(2m, Math.Round(c, 6));
            Analytics.Trendline(amounts, out c, out d);
            Assert.Equal(2m, Math.Round(c, 6));
        }

        [Fact]
        public void A_perfect_fit_predicts_its_line_and_a_zero_sigma_holds_all_at_the_mean()
        {
            var xy = new List<Analytics.XY<int, double>>();
            var xyM = new List<Analytics.XY<int, decimal>>();
            for (int i = 0; i < 4; i++)
            {
                xy.Add(new Analytics.XY<int, double>() { X = i, Y = 2 * i + 1 });
                xyM.Add(new Analytics.XY<int, decimal>() { X = i, Y = 2 * i + 1 });
            }
            Assert.Equal(11, Analytics.PredictFutureValue(xy, 5, 0.1).WeightedAverage);
            Assert.Equal(11m, Analytics.PredictFutureValue(xyM, 5, 0.1m).WeightedAverage);
            Assert.Equal(1, Analytics.NormalProbabilityLeft(5d, 0d, 6d));
        }

        [Fact]
        public void Quartiles_come_from_the_count_and_an_empty_list_has_no_outliers()
        {
            Assert.Equal(6, Analytics.ComputeOutliers(new List<double>() { 1, 2, 3, 4, 5, 6, 7 }).Q3);
            Assert.Empty(Analytics.TrimOutliers(new List<double>(), false));
            Assert.Empty(Analytics.ListOfOutliers(new List<decimal>(), true));
        }

        [Fact]
        public void Median_is_the_middle_value()
        {
            Assert.Equal(5, Analytics.Median(new List<double>() { 5 }));
            Assert.Equal(0, Analytics.Median(new List<double>() { 3, -1, 2, -5, 0 }));
            Assert.Equal(3m, Analytics.Median(new List<decimal>() { 100, 1, 2, 4, 3 }));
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
