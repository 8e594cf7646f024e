/*
 * Maps function names, case-insensitively, to formatters that ComputedColumn and the query code
 * use. A static table of built-in scalar functions, EXPR and any configured aggregates is shared
 * by all instances; each instance adds its own custom map, filled by Register or by loading
 * formatters from the engine on demand when allowCustom is set. GetFunction tries that load first
 * and then checks built-ins before customs, so a built-in name always wins. Validate and
 * IsAggregate both rely on GetFunction, and aggregates are told apart from scalar functions by
 * their AttributeFormatter type.
 */
namespace MelmeTro.Support {
    using System;
    using MelmeTro.Formatters;
    public class FunctionRegistry {
        /// <summary>
        /// Filled once by the static constructor and shared by every instance; keys are upper-case
        /// names.
        /// </summary>
        private static LookupMap<string, BaseFormatter> builtInFunctions = new LookupMap<string, BaseFormatter>();
        /// <summary>
        /// Created on the first custom-function load and reused afterwards.
        /// </summary>
        private EngineState engine = null;
        /// <summary>
        /// One formatter object per built-in, shared by all registries; each is wrapped in a
        /// ColumnFormatter when put in the table.
        /// </summary>
        private static ascii asciiFunction = new ascii();
        private static char2 charFunction = new char2();
        private static charindex charIndexFunction = new charindex();
        private static len lenFunction = new len();
        private static ltrim ltrimFunction = new ltrim();
        private static nchar ncharFunction = new nchar();
        private static rtrim rtrimFunction = new rtrim();
        private static soundex soundexFunction = new soundex();
        private static space spaceFunction = new space();
        private static unicode unicodeFunction = new unicode();
        private static concat concatFunction = new concat();
        private static patindex patIndexFunction = new patindex();
        private static str strFunction = new str();
        private static quotename quoteNameFunction = new quotename();
        private static stuff stuffFunction = new stuff();
        private static replace replaceFunction = new replace();
        private static substring substringFunction = new substring();
        private static format formatFunction = new format();
        private static replicate replicateFunction = new replicate();
        private static left leftFunction = new left();
        private static reverse reverseFunction = new reverse();
        private static upper upperFunction = new upper();
        private static right rightFunction = new right();
        private static lower lowerFunction = new lower();
        private static current_timestamp currentTimestampFunction = new current_timestamp();
        private static datefromparts dateFromPartsFunction = new datefromparts();
        private static datename dateNameFunction = new datename();
        private static datepart datePartFunction = new datepart();
        private static datetime2fromparts dateTime2FromPartsFunction = new datetime2fromparts();
        private static datetimefromparts dateTimeFromPartsFunction = new datetimefromparts();
        private static eomonth eoMonthFunction = new eomonth();
        private static getdate getDateFunction = new getdate();
        private static getutcdate getUtcDateFunction = new getutcdate();
        private static MelmeTro.Formatters.isdate isDateFunction = new MelmeTro.Formatters.isdate();
        private static smalldatetimefromparts smallDateTimeFromPartsFunction = new smalldatetimefromparts();
        private static sysdatetime sysDateTimeFunction = new sysdatetime();
        private static sysutcdatetime sysUtcDateTimeFunction = new sysutcdatetime();
        private static timefromparts timeFromPartsFunction = new timefromparts();
        private static year2 yearFunction = new year2();
        private static month2 monthFunction = new month2();
        private static day2 dayFunction = new day2();
        private static datediff2 dateDiffFunction = new datediff2();
        private static dateadd2 dateAddFunction = new dateadd2();
        private static AbsFormatter absFunction = new AbsFormatter();
        private static acos acosFunction = new acos();
        private static asin asinFunction = new asin();
        private static atan atanFunction = new atan();
        private static atn2 atn2Function = new atn2();
        private static ceiling2 ceilingFunction = new ceiling2();
        private static cos cosFunction = new cos();
        private static cot cotFunction = new cot();
        private static degrees degreesFunction = new degrees();
        private static exp expFunction = new exp();
        private static floor2 floorFunction = new floor2();
        private static log logFunction = new log();
        private static log10 log10Function = new log10();
        private static pi piFunction = new pi();
        private static power powerFunction = new power();
        private static radians radiansFunction = new radians();
        private static rand2 randFunction = new rand2();
        private static round2 roundFunction = new round2();
        private static sign signFunction = new sign();
        private static sin sinFunction = new sin();
        private static sqrt2 sqrtFunction = new sqrt2();
        private static square squareFunction = new square();
        private static tan tanFunction = new tan();
        /// <summary>
        /// Per-instance formatters keyed by upper-case name, holding both registered functions and
        /// those loaded from the engine.
        /// </summary>
        private LookupMap<string, BaseFormatter> customFunctions = new LookupMap<string, BaseFormatter>();
        /// <summary>
        /// When false, no engine lookup is tried and only built-ins and registered functions
        /// resolve.
        /// </summary>
        private bool allowCustom = false;
        public FunctionRegistry(bool allowCustom) {
            this.allowCustom = allowCustom;
        }
        /// <summary>
        /// CONCATENATE and CONCAT share one formatter. Aggregates are added only for the names
        /// listed in ExecutionFlags.AggregateFunctions, matched case-insensitively.
        /// </summary>
        static FunctionRegistry() {
            builtInFunctions.Put("ASCII", new ColumnFormatter("ASCII", asciiFunction));
            builtInFunctions.Put("CHAR", new ColumnFormatter("CHAR", charFunction));
            builtInFunctions.Put("CHARINDEX", new ColumnFormatter("CHARINDEX", charIndexFunction));
            builtInFunctions.Put("LEN", new ColumnFormatter("LEN", lenFunction));
            builtInFunctions.Put("LTRIM", new ColumnFormatter("LTRIM", ltrimFunction));
            builtInFunctions.Put("NCHAR", new ColumnFormatter("NCHAR", ncharFunction));
            builtInFunctions.Put("RTRIM", new ColumnFormatter("RTRIM", rtrimFunction));
            builtInFunctions.Put("SOUNDEX", new ColumnFormatter("SOUNDEX", soundexFunction));
            builtInFunctions.Put("SPACE", new ColumnFormatter("SPACE", spaceFunction));
            builtInFunctions.Put("UNICODE", new ColumnFormatter("UNICODE", unicodeFunction));
            builtInFunctions.Put("CONCATENATE", new ColumnFormatter("CONCATENATE", concatFunction));
            builtInFunctions.Put("CONCAT", new ColumnFormatter("CONCAT", concatFunction));
            builtInFunctions.Put("PATINDEX", new ColumnFormatter("PATINDEX", patIndexFunction));
            builtInFunctions.Put("STR", new ColumnFormatter("STR", strFunction));
            builtInFunctions.Put("QUOTENAME", new ColumnFormatter("QUOTENAME", quoteNameFunction));
            builtInFunctions.Put("STUFF", new ColumnFormatter("STUFF", stuffFunction));
            builtInFunctions.Put("REPLACE", new ColumnFormatter("REPLACE", replaceFunction));
            builtInFunctions.Put("SUBSTRING", new ColumnFormatter("SUBSTRING", substringFunction));
            builtInFunctions.Put("FORMAT", new ColumnFormatter("FORMAT", formatFunction));
            builtInFunctions.Put("REPLICATE", new ColumnFormatter("REPLICATE", replicateFunction));
            builtInFunctions.Put("LEFT", new ColumnFormatter("LEFT", leftFunction));
            builtInFunctions.Put("REVERSE", new ColumnFormatter("REVERSE", reverseFunction));
            builtInFunctions.Put("UPPER", new ColumnFormatter("UPPER", upperFunction));
            builtInFunctions.Put("RIGHT", new ColumnFormatter("RIGHT", rightFunction));
            builtInFunctions.Put("LOWER", new ColumnFormatter("LOWER", lowerFunction));
            builtInFunctions.Put("CURRENT_TIMESTAMP", new ColumnFormatter("CURRENT_TIMESTAMP", currentTimestampFunction));
            builtInFunctions.Put("DATEFROMPARTS", new ColumnFormatter("DATEFROMPARTS", dateFromPartsFunction));
            builtInFunctions.Put("DATENAME", new ColumnFormatter("DATENAME", dateNameFunction));
            builtInFunctions.Put("DATEPART", new ColumnFormatter("DATEPART", datePartFunction));
            builtInFunctions.Put("DATETIME2FROMPARTS", new ColumnFormatter("DATETIME2FROMPARTS", dateTime2FromPartsFunction));
            builtInFunctions.Put("DATETIMEFROMPARTS", new ColumnFormatter("DATETIMEFROMPARTS", dateTimeFromPartsFunction));
            builtInFunctions.Put("EOMONTH", new ColumnFormatter("EOMONTH", eoMonthFunction));
            builtInFunctions.Put("GETDATE", new ColumnFormatter("GETDATE", getDateFunction));
            builtInFunctions.Put("GETUTCDATE", new ColumnFormatter("GETUTCDATE", getUtcDateFunction));
            builtInFunctions.Put("ISDATE", new ColumnFormatter("ISDATE", isDateFunction));
            builtInFunctions.Put("SMALLDATETIMEFROMPARTS", new ColumnFormatter("SMALLDATETIMEFROMPARTS", smallDateTimeFromPartsFunction));
            builtInFunctions.Put("SYSDATETIME", new ColumnFormatter("SYSDATETIME", sysDateTimeFunction));
            builtInFunctions.Put("SYSUTCDATETIME", new ColumnFormatter("SYSUTCDATETIME", sysUtcDateTimeFunction));
            builtInFunctions.Put("TIMEFROMPARTS", new ColumnFormatter("TIMEFROMPARTS", timeFromPartsFunction));
            builtInFunctions.Put("YEAR", new ColumnFormatter("YEAR", yearFunction));
            builtInFunctions.Put("MONTH", new ColumnFormatter("MONTH", monthFunction));
            builtInFunctions.Put("DAY", new ColumnFormatter("DAY", dayFunction));
            builtInFunctions.Put("DATEDIFF", new ColumnFormatter("DATEDIFF", dateDiffFunction));
            builtInFunctions.Put("DATEADD", new ColumnFormatter("DATEADD", dateAddFunction));
            builtInFunctions.Put("ABS", new ColumnFormatter("ABS", absFunction));
            builtInFunctions.Put("ACOS", new ColumnFormatter("ACOS", acosFunction));
            builtInFunctions.Put("ASIN", new ColumnFormatter("ASIN", asinFunction));
            builtInFunctions.Put("ATAN", new ColumnFormatter("ATAN", atanFunction));
            builtInFunctions.Put("ATN2", new ColumnFormatter("ATN2", atn2Function));
            builtInFunctions.Put("CEILING", new ColumnFormatter("CEILING", ceilingFunction));
            builtInFunctions.Put("COS", new ColumnFormatter("COS", cosFunction));
            builtInFunctions.Put("COT", new ColumnFormatter("COT", cotFunction));
            builtInFunctions.Put("DEGREES", new ColumnFormatter("DEGREES", degreesFunction));
            builtInFunctions.Put("EXP", new ColumnFormatter("EXP", expFunction));
            builtInFunctions.Put("FLOOR", new ColumnFormatter("FLOOR", floorFunction));
            builtInFunctions.Put("LOG", new ColumnFormatter("LOG", logFunction));
            builtInFunctions.Put("LOG10", new ColumnFormatter("LOG10", log10Function));
            builtInFunctions.Put("PI", new ColumnFormatter("PI", piFunction));
            builtInFunctions.Put("POWER", new ColumnFormatter("POWER", powerFunction));
            builtInFunctions.Put("RADIANS", new ColumnFormatter("RADIANS", radiansFunction));
            builtInFunctions.Put("RAND", new ColumnFormatter("RAND", randFunction));
            builtInFunctions.Put("ROUND", new ColumnFormatter("ROUND", roundFunction));
            builtInFunctions.Put("SIGN", new ColumnFormatter("SIGN", signFunction));
            builtInFunctions.Put("SIN", new ColumnFormatter("SIN", sinFunction));
            builtInFunctions.Put("SQRT", new ColumnFormatter("SQRT", sqrtFunction));
            builtInFunctions.Put("SQUARE", new ColumnFormatter("SQUARE", squareFunction));
            builtInFunctions.Put("TAN", new ColumnFormatter("TAN", tanFunction));
            // EXPR gets its own formatter type; ComputedColumn drops name tokens for it and passes
            // all its values as extra arguments.
            builtInFunctions.Put("EXPR", new ExpressionFormatter());
            // With a null list no aggregates are registered, so IsAggregate is false for every
            // known name.
            if(ExecutionFlags.AggregateFunctions != null) {
                for(int i = 0; i < ExecutionFlags.AggregateFunctions.Length; i++) {
                    var name = ExecutionFlags.AggregateFunctions[i].ToUpper();
                    if(name.Equals("SUM")) {
                        // SUM, AVG, MIN and MAX return double and take exactly one argument. A
                        // name listed twice is simply put again under the same key.
                        builtInFunctions.Put("SUM", new AttributeFormatter("SUM", "double", 1, 1));
                    }
                    if(name.Equals("AVG")) {
                        builtInFunctions.Put("AVG", new AttributeFormatter("AVG", "double", 1, 1));
                    }
                    if(name.Equals("MIN")) {
                        builtInFunctions.Put("MIN", new AttributeFormatter("MIN", "double", 1, 1));
                    }
                    if(name.Equals("MAX")) {
                        builtInFunctions.Put("MAX", new AttributeFormatter("MAX", "double", 1, 1));
                    }
                    if(name.Equals("COUNT")) {
                        // COUNT's minimum of 0 is not stored by the base constructor, which has
                        // the same effect: it accepts zero or one argument.
                        builtInFunctions.Put("COUNT", new AttributeFormatter("COUNT", "int", 1, 0));
                    }
                    if(name.Equals("COUNT_DISTINCT")) {
                        builtInFunctions.Put("COUNT_DISTINCT", new AttributeFormatter("COUNT_DISTINCT", "int", 1, 1));
                    }
                }
            }
        }
        /// <summary>
        /// Stores the formatter under the upper-cased name, replacing any earlier custom one. A
        /// built-in with the same name is still returned first by GetFunction.
        /// </summary>
        public void Register(string name, BaseFormatter formatter) {
            customFunctions.Put(name.ToUpper(), formatter);
        }
        /// <summary>
        /// Checks the argument count against the formatter's bounds. For example, with MaxArguments
        /// 1, a call with two arguments fails with "accepts at most 1 arguments"; a formatter whose
        /// maximum stayed 0 rejects any argument.
        /// </summary>
        public void Validate(IdentityFunction function) {
            BaseFormatter formatter = this.GetFunction(function.name);
            if(formatter == null) {
                throw new System.Exception("Unknown function encountered. Function: '" + function.name + "'.");
            }
            else if(function.arguments.Size() > formatter.MaxArguments) {
                throw new System.Exception("Function '" + function.name + "' accepts at most " + formatter.MaxArguments + " arguments.");
            }
            else if(function.arguments.Size() < formatter.MinArguments) {
                throw new System.Exception("Function '" + function.name + "' accepts at least " + formatter.MinArguments + " arguments.");
            }
        }
        /// <summary>
        /// A function counts as an aggregate exactly when its formatter is an AttributeFormatter;
        /// an unknown name throws MIRORELException rather than returning false.
        /// </summary>
        public bool IsAggregate(string name) {
            BaseFormatter formatter = this.GetFunction(name);
            if(formatter == null) {
                throw new MelmeTro.MIRORELException("mirorel:function", "Unknown function " + name);
            }
            else {
                return formatter is AttributeFormatter;
            }
        }
        /// <summary>
        /// A known aggregate: QueryItem's SelectColumns writes it whole, since the source computes
        /// it; a scalar function is computed per row from its column arguments.
        /// </summary>
        public bool Contains(string name) { return GetFunction(name) != null && IsAggregate(name); }
        /// <summary>
        /// Matching ignores case because every key is upper-cased. An unknown name, or a custom
        /// load that fails, gives null.
        /// </summary>
        public BaseFormatter GetFunction(string name) {
            this.LoadCustomFunction(name);
            string key = name.ToUpper();
            if(FunctionRegistry.builtInFunctions.ContainsKey(key)) {
                return FunctionRegistry.builtInFunctions.Get(key);
            }
            else if(customFunctions.ContainsKey(key)) {
                return customFunctions.Get(key);
            }
            return null;
        }
        /// <summary>
        /// Tries the engine only for names that are not built-in, when allowCustom is set and the
        /// name is not yet cached. Any error is swallowed, leaving the name unknown. A null result
        /// is not cached, so the next lookup of that name tries the engine again.
        /// </summary>
        private void LoadCustomFunction(string name) {
            string key = name.ToUpper();
            MelmeTro.MIRORELFormatter formatter = null;
            if(!FunctionRegistry.builtInFunctions.ContainsKey(key)) {
                if(allowCustom && !customFunctions.ContainsKey(key)) {
                    try {
                        if (engine == null) {
                            engine = ((ContextAccess)new ProfileRequest((string)null, (string)null).Context).GetEngineState();
                        }
                        formatter = engine.CreateFormatter(name);
                        if(formatter != null) {
                            // The engine's formatter is wrapped in a ColumnFormatter under the
                            // upper-case key, so later lookups skip the engine.
                            customFunctions.Put(key, new ColumnFormatter(key, formatter));
                        }
                    }
                    catch(System.Exception) {
                    }
                }
            }
        }
    }
}
