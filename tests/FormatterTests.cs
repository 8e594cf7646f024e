/*
 * Evaluates each SQL function on a single row item and compares its string result. Run turns
 * '|'-separated arguments into a0, a1, ... attributes, builds the call text, parses it as the
 * first column of a SELECT and evaluates it with ComputedColumn against one shared
 * FunctionRegistry. Math results are parsed to double and compared to nine decimals, clock results
 * are checked against the current time, and invalid calls must throw.
 */
using System;
using System.Globalization;
using System.Linq;
using MelmeTro.Support;
using SqlQueryBuilder;
using Xunit;

namespace MelmeTro.Tests
{
    /// <summary>
    /// The SQL functions looked up through FunctionRegistry and applied the way ComputedColumn does:
    /// the call is parsed from SQL, its column arguments a0, a1, ... are read from the row item.
    /// Arguments are '|'-separated; NULL leaves the column unset. A name with '(' is the whole call.
    /// </summary>
    public class FormatterTests
    {
        static readonly FunctionRegistry Registry = new FunctionRegistry(false);

        static string Run(string name, string args)
        {
            // An empty argument string yields no columns, so PI becomes PI().
            var a = args.Length == 0 ? new string[0] : args.Split('|');
            MIRORELItem item = ItemFactory.NewItem();
            for (int i = 0; i < a.Length; i++)
                if (a[i] != "NULL")
                    item.SetAttr("a" + i, a[i]);
            // For example, "CHARINDEX" with "B|abcb|3" becomes CHARINDEX(a0, a1, a2).
            string call = name.Contains("(") ? name : name + "(" + string.Join(", ", a.Select((x, i) => "a" + i)) + ")";
            // The cast requires the first selected column to be a function call.
            var function = (FunctionCall)QueryStatement.Parse("SELECT " + call + " FROM t").GetSelect().Columns[0];
            return new ComputedColumn(function, Registry).Evaluate(item);
        }

        /// <summary>
        /// Positions are 1-based: CHARINDEX from 3 finds the second b at 4. LEN ignores trailing
        /// spaces. SUBSTRING from 0 for 3 counts a position before the first character, giving
        /// "ab". STR marks a number that does not fit its width with stars. PATINDEX [a-c]% fails
        /// on "dab" because the pattern must match from the start. REPLACE ignores case and treats
        /// "$x" literally. A NULL argument to LEFT gives null.
        /// </summary>
        [Theory]
        [InlineData("ASCII", "A", "65")]
        [InlineData("CHAR", "65", "A")]
        [InlineData("CHARINDEX", "B|abcb|3", "4")]
        [InlineData("LEN", "ab  ", "2")]
        [InlineData("LTRIM", "  ab ", "ab ")]
        [InlineData("NCHAR", "8364", "\u20ac")]
        [InlineData("RTRIM", " ab  ", " ab")]
        [InlineData("SOUNDEX", "Ashcraft", "A261")]
        [InlineData("SPACE", "3", "   ")]
        [InlineData("UNICODE", "\u00e9t\u00e9", "233")]
        [InlineData("CONCAT", "a|NULL|b", "ab")]
        [InlineData("PATINDEX", "%t_r%|interesting", "3")]
        [InlineData("PATINDEX", "[a-c]%|dab", "0")]
        [InlineData("STR", "123.45|6|1", " 123.5")]
        [InlineData("STR", "123.45|5|2", "123.5")]
        [InlineData("STR", "12345|3", "***")]
        [InlineData("QUOTENAME", "a]b", "[a]]b]")]
        [InlineData("QUOTENAME", "a)b|)", "(a))b)")]
        [InlineData("STUFF", "abcdef|2|3|ijklmn", "aijklmnef")]
        [InlineData("REPLACE", "abcABC|b|$x", "a$xcA$xC")]
        [InlineData("SUBSTRING", "abcdef|0|3", "ab")]
        [InlineData("FORMAT", "1234.5|N2|en-US", "1,234.50")]
        [InlineData("REPLICATE", "ab|3", "ababab")]
        [InlineData("LEFT", "abcdef|2", "ab")]
        [InlineData("LEFT", "NULL|2", null)]
        [InlineData("REVERSE", "abc", "cba")]
        [InlineData("UPPER", "abc", "ABC")]
        [InlineData("RIGHT", "abcdef|2", "ef")]
        [InlineData("LOWER", "ABC", "abc")]
        public void StringFunctions(string type, string args, string expected)
        {
            Assert.Equal(expected, Run(type, args));
        }

        /// <summary>
        /// DATEPART dw counts Sunday as 1, so Tuesday 2024-03-05 gives 3; 2021-01-01 falls in ISO
        /// week 53. DATEDIFF counts boundaries crossed: Saturday to Sunday is 1 week, and 10:59 to
        /// 11:00 is 1 hour. DATEADD and EOMONTH clamp January 31 plus one month to February 29.
        /// </summary>
        [Theory]
        [InlineData("DATEFROMPARTS", "2024|2|29", "2024-02-29")]
        [InlineData("DATENAME", "month|2024-03-05", "March")]
        [InlineData("DATEPART", "dw|2024-03-05", "3")]
        [InlineData("DATEPART", "isowk|2021-01-01", "53")]
        [InlineData("DATEPART", "wk|2024-03-03", "10")]
        [InlineData("DATETIME2FROMPARTS", "2011|8|15|14|23|44|5|1", "2011-08-15 14:23:44.5")]
        [InlineData("DATETIMEFROMPARTS", "2010|12|31|23|59|59|7", "2010-12-31 23:59:59.007")]
        [InlineData("EOMONTH", "2024-01-31|1", "2024-02-29")]
        [InlineData("ISDATE", "2024-02-30", "0")]
        [InlineData("SMALLDATETIMEFROMPARTS", "2010|12|31|23|59", "2010-12-31 23:59:00")]
        [InlineData("TIMEFROMPARTS", "14|23|44|50|2", "14:23:44.50")]
        [InlineData("YEAR", "2024-03-05", "2024")]
        [InlineData("MONTH", "2024-03-05", "3")]
        [InlineData("DAY", "2024-03-05 10:00", "5")]
        [InlineData("DATEDIFF", "week|2024-03-02|2024-03-03", "1")]
        [InlineData("DATEDIFF", "yy|2024-12-31|2023-01-01", "-1")]
        [InlineData("DATEDIFF", "hour|2024-03-02 10:59|2024-03-02 11:00", "1")]
        [InlineData("DATEADD", "month|1|2024-01-31", "2024-02-29 00:00:00.000")]
        public void DateFunctions(string type, string args, string expected)
        {
            Assert.Equal(expected, Run(type, args));
        }

        [Theory]
        [InlineData("GETDATE", false)]
        [InlineData("CURRENT_TIMESTAMP", false)]
        [InlineData("SYSDATETIME", false)]
        [InlineData("GETUTCDATE", true)]
        [InlineData("SYSUTCDATETIME", true)]
        public void ClockFunctions(string type, bool utc)
        {
            // Both three and seven fraction digits are accepted, so either clock precision parses.
            var now = DateTime.ParseExact(Run(type, ""), new[] { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss.fffffff" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
            // Allows one minute of drift from local or UTC time, as the case requires.
            Assert.InRange((now - (utc ? DateTime.UtcNow : DateTime.Now)).TotalMinutes, -1, 1);
        }

        /// <summary>
        /// ROUND(2.675, 2) gives 2.68 although the binary double is slightly below 2.675. A
        /// negative length rounds left of the point, so -748.58 becomes -750. A nonzero third
        /// argument truncates, so 150.759 becomes 150.7.
        /// </summary>
        [Theory]
        [InlineData("ABS", "-2.5", 2.5)]
        [InlineData("ACOS", "1", 0)]
        [InlineData("ASIN", "1", Math.PI / 2)]
        [InlineData("ATAN", "1", Math.PI / 4)]
        [InlineData("ATN2", "1|-1", Math.PI * 3 / 4)]
        [InlineData("CEILING", "-1.5", -1)]
        [InlineData("COS", "0", 1)]
        [InlineData("COT", "1", 0.642092615934331)]
        [InlineData("DEGREES", "3.14159265358979", 180)]
        [InlineData("EXP", "1", Math.E)]
        [InlineData("FLOOR", "-1.5", -2)]
        [InlineData("LOG", "8|2", 3)]
        [InlineData("LOG10", "1000", 3)]
        [InlineData("PI", "", Math.PI)]
        [InlineData("POWER", "2|10", 1024)]
        [InlineData("RADIANS", "180", Math.PI)]
        [InlineData("ROUND", "2.675|2", 2.68)]
        [InlineData("ROUND", "-748.58|-1", -750)]
        [InlineData("ROUND", "150.759|1|1", 150.7)]
        [InlineData("SIGN", "-3", -1)]
        [InlineData("SIN", "0", 0)]
        [InlineData("SQRT", "16", 4)]
        [InlineData("SQUARE", "3", 9)]
        [InlineData("TAN", "0", 0)]
        [InlineData("EXPR(a0 * a1 - a2)", "2|3|0.5", 5.5)]
        public void MathFunctions(string type, string args, double expected)
        {
            // The last argument is the number of decimal places compared.
            Assert.Equal(expected, double.Parse(Run(type, args)), 9);
        }

        [Fact]
        public void RandIsInRangeAndRepeatsItsSeed()
        {
            Assert.InRange(double.Parse(Run("RAND", "")), 0, 1);
            // The same seed gives the same value.
            Assert.Equal(Run("RAND", "7"), Run("RAND", "7"));
            // A null column makes the whole expression null.
            Assert.Null(Run("EXPR(a0 + 1)", "NULL"));
        }

        /// <summary>
        /// Covers wrong argument counts, non-numeric text, an invalid date (2023-02-29), an unknown
        /// date part, out-of-domain values such as SQRT(-1), a negative length and an unknown
        /// function.
        /// </summary>
        [Theory]
        [InlineData("ATAN", "1|2")]
        [InlineData("LEFT", "abc")]
        [InlineData("CONCAT", "a")]
        [InlineData("RAND", "1|2")]
        [InlineData("GETDATE", "1")]
        [InlineData("COS", "x")]
        [InlineData("LEFT", "abc|x")]
        [InlineData("DATEFROMPARTS", "2024|x|1")]
        [InlineData("DATEFROMPARTS", "2023|2|29")]
        [InlineData("DAY", "not a date")]
        [InlineData("DATEPART", "fortnight|2024-01-01")]
        [InlineData("SQRT", "-1")]
        [InlineData("SUBSTRING", "abc|1|-1")]
        [InlineData("EXPR(a0 * 2)", "x")]
        [InlineData("NOSUCH", "1")]
        public void BadArgumentsThrow(string type, string args)
        {
            // ThrowsAny accepts any exception type, so these cases fix only that evaluation fails.
            Assert.ThrowsAny<Exception>(() => Run(type, args));
        }
    }
}
