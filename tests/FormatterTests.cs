using System;
using System.Globalization;
using System.Linq;
using MelmeTro.Formatters;
using Xunit;

namespace MelmeTro.Tests
{
    /// <summary>
    /// The SQL functions through function.Format(values, parameters) as ColumnFormatter calls it:
    /// the first argument in values, the rest in parameters. Arguments are '|'-separated; NULL is null.
    /// </summary>
    public class FormatterTests
    {
        static string Run(Type type, string args)
        {
            var a = args.Length == 0 ? new string[0] : args.Split('|').Select(x => x == "NULL" ? null : x).ToArray();
            var f = (MIRORELFormatter)Activator.CreateInstance(type);
            Assert.StartsWith("<mirorel:info title=", f.Info());
            return a.Length == 0 ? f.Format(null, new string[0]) : f.Format(a.Take(1).ToArray(), a.Skip(1).ToArray());
        }

        [Theory]
        [InlineData(typeof(ascii), "A", "65")]
        [InlineData(typeof(char2), "65", "A")]
        [InlineData(typeof(charindex), "B|abcb|3", "4")]
        [InlineData(typeof(len), "ab  ", "2")]
        [InlineData(typeof(ltrim), "  ab ", "ab ")]
        [InlineData(typeof(nchar), "8364", "\u20ac")]
        [InlineData(typeof(rtrim), " ab  ", " ab")]
        [InlineData(typeof(soundex), "Ashcraft", "A261")]
        [InlineData(typeof(space), "3", "   ")]
        [InlineData(typeof(unicode), "\u00e9t\u00e9", "233")]
        [InlineData(typeof(concat), "a|NULL|b", "ab")]
        [InlineData(typeof(patindex), "%t_r%|interesting", "3")]
        [InlineData(typeof(patindex), "[a-c]%|dab", "0")]
        [InlineData(typeof(str), "123.45|6|1", " 123.5")]
        [InlineData(typeof(str), "123.45|5|2", "123.5")]
        [InlineData(typeof(str), "12345|3", "***")]
        [InlineData(typeof(quotename), "a]b", "[a]]b]")]
        [InlineData(typeof(quotename), "a)b|)", "(a))b)")]
        [InlineData(typeof(stuff), "abcdef|2|3|ijklmn", "aijklmnef")]
        [InlineData(typeof(replace), "abcABC|b|$x", "a$xcA$xC")]
        [InlineData(typeof(substring), "abcdef|0|3", "ab")]
        [InlineData(typeof(format), "1234.5|N2|en-US", "1,234.50")]
        [InlineData(typeof(replicate), "ab|3", "ababab")]
        [InlineData(typeof(left), "abcdef|2", "ab")]
        [InlineData(typeof(left), "NULL|2", null)]
        [InlineData(typeof(reverse), "abc", "cba")]
        [InlineData(typeof(upper), "abc", "ABC")]
        [InlineData(typeof(right), "abcdef|2", "ef")]
        [InlineData(typeof(lower), "ABC", "abc")]
        public void StringFunctions(Type type, string args, string expected)
        {
            Assert.Equal(expected, Run(type, args));
        }

        [Theory]
        [InlineData(typeof(datefromparts), "2024|2|29", "2024-02-29")]
        [InlineData(typeof(datename), "month|2024-03-05", "March")]
        [InlineData(typeof(datepart), "dw|2024-03-05", "3")]
        [InlineData(typeof(datepart), "isowk|2021-01-01", "53")]
        [InlineData(typeof(datepart), "wk|2024-03-03", "10")]
        [InlineData(typeof(datetime2fromparts), "2011|8|15|14|23|44|5|1", "2011-08-15 14:23:44.5")]
        [InlineData(typeof(datetimefromparts), "2010|12|31|23|59|59|7", "2010-12-31 23:59:59.007")]
        [InlineData(typeof(eomonth), "2024-01-31|1", "2024-02-29")]
        [InlineData(typeof(isdate), "2024-02-30", "0")]
        [InlineData(typeof(smalldatetimefromparts), "2010|12|31|23|59", "2010-12-31 23:59:00")]
        [InlineData(typeof(timefromparts), "14|23|44|50|2", "14:23:44.50")]
        [InlineData(typeof(year2), "2024-03-05", "2024")]
        [InlineData(typeof(month2), "2024-03-05", "3")]
        [InlineData(typeof(day2), "2024-03-05 10:00", "5")]
        [InlineData(typeof(datediff2), "week|2024-03-02|2024-03-03", "1")]
        [InlineData(typeof(datediff2), "yy|2024-12-31|2023-01-01", "-1")]
        [InlineData(typeof(datediff2), "hour|2024-03-02 10:59|2024-03-02 11:00", "1")]
        [InlineData(typeof(dateadd2), "month|1|2024-01-31", "2024-02-29 00:00:00.000")]
        public void DateFunctions(Type type, string args, string expected)
        {
            Assert.Equal(expected, Run(type, args));
        }

        [Theory]
        [InlineData(typeof(getdate), false)]
        [InlineData(typeof(current_timestamp), false)]
        [InlineData(typeof(sysdatetime), false)]
        [InlineData(typeof(getutcdate), true)]
        [InlineData(typeof(sysutcdatetime), true)]
        public void ClockFunctions(Type type, bool utc)
        {
            var now = DateTime.ParseExact(Run(type, ""), new[] { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss.fffffff" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
            Assert.InRange((now - (utc ? DateTime.UtcNow : DateTime.Now)).TotalMinutes, -1, 1);
        }

        [Theory]
        [InlineData(typeof(AbsFormatter), "-2.5", 2.5)]
        [InlineData(typeof(acos), "1", 0)]
        [InlineData(typeof(asin), "1", Math.PI / 2)]
        [InlineData(typeof(atan), "1", Math.PI / 4)]
        [InlineData(typeof(atn2), "1|-1", Math.PI * 3 / 4)]
        [InlineData(typeof(ceiling2), "-1.5", -1)]
        [InlineData(typeof(cos), "0", 1)]
        [InlineData(typeof(cot), "1", 0.642092615934331)]
        [InlineData(typeof(degrees), "3.14159265358979", 180)]
        [InlineData(typeof(exp), "1", Math.E)]
        [InlineData(typeof(floor2), "-1.5", -2)]
        [InlineData(typeof(log), "8|2", 3)]
        [InlineData(typeof(log10), "1000", 3)]
        [InlineData(typeof(pi), "", Math.PI)]
        [InlineData(typeof(power), "2|10", 1024)]
        [InlineData(typeof(radians), "180", Math.PI)]
        [InlineData(typeof(round2), "2.675|2", 2.68)]
        [InlineData(typeof(round2), "-748.58|-1", -750)]
        [InlineData(typeof(round2), "150.759|1|1", 150.7)]
        [InlineData(typeof(sign), "-3", -1)]
        [InlineData(typeof(sin), "0", 0)]
        [InlineData(typeof(sqrt2), "16", 4)]
        [InlineData(typeof(square), "3", 9)]
        [InlineData(typeof(tan), "0", 0)]
        [InlineData(typeof(expr2), "@p1 * (@p2 + 1) - @p10|2|3|0|0|0|0|0|0|0|0.5", 7.5)]
        public void MathFunctions(Type type, string args, double expected)
        {
            Assert.Equal(expected, double.Parse(Run(type, args)), 9);
        }

        [Fact]
        public void RandIsInRangeAndRepeatsItsSeed()
        {
            Assert.InRange(double.Parse(Run(typeof(rand2), "")), 0, 1);
            Assert.Equal(Run(typeof(rand2), "7"), Run(typeof(rand2), "7"));
            Assert.Null(Run(typeof(expr2), "@p1 + 1|NULL"));
        }

        [Theory]
        [InlineData(typeof(atan), "1|2")]
        [InlineData(typeof(left), "abc")]
        [InlineData(typeof(concat), "a")]
        [InlineData(typeof(rand2), "1|2")]
        [InlineData(typeof(getdate), "1")]
        [InlineData(typeof(cos), "x")]
        [InlineData(typeof(left), "abc|x")]
        [InlineData(typeof(datefromparts), "2024|x|1")]
        [InlineData(typeof(datefromparts), "2023|2|29")]
        [InlineData(typeof(day2), "not a date")]
        [InlineData(typeof(datepart), "fortnight|2024-01-01")]
        [InlineData(typeof(sqrt2), "-1")]
        [InlineData(typeof(substring), "abc|1|-1")]
        [InlineData(typeof(expr2), "@p2 + 1|1")]
        [InlineData(typeof(expr2), "@p1 +|1")]
        public void BadArgumentsThrow(Type type, string args)
        {
            Assert.Throws<MIRORELException>(() => Run(type, args));
        }
    }
}
