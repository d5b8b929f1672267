using System;
using System.Data;
using DaltaLio.DL.DataAccess;
using EVRIVIK.Common;
using Xunit;

namespace DaltaLio.Tests.DL
{
    /// <summary>
    /// The value rules of the data layer that the engine applies per field: transformations and
    /// source keywords.
    /// </summary>
    public class RulesTests
    {
        [Theory]
        [InlineData(Transformation.GUIDFormatB, "id 0123456789ABCDEF0123456789abcdef!", "{01234567-89ab-cdef-0123-456789abcdef}")]
        [InlineData(Transformation.SubstituteBlankWithTildas, "  ", "~~~")]
        [InlineData(Transformation.BlankTargetIfTildas, "~~~", TransformationFactory.BLANK_KEYWORD)]
        [InlineData(Transformation.SAPCleanup, " ## ", "")]
        [InlineData(Transformation.HTML2Text, "<p>Hello <b>world</b></p>", "Hello world")]
        [InlineData(Transformation.RTF2Text, @"{\rtf1\ansi Hello \b world\b0}", "Hello world")]
        public void Transformation_FromFactory_TransformsValue(Transformation transformation, string input, string expected)
        {
            Assert.Equal(expected, new TransformationFactory().GetTransformation(transformation).Transform(input).Trim());
        }

        [Fact]
        public void RegisterTransformation_OnlyInReservedRange_AndThenListed()
        {
            TransformationFactory factory = new TransformationFactory();
            Assert.Throws<ArgumentException>(() => factory.RegisterTransformation(Transformation.Trim, "x", null));
            Assert.DoesNotContain(factory.GetTransformations(), e => (Transformation)e.Value == Transformation.Reserved1);

            factory.RegisterTransformation(Transformation.Reserved1, "Reverse", new Reverse());

            Assert.Contains(factory.GetTransformations(), e => (Transformation)e.Value == Transformation.Reserved1);
            Assert.Equal("cba", factory.GetTransformation(Transformation.Reserved1).Transform("abc"));
        }

        private class Reverse : ITransformation
        {
            public string Transform(string inValue)
            {
                char[] chars = inValue.ToCharArray();
                Array.Reverse(chars);
                return new string(chars);
            }
        }

        [Fact]
        public void Keywords_RowResolvesByTargetType()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("A");
            dt.Rows.Add("x");
            DataRow second = dt.Rows.Add("y");

            Assert.Equal(2, (int)KeywordsFactory.Resolve(second, typeof(int), new StringValue("$row$")));
            Assert.Equal("Row 2 of file", (string)KeywordsFactory.Resolve(second, typeof(string), new StringValue("Row $ROW$ of file")));
            Assert.Equal("$ROW$ 1", (string)KeywordsFactory.Resolve(second, typeof(int), new StringValue("$ROW$ 1")));
            Assert.Equal(DateTime.Today, (DateTime)KeywordsFactory.Resolve(second, typeof(DateTime), new StringValue("$DATE$")));
        }
    }
}
