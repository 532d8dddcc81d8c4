/*
 * Checks the conversion extension methods that turn strings and boxed objects into numbers, dates,
 * booleans and cultures. When input is null, DBNull or does not parse, they fall back to the
 * default the caller passes. Also covers the text helpers for truncating, defaulting empty values
 * and quoting for SQL.
 */
using System;
using Xunit;

namespace Velviro.DataAccess.Tests
{
    public class ExtensionMethodsTests
    {
        [Fact]
        public void String_conversions_parse_or_give_the_default()
        {
            Assert.Equal(42, "42".ToInt(-1));
            // The whole string must parse, so a trailing letter gives -1.
            Assert.Equal(-1, "4x".ToInt(-1));
            Assert.Equal(1.5f, "1.5".ToFloat(0f));
            Assert.Equal(0.0, "x".ToDouble(0.0));
            Assert.Equal(new DateTime(2024, 1, 2), "2024-01-02".ToDateTime(DateTime.MinValue));
            Assert.Null("not a date".ToNullableDateTime(null));
            Assert.Equal("fr-FR", "fr-FR".ToCultureInfo("en-US").Name);
            // An unknown culture name falls back to the default culture.
            Assert.Equal("en-US", "no-such-culture".ToCultureInfo("en-US").Name);
        }

        [Fact]
        public void Bool_conversions_take_extended_values_only_when_asked()
        {
            Assert.True("TRUE".ToBool(false));
            // Without the second argument only true/false text is accepted, ignoring case. With
            // it, YES with spaces and 0 are accepted too.
            Assert.False("yes".ToBool(false));
            Assert.True(" YES ".ToBool(false, true));
            Assert.False("0".ToBool(true, true));
            Assert.True("True".ToBool(false, true));
            Assert.Null("  ".ToNullableBool(null, true));
            // In extended mode a boxed long 1 counts as true.
            Assert.True(((object)1L).ToBool(false, true));
            Assert.True(DBNull.Value.ToBool(true));
        }

        [Fact]
        public void Object_conversions_parse_the_text_or_give_the_default()
        {
            Assert.Equal(7, ((object)7).ToInt(-1));
            // A double with a fraction is not rounded; the default comes back.
            Assert.Equal(-1, ((object)3.7).ToInt(-1));
            Assert.Null(DBNull.Value.ToNullableInt());
            // Unparsable text gives -1 here, while DBNull gives null.
            Assert.Equal(-1, ((object)"abc").ToNullableInt());
            Assert.Equal(1.25m, ((object)"1.25").ToDecimal(0m));
            Assert.Equal(2.5, ((object)2.5).ToDouble(0.0));
            Assert.Equal(0f, ((object)null).ToFloat(0f));
            Assert.Equal(new DateTime(2024, 1, 2), ((object)"2024-01-02").ToDateTime(DateTime.MinValue));
            Assert.Null(DBNull.Value.ToNullableDateTime());
            Assert.Null(((object)"not a date").ToNullableDateTime());
        }

        [Fact]
        public void Text_helpers_truncate_default_and_encode()
        {
            Assert.Equal("abc", "abcdef".Truncate(3));
            Assert.Null(((string)null).Truncate(3));
            // Four characters are kept and three dots added, so the result is longer than the
            // limit.
            Assert.Equal("abcd...", "abcdef".TruncateWithEllipsis(4));
            Assert.Equal("ab", "ab".TruncateWithEllipsis(4));
            Assert.Equal("default", ((object)null).ToStringOrDefault("default"));
            Assert.Equal("default", "".ToStringOrDefault("default"));
            // Single quotes are doubled.
            Assert.Equal("O''Neil", "O'Neil".EncodeForSQL(""));
        }
    }
}
