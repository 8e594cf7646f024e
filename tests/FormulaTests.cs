/*
 * Evaluates spreadsheet formulas against an in-memory grid and checks the rewriting and analysis
 * helpers. Cells serves the values and one named range through IFormulaSource, and Run renders
 * each result so that numbers, booleans, text and error values can be compared as strings. The
 * remaining tests call FormulaEngine.Shift, Offset and Precedents directly. Evaluation problems
 * come back as error values, while malformed syntax throws FormulaException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelmeTro.ExcelOps.calc;
using Xunit;

namespace MelmeTro.Tests
{
    /// <summary>
    /// The formula engine through FormulaEngine.Evaluate, in cell H10 of Sheet1, over the cells
    /// below (the workbook's side of IFormulaSource). Results show text results quoted.
    /// </summary>
    public class FormulaTests
    {
        /// <summary>
        /// Keys are "sheet!row,column" with 1-based indexes, so "Sheet1!1,2" is B1 (the text "10")
        /// and "Sheet1!5,7" is G5.
        /// </summary>
        sealed class Cells : IFormulaSource
        {
            static readonly Dictionary<string, object> Given = new Dictionary<string, object>
            {
                ["Sheet1!1,1"] = 1d, ["Sheet1!2,1"] = 2d, ["Sheet1!3,1"] = 3d, ["Sheet1!4,1"] = "x",
                ["Sheet1!1,2"] = "10", ["Sheet1!2,2"] = true, ["Sheet1!3,2"] = FormulaError.Get("#div/0!"),
                ["Sheet1!1,4"] = "apple", ["Sheet1!2,4"] = "banana", ["Sheet1!3,4"] = "cherry",
                ["Sheet1!1,5"] = 1.5, ["Sheet1!2,5"] = 2.5, ["Sheet1!3,5"] = 3.5, ["Sheet1!5,7"] = 45000d,
                ["Sheet1!7,1"] = 10d, ["Sheet1!7,2"] = 20d, ["Sheet1!7,3"] = 30d,
                ["Sheet1!8,1"] = "ten", ["Sheet1!8,2"] = "twenty", ["Sheet1!8,3"] = "thirty",
                ["My Sheet!1,1"] = 100d, ["Data!1,1"] = 5d, ["Data!2,1"] = 6d, ["Data!3,1"] = 7d,
            };

            /// <summary>
            /// For "Sheet1!3,2", splitting on '!' gives the sheet, splitting on both '!' and ','
            /// gives "3" second, and splitting on ',' gives "2" second; sheet names must contain
            /// neither character.
            /// </summary>
            readonly Dictionary<(string, int, int), object> values = Given.ToDictionary(
                g => (g.Key.Split('!')[0], int.Parse(g.Key.Split('!', ',')[1]), int.Parse(g.Key.Split(',')[1])), g => g.Value);

            public object GetCellValue(string sheet, int row, int column)
            {
                // A missing key yields null, which the engine treats as a blank cell.
                values.TryGetValue((sheet, row, column), out object value);
                return value;
            }

            /// <summary>
            /// Rates points at Data!A1:A3, which holds 5, 6 and 7, a sum of 18.
            /// </summary>
            public string GetNameReference(string name) => name == "Rates" ? "Data!$A$1:$A$3" : null;
        }

        static readonly Cells Source = new Cells();

        static string Run(string formula)
        {
            object value = FormulaEngine.Evaluate(formula, "Sheet1", 10, 8, Source);
            // "R" keeps doubles round-trippable in invariant form; error values fall through to
            // ToString.
            return value is double d ? d.ToString("R", CultureInfo.InvariantCulture) : value is bool b ? (b ? "TRUE" : "FALSE")
                : value is string s ? "'" + s + "'" : value.ToString();
        }

        /// <summary>
        /// -2^2 is 4 because negation binds tighter than ^, and 2^3^2 is 64 because ^ groups left.
        /// 10/4-50% is 2.5 - 0.5. In 1+2&amp;3, + binds tighter than &amp;, giving "33". Text
        /// comparison ignores case, and a number sorts below text. Blank A5 equals both 0 and "".
        /// </summary>
        [Theory]
        [InlineData("1+2*3", "7")]
        [InlineData("(1+2)*3", "9")]
        [InlineData("-2^2", "4")]
        [InlineData("2^3^2", "64")]
        [InlineData("10/4-50%", "2")]
        [InlineData("1+2&3", "'33'")]
        [InlineData("\"a\"\"b\"&1&TRUE", "'a\"b1TRUE'")]
        [InlineData("1+\"2\"", "3")]
        [InlineData("2*3=6", "TRUE")]
        [InlineData("\"abc\"=\"ABC\"", "TRUE")]
        [InlineData("1<\"a\"", "TRUE")]
        [InlineData("\"b\"<>\"a\"", "TRUE")]
        [InlineData("2<=1", "FALSE")]
        [InlineData("A5=0", "TRUE")]
        [InlineData("A5=\"\"", "TRUE")]
        public void Operators(string formula, string expected) => Assert.Equal(expected, Run(formula));

        /// <summary>
        /// Text and booleans inside ranges are skipped: SUM(A:A) is 1+2+3+10 = 16, skipping "x".
        /// SUM(1:2) is A1, E1, A2 and E2, or 1+1.5+2+2.5 = 7. SUM(B1:B2) is 0, but the same values
        /// passed directly count as 10 + 1. Doubling E1:E12 gives 0, and E10, in the formula's own
        /// row, is blank.
        /// </summary>
        [Theory]
        [InlineData("A1+A2", "3")]
        [InlineData("SUM($A$1:a3)", "6")]
        [InlineData("A5", "0")]
        [InlineData("B1+1", "11")]
        [InlineData("'My Sheet'!A1*2", "200")]
        [InlineData("Data!A2", "6")]
        [InlineData("SUM(Rates)", "18")]
        [InlineData("SUM(A:A)", "16")]
        [InlineData("SUM(1:2)", "7")]
        [InlineData("SUM(B1:B2)+SUM(\"10\",TRUE)", "11")]
        [InlineData("E1:E12*2", "0")]
        public void References(string formula, string expected) => Assert.Equal(expected, Run(formula));

        /// <summary>
        /// ROUND(-2.5) goes away from zero to -3. MOD takes the sign of the divisor, so MOD(-3,2)
        /// is 1. AVERAGE skips "x". COUNT counts the three numbers in A1:A5 plus 1 and "2", but not
        /// "x". COUNTA counts four non-blank cells.
        /// </summary>
        [Theory]
        [InlineData("ROUND(2.675,2)", "2.68")]
        [InlineData("ROUND(-2.5,0)", "-3")]
        [InlineData("ROUND(1250,-2)", "1300")]
        [InlineData("ROUNDUP(1.21,1)", "1.3")]
        [InlineData("ROUNDDOWN(-1.29,1)", "-1.2")]
        [InlineData("INT(-1.5)+ABS(-3)", "1")]
        [InlineData("MOD(-3,2)", "1")]
        [InlineData("POWER(2,10)+SQRT(16)", "1028")]
        [InlineData("AVERAGE(A1:A4)", "2")]
        [InlineData("MIN(A1:A3,-1)+MAX(A1:A3)", "2")]
        [InlineData("COUNT(A1:A5,1,\"2\",\"x\")", "5")]
        [InlineData("COUNTA(A1:A5)", "4")]
        public void MathFunctions(string formula, string expected) => Assert.Equal(expected, Run(formula));

        /// <summary>
        /// MID past the end returns "". G5 holds serial 45000, which formats as 2023-03-15, and 0.5
        /// of a day is noon. VALUE accepts a thousands separator and a percent sign: 1000 + 0.5.
        /// </summary>
        [Theory]
        [InlineData("CONCATENATE(\"a\",1,TRUE)", "'a1TRUE'")]
        [InlineData("LEFT(\"abc\")&RIGHT(\"abc\",2)", "'abc'")]
        [InlineData("MID(\"abcdef\",2,3)&MID(\"abc\",5,1)", "'bcd'")]
        [InlineData("LEN(\"abc\")", "3")]
        [InlineData("UPPER(\"ab\")&LOWER(\"CD\")", "'ABcd'")]
        [InlineData("TRIM(\"  a   b \")", "'a b'")]
        [InlineData("TEXT(1234.567,\"#,##0.00\")", "'1,234.57'")]
        [InlineData("TEXT(0.25,\"0%\")", "'25%'")]
        [InlineData("TEXT(G5,\"yyyy-mm-dd\")", "'2023-03-15'")]
        [InlineData("TEXT(0.5,\"h:mm AM/PM\")", "'12:00 PM'")]
        [InlineData("VALUE(\"1,000\")+VALUE(\"50%\")", "1000.5")]
        public void TextFunctions(string formula, string expected) => Assert.Equal(expected, Run(formula));

        /// <summary>
        /// IF without an else branch returns FALSE. B2 is TRUE and 0 is FALSE. OR over A4:A5 sees
        /// only text and a blank, so it has no logical value and gives #VALUE!, as does IF on "x".
        /// </summary>
        [Theory]
        [InlineData("IF(A1>0,\"pos\",\"neg\")", "'pos'")]
        [InlineData("IF(FALSE,1)", "FALSE")]
        [InlineData("AND(TRUE,A1)", "TRUE")]
        [InlineData("AND(B2,0)", "FALSE")]
        [InlineData("OR(A4:A5)", "#VALUE!")]
        [InlineData("NOT(0)", "TRUE")]
        [InlineData("IFERROR(1/0,\"none\")", "'none'")]
        [InlineData("IFERROR(A1,0)", "1")]
        [InlineData("ISBLANK(A5)", "TRUE")]
        [InlineData("ISNUMBER(B1)", "FALSE")]
        [InlineData("ISERROR(B3)", "TRUE")]
        [InlineData("IF(\"x\",1,2)", "#VALUE!")]
        public void LogicalFunctions(string formula, string expected) => Assert.Equal(expected, Run(formula));

        /// <summary>
        /// Exact lookup ignores case and accepts wildcards. Approximate lookup takes the largest
        /// key not above the value: "blueberry" lands on banana and 25 lands on 20. A column past
        /// the range gives #REF!. Row 2, column 2 is 2.5 and A7:C7 index 3 is 30, giving 32.5.
        /// Column 0 returns the whole column, so E1:E3 sums to 7.5. COUNTIF "" counts blank A5 and
        /// 2 matches A2, giving 2.
        /// </summary>
        [Theory]
        [InlineData("VLOOKUP(\"BANANA\",D1:E3,2,FALSE)", "2.5")]
        [InlineData("VLOOKUP(\"b*\",D1:E3,2,FALSE)", "2.5")]
        [InlineData("VLOOKUP(\"blueberry\",D1:E3,2)", "2.5")]
        [InlineData("VLOOKUP(\"zz\",D1:E3,2,FALSE)", "#N/A")]
        [InlineData("VLOOKUP(\"apple\",D1:E3,3,FALSE)", "#REF!")]
        [InlineData("HLOOKUP(20,A7:C8,2,FALSE)&HLOOKUP(25,A7:C8,2)", "'twentytwenty'")]
        [InlineData("MATCH(\"cherry\",D1:D3,0)", "3")]
        [InlineData("MATCH(2.5,A1:A3)", "2")]
        [InlineData("MATCH(25,A7:C7,1)", "2")]
        [InlineData("INDEX(D1:E3,2,2)+INDEX(A7:C7,3)", "32.5")]
        [InlineData("SUM(INDEX(D1:E3,0,2))", "7.5")]
        [InlineData("INDEX(D1:E3,4,1)", "#REF!")]
        [InlineData("SUMIF(A1:A3,\">1\")", "5")]
        [InlineData("SUMIF(D1:D3,\"<>banana\",E1:E3)", "5")]
        [InlineData("COUNTIF(D1:D3,\"*e*\")", "2")]
        [InlineData("COUNTIF(A1:A5,\"\")+COUNTIF(A1:A4,2)", "2")]
        public void LookupFunctions(string formula, string expected) => Assert.Equal(expected, Run(formula));

        /// <summary>
        /// Serial 45351 is 2024-02-29, and month 14 rolls over to February 2025. The 60 days
        /// between 1900-01-01 and 1900-03-01 include serial 60, which reads back as February 29. A
        /// date before the serial range gives #NUM!.
        /// </summary>
        [Theory]
        [InlineData("DATE(2024,2,29)", "45351")]
        [InlineData("DATE(2024,14,1)", "45689")]
        [InlineData("DATE(1900,3,1)-DATE(1900,1,1)", "60")]
        [InlineData("YEAR(45351)*10000+MONTH(45351)*100+DAY(45351)", "20240229")]
        [InlineData("MONTH(60)*100+DAY(60)", "229")]
        [InlineData("YEAR(\"2024-03-05\")", "2024")]
        [InlineData("DATE(1900,1,-5)", "#NUM!")]
        public void DateFunctions(string formula, string expected) => Assert.Equal(expected, Run(formula));

        [Fact]
        public void TodayIsASerialNumber() =>
            Assert.Equal((DateTime.Today - new DateTime(1899, 12, 30)).TotalDays, FormulaEngine.Evaluate("TODAY()", null, 1, 1, Source));

        /// <summary>
        /// Error values propagate: B3 holds #DIV/0!, and a SUM over a range containing it returns
        /// that error. Error literals are matched without regard to case, and a multi-cell range as
        /// the final result gives #VALUE!.
        /// </summary>
        [Theory]
        [InlineData("1/0", "#DIV/0!")]
        [InlineData("1+\"a\"", "#VALUE!")]
        [InlineData("FOO(1)", "#NAME?")]
        [InlineData("NoSuchName+1", "#NAME?")]
        [InlineData("B3+1", "#DIV/0!")]
        [InlineData("SUM(B1:B3)", "#DIV/0!")]
        [InlineData("#REF!+1", "#REF!")]
        [InlineData("LEN(#n/a)", "#N/A")]
        [InlineData("SQRT(-1)", "#NUM!")]
        [InlineData("LEFT(\"abc\",-1)", "#VALUE!")]
        [InlineData("A1:B2", "#VALUE!")]
        public void Errors(string formula, string expected) => Assert.Equal(expected, Run(formula));

        /// <summary>
        /// Unlike the evaluation errors above, malformed text throws FormulaException instead of
        /// returning an error value.
        /// </summary>
        [Theory]
        [InlineData("1+")]
        [InlineData("(1")]
        [InlineData("SUM(1,2")]
        [InlineData("\"abc")]
        [InlineData("1 2")]
        [InlineData("A1:")]
        [InlineData("LEN()")]
        public void SyntaxErrorThrows(string formula) => Assert.Throws<FormulaException>(() => FormulaEngine.Evaluate(formula, "Sheet1", 1, 1, Source));

        /// <summary>
        /// References at or after first move by delta, absolute ones included. Text in quotes,
        /// other sheets' references and, in a row shift, whole columns stay put. Deleting row 5
        /// turns A5 into #REF! and A6 into A5. A range inside the deleted rows becomes #REF!, while
        /// one that straddles them shrinks. In the column cases, first 3 is column C.
        /// </summary>
        [Theory]
        [InlineData("A1+A5*$A$5+B$5", "Sheet1", true, 3, 2, "A1+A7*$A$7+B$7")]
        [InlineData("SUM(A2:A5)&\"A5\"", "Sheet1", true, 3, 2, "SUM(A2:A7)&\"A5\"")]
        [InlineData("Data!A5+A5+SUM(A:A)", "Sheet1", true, 3, 2, "Data!A5+A7+SUM(A:A)")]
        [InlineData("'My Sheet'!A5+A5", "My Sheet", true, 1, 2, "'My Sheet'!A7+A5")]
        [InlineData("A5+A6", "Sheet1", true, 5, -1, "#REF!+A5")]
        [InlineData("SUM(A2:A6)+SUM(A3:A4)", "Sheet1", true, 3, -2, "SUM(A2:A4)+SUM(#REF!)")]
        [InlineData("B1+C1", "Sheet1", false, 3, 1, "B1+D1")]
        [InlineData("SUM(B:D)+SUM(1:2)", "Sheet1", false, 3, -1, "SUM(B:C)+SUM(1:2)")]
        public void Shift(string formula, string target, bool rows, int first, int delta, string expected) =>
            Assert.Equal(expected, FormulaEngine.Shift(formula, "Sheet1", target, rows, first, delta));

        /// <summary>
        /// Relative parts move and $-fixed parts stay: A1 down 2 and right 1 gives B3, $B$2 is
        /// unchanged, B$3 moves only its column and $C4 only its row. Moving A1 above row 1 gives
        /// #REF!.
        /// </summary>
        [Theory]
        [InlineData("A1+$B$2+B$3+$C4", 2, 1, "B3+$B$2+C$3+$C6")]
        [InlineData("SUM(A:A)+Data!A1", 5, 1, "SUM(B:B)+Data!B6")]
        [InlineData("A1+1", -1, 0, "#REF!+1")]
        public void Offset(string formula, int rows, int columns, string expected) =>
            Assert.Equal(expected, FormulaEngine.Offset(formula, rows, columns));

        [Fact]
        public void Precedents()
        {
            // Each range is {firstRow, firstColumn, lastRow, lastColumn}, and sheets holds a
            // matching entry, empty for the formula's own sheet. Rates resolves through the source
            // to Data 1,1,3,1, and rows 1:2 span columns 1 to 16384.
            List<int[]> ranges = FormulaEngine.Precedents("SUM(A1:B2)+Data!C3*Rates+'My Sheet'!$D$4+SUM(1:2)", out List<string> sheets, Source);
            Assert.Equal("!1,1,2,2;Data!3,3,3,3;Data!1,1,3,1;My Sheet!4,4,4,4;!1,1,2,16384",
                string.Join(";", ranges.Select((r, i) => sheets[i] + "!" + string.Join(",", r))));
        }
    }
}
