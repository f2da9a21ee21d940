/*
 * Implements the built-in scalar functions of the expression engine: a static table maps each
 * function name to a calculation delegate, an optional preparation delegate, a result type, a
 * minimum argument count and a list of parameter types. A ScalarFunction instance holds one
 * RoutineInfo from that table. Prepare checks the argument count, coerces arguments to the
 * declared parameter domains and lets the routine create the result value object. Prepare must run
 * before DoCalculate, because it assigns the value that DoCalculate later fills; a NULL argument
 * yields a NULL result unless the routine accepts NULLs. SqlText renders the call back to SQL,
 * with special syntax for SubString and Trim.
 */
using System;
using System.Text;
using System.Globalization;
using Fenviria.TurboDBManaged.Util;
using Error = Fenviria.TurboDBManaged;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged {

   // Scalar function class
   internal class ScalarFunction : Function {

      //////////////////////////////////
      #region ScalarFunction STATIC FIELDS and METHODS


      #region functionInfos STATIC FIELD

      // Information about the different functions: Domains of arguments, calculation and preparation functions
      protected static RoutineList functionInfos;

      #endregion


      #region STATIC CONSTRUCTOR

      // Static constructor - initializes the info structure array for all functions
      static ScalarFunction() {

         // The count must be high enough, when a new function is added, otherwise the 
         // function-table won't be created. Just increase the constant in this case.
         functionInfos = new RoutineList(100);
         // Every AddRoutine call below sits between BeginInsert and EndInsert, so new entries must
         // be added inside this bracket.
         functionInfos.BeginInsert();

         // Each entry gives the name, the calculation delegate, an optional preparation delegate,
         // the result type, the minimum argument count and the parameter types. MinArgs reads the
         // minimum count and MaxArgs reads the length of the parameter list, so both limits come
         // from here.
         functionInfos.AddRoutine(new RoutineInfo("Abs", new CalculationFunction(CalcAbs), null, TurboDBType.Float, 1, new TurboDBType[] { TurboDBType.Float }));
         functionInfos.AddRoutine(new RoutineInfo("Atan", new CalculationFunction(CalcArcTan), null, TurboDBType.Float, 1, new TurboDBType[] { TurboDBType.Float }));
         // Several names share one calculation delegate as aliases: Atan and Arctan here, and
         // likewise Char_Length, Len and Length, Current_Date and Today, and Current_Time and Now.
         functionInfos.AddRoutine(new RoutineInfo("Arctan", new CalculationFunction(CalcArcTan), null, TurboDBType.Float, 1, new TurboDBType[] { TurboDBType.Float }));
         functionInfos.AddRoutine(new RoutineInfo("Ascii", new CalculationFunction(CalcAscii), null, TurboDBType.Integer, 1, new TurboDBType[] { TurboDBType.WideString }));
         // PrepSameType makes the result take the argument's own domain rather than the declared
         // Float, so Ceiling of an integer column keeps an integer domain; Floor uses the same
         // preparation.
         functionInfos.AddRoutine(new RoutineInfo("Ceiling", new CalculationFunction(CalcCeiling), new PreparationFunction(PrepSameType), TurboDBType.Float, 1, new TurboDBType[] { TurboDBType.Float }));
         functionInfos.AddRoutine(new RoutineInfo("Char_Length", new CalculationFunction(CalcLength), null, TurboDBType.Integer, 1, new TurboDBType[] { TurboDBType.WideString }));
         functionInfos.AddRoutine(new RoutineInfo("Chr", new CalculationFunction(CalcChr), null, TurboDBType.WideString, 1, new TurboDBType[] { TurboDBType.Integer }));
         functionInfos.AddRoutine(new RoutineInfo("CombineDateTime", new CalculationFunction(CalcCombineDateTime), null, TurboDBType.DateTime, 2, new TurboDBType[] { TurboDBType.Date, TurboDBType.Time }));
         functionInfos.AddRoutine(new RoutineInfo("Cos", new CalculationFunction(CalcCos), null, TurboDBType.Float, 1, new TurboDBType[] { TurboDBType.Float }));
         functionInfos.AddRoutine(new RoutineInfo("Current_Date", new CalculationFunction(CalcCurrentDate), null, TurboDBType.Date, 0, new TurboDBType[] { }));
         functionInfos.AddRoutine(new RoutineInfo("Current_Time", new CalculationFunction(CalcCurrentTime), null, TurboDBType.Time, 0, new TurboDBType[] { }));
         functionInfos.AddRoutine(new RoutineInfo("Current_Timestamp", new CalculationFunction(CalcCurrentTimestamp), null, TurboDBType.DateTime, 0, new TurboDBType[] { }));
         functionInfos.AddRoutine(new RoutineInfo("DateStr", new CalculationFunction(CalcDateStr), null, TurboDBType.String, 1, new TurboDBType[] { TurboDBType.DateTime }));
         // The minimum count is 1 while two parameter types are listed, so the format byte is
         // optional; CalcDatetimeStr falls back to format 2 when it is absent.
         functionInfos.AddRoutine(new RoutineInfo("DatetimeStr", new CalculationFunction(CalcDatetimeStr), null, TurboDBType.String, 1, new TurboDBType[] { TurboDBType.DateTime, TurboDBType.Byte }));
         functionInfos.AddRoutine(new RoutineInfo("Day", new CalculationFunction(CalcDay), null, TurboDBType.Byte, 1, new TurboDBType[] { TurboDBType.DateTime }));
         functionInfos.AddRoutine(new RoutineInfo("Exchange", new CalculationFunction(CalcExchange), null, TurboDBType.WideString, 3, new TurboDBType[] { TurboDBType.WideString, TurboDBType.WideString, TurboDBType.WideString }));
         functionInfos.AddRoutine(new RoutineInfo("Exp", new CalculationFunction(CalcExp), null, TurboDBType.Float, 1, new TurboDBType[] { TurboDBType.Float }));
         functionInfos.AddRoutine(new RoutineInfo("Floor", new CalculationFunction(CalcFloor), new PreparationFunction(PrepSameType), TurboDBType.Float, 1, new TurboDBType[] { TurboDBType.Float }));
         functionInfos.AddRoutine(new RoutineInfo("FillStr", new CalculationFunction(CalcFillStr), null, TurboDBType.WideString, 3, new TurboDBType[] { TurboDBType.WideString, TurboDBType.WideString, TurboDBType.Integer }));
         functionInfos.AddRoutine(new RoutineInfo("Frac", new CalculationFunction(CalcFrac), null, TurboDBType.Float, 1, new TurboDBType[] { TurboDBType.Float }));
         functionInfos.AddRoutine(new RoutineInfo("Hour", new CalculationFunction(CalcHour), null, TurboDBType.Byte, 1, new TurboDBType[] { TurboDBType.DateTime }));
         functionInfos.AddRoutine(new RoutineInfo("Int", new CalculationFunction(CalcInt), null, TurboDBType.LargeInt, 1, new TurboDBType[] { TurboDBType.Float }));
         functionInfos.AddRoutine(new RoutineInfo("LeftStr", new CalculationFunction(CalcLeftStr), null, TurboDBType.WideString, 2, new TurboDBType[] { TurboDBType.WideString, TurboDBType.Integer }));
         functionInfos.AddRoutine(new RoutineInfo("Len", new CalculationFunction(CalcLength), null, TurboDBType.Integer, 1, new TurboDBType[] { TurboDBType.WideString }));
         functionInfos.AddRoutine(new RoutineInfo("Length", new CalculationFunction(CalcLength), null, TurboDBType.Integer, 1, new TurboDBType[] { TurboDBType.WideString }));
         functionInfos.AddRoutine(new RoutineInfo("Log", new CalculationFunction(CalcLog), null, TurboDBType.Float, 1, new TurboDBType[] { TurboDBType.Float }));
         functionInfos.AddRoutine(new RoutineInfo("Lower", new CalculationFunction(CalcLower), null, TurboDBType.WideString, 1, new TurboDBType[] { TurboDBType.WideString }));
         functionInfos.AddRoutine(new RoutineInfo("MakeDate", new CalculationFunction(CalcMakeDate), null, TurboDBType.Date, 3, new TurboDBType[] { TurboDBType.Integer, TurboDBType.Integer, TurboDBType.Integer }));
         functionInfos.AddRoutine(new RoutineInfo("MakeTime", new CalculationFunction(CalcMakeTime), null, TurboDBType.Time, 4, new TurboDBType[] { TurboDBType.Integer, TurboDBType.Integer, TurboDBType.Integer, TurboDBType.Integer }));
         functionInfos.AddRoutine(new RoutineInfo("MakeTimeStamp", new CalculationFunction(CalcMakeDateTime), null, TurboDBType.DateTime, 7, new TurboDBType[] { TurboDBType.Integer, TurboDBType.Integer, TurboDBType.Integer, TurboDBType.Integer, TurboDBType.Integer, TurboDBType.Integer, TurboDBType.Integer }));
         functionInfos.AddRoutine(new RoutineInfo("Millisecond", new CalculationFunction(CalcMillisecond), null, TurboDBType.SmallInt, 1, new TurboDBType[] { TurboDBType.DateTime }));
         functionInfos.AddRoutine(new RoutineInfo("Minute", new CalculationFunction(CalcMinute), null, TurboDBType.Byte, 1, new TurboDBType[] { TurboDBType.DateTime }));
         functionInfos.AddRoutine(new RoutineInfo("Month", new CalculationFunction(CalcMonth), null, TurboDBType.Byte, 1, new TurboDBType[] { TurboDBType.DateTime }));
         functionInfos.AddRoutine(new RoutineInfo("NewGuid", new CalculationFunction(CalcNewGuid), null, TurboDBType.Guid, 0, new TurboDBType[] { }));
         functionInfos.AddRoutine(new RoutineInfo("Now", new CalculationFunction(CalcCurrentTime), null, TurboDBType.Time, 0, new TurboDBType[] { }));
         functionInfos.AddRoutine(new RoutineInfo("NTimes", new CalculationFunction(CalcNTimes), null, TurboDBType.WideString, 2, new TurboDBType[] { TurboDBType.WideString, TurboDBType.Integer }));
         functionInfos.AddRoutine(new RoutineInfo("Pos", new CalculationFunction(CalcPos), null, TurboDBType.Integer, 2, new TurboDBType[] { TurboDBType.WideString, TurboDBType.WideString }));
         functionInfos.AddRoutine(new RoutineInfo("RightStr", new CalculationFunction(CalcRightStr), null, TurboDBType.WideString, 2, new TurboDBType[] { TurboDBType.WideString, TurboDBType.Integer }));
         // Round accepts one or two arguments: the optional second one is the number of decimals,
         // and it defaults to 0 in CalcRound.
         functionInfos.AddRoutine(new RoutineInfo("Round", new CalculationFunction(CalcRound), null, TurboDBType.Float, 1, new TurboDBType[] { TurboDBType.Float, TurboDBType.Integer }));
         functionInfos.AddRoutine(new RoutineInfo("RTrim", new CalculationFunction(CalcRTrim), null, TurboDBType.WideString, 1, new TurboDBType[] { TurboDBType.WideString }));
         functionInfos.AddRoutine(new RoutineInfo("Second", new CalculationFunction(CalcSecond), null, TurboDBType.Byte, 1, new TurboDBType[] { TurboDBType.DateTime }));
         functionInfos.AddRoutine(new RoutineInfo("Scan", new CalculationFunction(CalcScan), null, TurboDBType.Integer, 2, new TurboDBType[] { TurboDBType.WideString, TurboDBType.WideString }));
         functionInfos.AddRoutine(new RoutineInfo("Sin", new CalculationFunction(CalcSin), null, TurboDBType.Float, 1, new TurboDBType[] { TurboDBType.Float }));
         functionInfos.AddRoutine(new RoutineInfo("Sqrt", new CalculationFunction(CalcSqrt), null, TurboDBType.Float, 1, new TurboDBType[] { TurboDBType.Float }));
         // SubString needs at least the string and a start position; the third argument, the
         // length, is optional. PrepSubString narrows the result's string length when that length
         // is a constant.
         functionInfos.AddRoutine(new RoutineInfo("SubString", new CalculationFunction(CalcSubString), new PreparationFunction(PrepSubString), TurboDBType.WideString, 2, new TurboDBType[] { TurboDBType.WideString, TurboDBType.LargeInt, TurboDBType.LargeInt }));
         functionInfos.AddRoutine(new RoutineInfo("TimeStr", new CalculationFunction(CalcTimeStr), null, TurboDBType.String, 1, new TurboDBType[] { TurboDBType.DateTime, TurboDBType.Byte }));
         functionInfos.AddRoutine(new RoutineInfo("Today", new CalculationFunction(CalcCurrentDate), null, TurboDBType.Date, 0, new TurboDBType[] { }));
         // Trim takes a mode, a character string and the text to trim, in that order; PrepTrim
         // validates all three domains and the mode range at preparation time.
         functionInfos.AddRoutine(new RoutineInfo("Trim", new CalculationFunction(CalcTrim), new PreparationFunction(PrepTrim), TurboDBType.WideString, 1, new TurboDBType[] { TurboDBType.Integer, TurboDBType.WideString, TurboDBType.WideString }));
         functionInfos.AddRoutine(new RoutineInfo("Upper", new CalculationFunction(CalcUpper), null, TurboDBType.WideString, 1, new TurboDBType[] { TurboDBType.WideString }));
         functionInfos.AddRoutine(new RoutineInfo("Week", new CalculationFunction(CalcWeek), null, TurboDBType.Byte, 1, new TurboDBType[] { TurboDBType.DateTime }));
         functionInfos.AddRoutine(new RoutineInfo("WeekDayNo", new CalculationFunction(CalcWeekDayNo), null, TurboDBType.Byte, 1, new TurboDBType[] { TurboDBType.DateTime }));
         functionInfos.AddRoutine(new RoutineInfo("Year", new CalculationFunction(CalcYear), null, TurboDBType.SmallInt, 1, new TurboDBType[] { TurboDBType.DateTime }));

         functionInfos.EndInsert();
      }

      // Remove a function from the function infos
      internal static void RemoveFunction(RoutineInfo functionInfo) {
         // Changes the static table shared by all instances, not just one expression.
         functionInfos.RemoveRoutine(functionInfo);
      }

      #endregion


      #region Calculation Functions

      /// <summary>
      /// Each calculation delegate reads its inputs from the already computed argument values and
      /// writes into the result object that Prepare created; none of them returns a value.
      /// </summary>
      private static void CalcAbs(ArgumentCollection arguments, DataValue result) {
         result.SetDouble(Math.Abs(arguments[0].Value.GetDouble(false)), false);
      }

      private static void CalcArcTan(ArgumentCollection arguments, DataValue result) {
         result.SetDouble(Math.Atan(arguments[0].Value.GetDouble(false)), false);
      }

      private static void CalcAscii(ArgumentCollection arguments, DataValue result) {
         // Yields the UTF-16 code of the first character, so Ascii('A') gives 65; an empty string
         // gives NULL instead of throwing on index 0.
         if (arguments[0].Value.GetString(false).Length > 0)
            result.SetLong(arguments[0].Value.GetString(false)[0], false);
         else result.SetToDBNull();
      }

      private static void CalcCeiling(ArgumentCollection arguments, DataValue result) {
         result.SetDouble(Math.Ceiling(arguments[0].Value.GetDouble(false)), false);
      }

      private static void CalcChr(ArgumentCollection arguments, DataValue result) {
         // Codes outside 0..65535 cannot be held in a char, so they produce NULL rather than a
         // truncated character.
         if (arguments[0].Value.GetLong(false) < Char.MinValue ||
            arguments[0].Value.GetLong(false) > Char.MaxValue)
            result.SetToDBNull();
         else result.SetString(new string((char)arguments[0].Value.GetLong(false), 1), false);
      }

      private static void CalcCombineDateTime(ArgumentCollection arguments, DataValue result) {
         // The cast relies on the result object created for the declared DateTime result type
         // being a TimeStampValue.
         TimeStampValue tsv = (TimeStampValue)result;
         // Keeps the date part of the first argument and adds only the time of day of the second,
         // so any date part of the second argument is ignored.
         tsv.SetDateTime(arguments[0].Value.GetDateTime(false) + arguments[1].Value.GetDateTime(false).TimeOfDay, false);
      }

      private static void CalcCos(ArgumentCollection arguments, DataValue result) {
         result.SetDouble(Math.Cos(arguments[0].Value.GetDouble(false)), false);
      }

      private static void CalcCurrentDate(ArgumentCollection arguments, DataValue result) {
         result.SetDateTime(DateTime.Today, false);
      }

      /// <summary>
      /// The elapsed time since midnight is added to 0001-01-01, so only the time-of-day portion
      /// carries information; Now is registered to this same routine.
      /// </summary>
      private static void CalcCurrentTime(ArgumentCollection arguments, DataValue result) {
         // Create a DateTime with !ONLY! the time
         result.SetDateTime(new DateTime(1, 1, 1) + (DateTime.Now - DateTime.Today), false);
      }

      private static void CalcCurrentTimestamp(ArgumentCollection arguments, DataValue result) {
         result.SetDateTime(DateTime.Now, false);
      }

      private static void CalcDateStr(ArgumentCollection arguments, DataValue result) {
         result.SetString(arguments[0].Value.GetDateTime(false).GetDateString(), false);
      }

      private static void CalcDatetimeStr(ArgumentCollection arguments, DataValue result) {
         // The format byte defaults to 2 when the optional second argument is omitted.
         byte format = (byte)(arguments.Count > 1 ? arguments[1].Value.GetLong(false) : 2);
         result.SetString(arguments[0].Value.GetDateTime(false).GetDateTimeString(format), false);
      }

      private static void CalcDay(ArgumentCollection arguments, DataValue result) {
         result.SetLong(arguments[0].Value.GetDateTime(false).Day, false);
      }

      private static void CalcExchange(ArgumentCollection arguments, DataValue result) {
         // Replaces every occurrence of the second argument with the third in the first; the two
         // search arguments are read as raw values cast to string.
         result.SetString(arguments[0].Value.GetString(false).Replace((string)arguments[1].Value.Value, (string)arguments[2].Value.Value), false);
      }

      private static void CalcExp(ArgumentCollection arguments, DataValue result) {
         result.SetDouble(Math.Exp(arguments[0].Value.GetDouble(false)), false);
      }

      private static void CalcMakeDate(ArgumentCollection arguments, DataValue result) {
         // Arguments are year, month and day; the DateTime constructor throws on an impossible
         // date such as month 13.
         result.SetDateTime(new DateTime((int)arguments[0].Value.GetLong(false), (int)arguments[1].Value.GetLong(false), (int)arguments[2].Value.GetLong(false)), false);
      }

      private static void CalcMakeDateTime(ArgumentCollection arguments, DataValue result) {
         // Arguments are year, month, day, hour, minute, second and millisecond, each narrowed
         // from long to int.
         result.SetDateTime(new DateTime((int)arguments[0].Value.GetLong(false), (int)arguments[1].Value.GetLong(false), (int)arguments[2].Value.GetLong(false), (int)arguments[3].Value.GetLong(false), (int)arguments[4].Value.GetLong(false), (int)arguments[5].Value.GetLong(false), (int)arguments[6].Value.GetLong(false)), false);
      }

      private static void CalcMakeTime(ArgumentCollection arguments, DataValue result) {
         // Places hour, minute, second and millisecond on 0001-01-01, the same carrier date
         // CalcCurrentTime uses for pure times.
         result.SetDateTime(new DateTime(1, 1, 1, (int)arguments[0].Value.GetLong(false), (int)arguments[1].Value.GetLong(false), (int)arguments[2].Value.GetLong(false), (int)arguments[3].Value.GetLong(false)), false);
      }

      private static void CalcFillStr(ArgumentCollection arguments, DataValue result) {
         // Starts from the first argument and appends the pad string (second argument) until the
         // target length (third argument) is reached or passed.
         StringBuilder sb = new StringBuilder(arguments[0].Value.GetString(false));
         // The empty-pad check stops the loop from spinning forever when there is nothing to
         // append.
         while (sb.Length < arguments[2].Value.GetLong(false) && arguments[1].Value.GetString(false).Length > 0)
            sb.Append(arguments[1].Value.GetString(false));
         // Cutting to the exact target length handles both overshoot and a longer start string:
         // "ab" padded with "xy" to 5 grows to "abxyxy", then becomes "abxyx"; "abcdef" with
         // target 3 becomes "abc".
         sb.Length = (int)arguments[2].Value.GetLong(false);
         result.SetString(sb.ToString(), false);
      }

      private static void CalcFloor(ArgumentCollection arguments, DataValue result) {
         result.SetDouble(Math.Floor(arguments[0].Value.GetDouble(false)), false);
      }

      private static void CalcFrac(ArgumentCollection arguments, DataValue result) {
         // Keeps the sign of the input on the fractional part: -2.75 gives -1 * (2.75 - 2) =
         // -0.75, and 2.75 gives 0.75.
         result.SetDouble(Math.Sign(arguments[0].Value.GetDouble(false)) * (Math.Abs(arguments[0].Value.GetDouble(false)) - Math.Floor(Math.Abs(arguments[0].Value.GetDouble(false)))), false);
      }

      private static void CalcHour(ArgumentCollection arguments, DataValue result) {
         result.SetLong(arguments[0].Value.GetDateTime(false).Hour, false);
      }

      private static void CalcInt(ArgumentCollection arguments, DataValue result) {
         // The cast truncates toward zero, so 2.7 gives 2 and -2.7 gives -2, unlike Floor.
         result.SetLong((long)(arguments[0].Value.GetDouble(false)), false);
      }

      private static void CalcLeftStr(ArgumentCollection arguments, DataValue result) {
         // A requested length beyond the string is clamped to the string length, so LeftStr('abc',
         // 10) returns 'abc'.
         int length = (int)arguments[1].Value.GetLong(false);
         if (length > arguments[0].Value.GetString(false).Length)
            length = arguments[0].Value.GetString(false).Length;
         result.SetString(arguments[0].Value.GetString(false).Substring(0, length), false);
      }

      private static void CalcLength(ArgumentCollection arguments, DataValue result) {
         result.SetLong(arguments[0].Value.GetString(false).Length, false);
      }

      private static void CalcLog(ArgumentCollection arguments, DataValue result) {
         result.SetDouble(Math.Log(arguments[0].Value.GetDouble(false)), false);
      }

      private static void CalcLower(ArgumentCollection arguments, DataValue result) {
         result.SetString(arguments[0].Value.GetString(false).ConvertToLower(), false);
      }

      private static void CalcLTrim(ArgumentCollection arguments, DataValue result) {
         // Removes only leading blanks, never other whitespace.
         result.SetString(arguments[0].Value.GetString(false).TrimStart(new char[] { ' ' }), false);
      }

      private static void CalcMillisecond(ArgumentCollection arguments, DataValue result) {
         result.SetLong(arguments[0].Value.GetDateTime(false).Millisecond, false);
      }

      private static void CalcMinute(ArgumentCollection arguments, DataValue result) {
         result.SetLong(arguments[0].Value.GetDateTime(false).Minute, false);
      }

      private static void CalcMonth(ArgumentCollection arguments, DataValue result) {
         result.SetLong(arguments[0].Value.GetDateTime(false).Month, false);
      }

      private static void CalcNewGuid(ArgumentCollection arguments, DataValue result) {
         result.SetGuid(Guid.NewGuid(), false);
      }

      private static void CalcNTimes(ArgumentCollection arguments, DataValue result) {
         StringBuilder sb = new StringBuilder();
         // The count is re-read on each pass; a count of zero or less leaves the builder empty, so
         // the result is an empty string.
         for (int i = 0; i < arguments[1].Value.GetLong(false); i++) {
            sb.Append(arguments[0].Value.GetString(false));
         }
         result.SetString(sb.ToString(), false);
      }

      private static void CalcPos(ArgumentCollection arguments, DataValue result) {
         // Searches for the first argument inside the second and turns the zero-based index into a
         // one-based position: Pos('b', 'abc') gives 2, and a missing substring gives -1 + 1 = 0.
         result.SetLong(arguments[1].Value.GetString(false).IndexOf(arguments[0].Value.GetString(false)) + 1, false);
      }

      private static void CalcRightStr(ArgumentCollection arguments, DataValue result) {
         int length = (int)arguments[1].Value.GetLong(false);
         // Clamps to the string length so the Substring start never goes below zero:
         // RightStr('abcdef', 2) starts at 6 - 2 = 4 and gives 'ef'.
         if (length > arguments[0].Value.GetString(false).Length)
            length = arguments[0].Value.GetString(false).Length;
         result.SetString(arguments[0].Value.GetString(false).Substring(
            arguments[0].Value.GetString(false).Length - length), false);
      }

      private static void CalcRound(ArgumentCollection arguments, DataValue result) {
         double value = arguments[0].Value.GetDouble(false);
         // Decimals default to 0 when only one argument is given. Math.Round uses banker's
         // rounding here, so 2.5 gives 2 and 3.5 gives 4, and it throws for decimals outside
         // 0..15.
         int decimals = arguments.Count > 1 ? (int)arguments[1].Value.GetLong(false) : 0;
         result.SetDouble(Math.Round(value, decimals), false);
      }

      private static void CalcRTrim(ArgumentCollection arguments, DataValue result) {
         // Removes only trailing blanks, matching CalcLTrim at the other end.
         result.SetString(arguments[0].Value.GetString(false).TrimEnd(new char[] { ' ' }), false);
      }

      private static void CalcSecond(ArgumentCollection arguments, DataValue result) {
         result.SetLong(arguments[0].Value.GetDateTime(false).Second, false);
      }

      private static void CalcScan(ArgumentCollection arguments, DataValue result) {
         // Counts the occurrences of the first argument in the second. Each search resumes one
         // character after the last hit, so matches may overlap.
         int ct = 0; int pos = -1;
         do {
            pos = arguments[1].Value.GetString(false).IndexOf(arguments[0].Value.GetString(false), pos + 1);
            if (pos >= 0) ct++; 
         } while (pos >= 0 && pos + 1 < arguments[1].Value.GetString(false).Length);
         result.SetLong(ct, false);
      }

      private static void CalcSin(ArgumentCollection arguments, DataValue result) {
         result.SetValue(Math.Sin(arguments[0].Value.GetDouble(false)), false);
      }

      private static void CalcSqrt(ArgumentCollection arguments, DataValue result) {
         result.SetDouble(Math.Sqrt(arguments[0].Value.GetDouble(false)), false);
      }

      private static void CalcTimeStr(ArgumentCollection arguments, DataValue result) {
         // Like CalcDatetimeStr, the format byte defaults to 2 when the optional second argument
         // is omitted.
         byte format = (byte)(arguments.Count > 1 ? arguments[1].Value.GetLong(false) : 2);
         result.SetString(arguments[0].Value.GetDateTime(false).GetTimeString(format), false);
      }

      #endregion


      #region Preparation Functions

      /// <summary>
      /// Decides the string length of the result before any calculation: it takes the source
      /// column's maximum length, narrowed by the third argument when that argument is a constant.
      /// </summary>
      private static void PrepSubString(ArgumentCollection arguments, bool negative, out DataValue result) {
         // check length
         Domain domain = (Domain)arguments[0].Domain;
         // A non-constant or missing length is unknown at preparation time, so int.MaxValue lets
         // the source's own maximum win the comparison below.
         int length = (arguments.Count > 2 && arguments[2].IsConstant) ? (int)arguments[2].Value.GetLong(false) : int.MaxValue;
         // For a source of maximum length 40, SubString(x, 1, 10) gets a result domain of length
         // 10, while SubString(x, 1, n) with a column n keeps 40.
         if (((StringDomain)domain).MaxLength < length)
            length = ((StringDomain)domain).MaxLength;
         // Keeps the source's base type and nullability so that only the length changes.
         result = Domain.Domains.GetStringDomain(domain.BaseType, length, domain.Nullable).CreateDataValue();
      }

      private static void CalcSubString(ArgumentCollection arguments, DataValue result) {
         // Any exception raised while extracting is rethrown as a TurboDBException with the same
         // message.
         try {
            // Converts the one-based SQL start into a zero-based index; starts of 0 or below are
            // treated as the first character.
            int start = (int)arguments[1].Value.GetLong(false) - 1;
            if (start < 0) start = 0;
            int length = int.MaxValue;
            if (arguments.Count > 2) length = (int)arguments[2].Value.GetLong(false);
            // A start past the end gives an empty string rather than an exception.
            if (start >= arguments[0].Value.GetString(false).Length) {
               result.SetValue(string.Empty, false);
            } else {
               // The sum is taken in long so that the default length int.MaxValue cannot overflow.
               // For 'Hello', 2, 3 the start is 1 and 1 + 3 is within 5, so the result is 'ell'; a
               // missing or overlong length takes the rest of the string.
               if ((long)start + (long)length > arguments[0].Value.GetString(false).Length)
                  result.SetValue(arguments[0].Value.GetString(false).Substring(start), false);
               else result.SetValue(arguments[0].Value.GetString(false).Substring(start, length), false);
            }
         } catch (Exception x) {
            throw new Error.TurboDBException(x.Message);
         }
      }

      private static void PrepTrim(ArgumentCollection arguments, bool negative, out DataValue result) {
         // The mode must be an integer from 1 to 3, and its value is read here, so it has to be
         // available at preparation time.
         if (!arguments[0].Domain.IsIntegerType || arguments[0].Value.GetLong(false) < 1 || arguments[0].Value.GetLong(false) > 3)
            throw new TurboDBTypeMismatchException(Domain.Domains.GetDomain(TurboDBType.Integer, false), arguments[0].Domain);
         if (!arguments[1].Domain.IsStringType)
            throw new TurboDBTypeMismatchException(Domain.Domains.GetDomain(TurboDBType.WideString, false), arguments[1].Domain);
         if (!arguments[2].Domain.IsTextDomain)
            throw new TurboDBTypeMismatchException(Domain.Domains.GetDomain(TurboDBType.WideString, false), arguments[2].Domain);
         // The result takes the domain of the text being trimmed, adjusted by the negative flag
         // through GetInvertedDomain.
         result = arguments[2].Domain.GetInvertedDomain(negative).CreateDataValue();
      }

      private static void CalcTrim(ArgumentCollection arguments, DataValue result) {
         // Mode 1 trims leading characters, mode 2 trailing ones and mode 3 both sides; any other
         // mode leaves the string unchanged here.
         int mode = (int)arguments[0].Value.GetLong(false);
         // Only the first character of the second argument is trimmed, and repeated runs of it are
         // all removed.
         char c = arguments[1].Value.GetString(false)[0];
         string s = arguments[2].Value.GetString(false);
         if (mode == 1 || mode == 3) s = s.TrimStart(new char[] { c });
         if (mode == 2 || mode == 3) s = s.TrimEnd(new char[] { c });
         result.SetString(s, false);
      }

      private static void CalcUpper(ArgumentCollection arguments, DataValue result) {
         result.SetString(arguments[0].Value.GetString(false).ConvertToUpper(), false);
      }

      private static void CalcWeek(ArgumentCollection arguments, DataValue result) {
         result.SetLong(arguments[0].Value.GetDateTime(false).WeekOfYear(), false);
      }

      private static void CalcWeekDayNo(ArgumentCollection arguments, DataValue result) {
         // Maps DayOfWeek (Sunday 0 .. Saturday 6) to Monday 1 .. Sunday 7: Sunday gives (-7 % 7)
         // + 7 = 7, Monday gives (-6 % 7) + 7 = 1, and Saturday gives (-1 % 7) + 7 = 6.
         result.SetLong((((int)arguments[0].Value.GetDateTime(false).DayOfWeek - 7) % 7) + 7, false);
      }

      private static void CalcYear(ArgumentCollection arguments, DataValue result) {
         result.SetLong(arguments[0].Value.GetDateTime(false).Year, false);
      }

      /// <summary>
      /// Gives the result the first argument's own domain, adjusted by the negative flag, instead
      /// of the table's declared result type.
      /// </summary>
      private static void PrepSameType(ArgumentCollection arguments, bool negative, out DataValue result) {
         result = arguments[0].Domain.GetInvertedDomain(negative).CreateDataValue();
      }

      #endregion

      #endregion


      //////////////////////////////////
      #region ScalarFunction FIELDS

      // Information about this function
      protected RoutineInfo functionInfo;

      #endregion


      //////////////////////////////////
      #region Non-STATIC CONSTRUCTOR


      // Constructor: Takes a function definition for all information
      internal ScalarFunction(RoutineInfo info)
         : base(FunctionType.Unknown) {
         // The base is built with FunctionType.Unknown; the behaviour comes entirely from the
         // routine info.
         functionInfo = info;
      }

      // Standard constructor, not public, but in the same namespace
      internal ScalarFunction()
         : base(FunctionType.Unknown) {
      }

      // Copy constructor: Copy the function info
      internal ScalarFunction(ScalarFunction source)
         : base(source) {
         // The copy refers to the same RoutineInfo as the source rather than a copy of it.
         functionInfo = source.functionInfo;
      }

      #endregion


      //////////////////////////////////
      #region ScalarFunction Methods


      // Sets the function info
      internal virtual void SetFunctionInfo(RoutineInfo info) {
         // Replacing the info after Prepare leaves the value object created for the old routine in
         // place until Prepare runs again.
         functionInfo = info;
      }

      internal override Factor Clone() {
         // Uses the copy constructor, so the clone shares the function info with this instance.
         return new ScalarFunction(this);
      }

      // Minimum number of arguments the function takes
      internal int MinArgs {
         get {
            // Round, for example, reports 1 here and 2 from MaxArgs, because its decimals argument
            // is optional.
            return functionInfo.minArgumentCount;
         }
      }

      // Maximum Number of arguments the function takes (maximal count of parameter infos)
      internal int MaxArgs {
         get {
            return functionInfo.parameterInfos.Count;
         }
      }

      internal override String SqlText {
         get {
            StringBuilder sb;
            // The function name chooses the rendering: SubString and Trim use SQL keyword syntax
            // and every other function uses the plain NAME(arg, ...) form.
            switch (functionInfo.name) {
               case "SubString":
                  sb = new StringBuilder("SUBSTRING(");
                  sb.Append(arguments[0].SqlText);
                  sb.Append(" FROM ");
                  sb.Append(arguments[1].SqlText);
                  // FOR is written only when the optional length argument is present, giving
                  // SUBSTRING(x FROM 2) or SUBSTRING(x FROM 2 FOR 3).
                  if (arguments.Count > 2) {
                     sb.Append(" FOR ");
                     sb.Append(arguments[2].SqlText);
                  }
                  sb.Append(")");
                  break;

               case "Trim":
                  sb = new StringBuilder("TRIM(");
                  // The mode must be a literal, because it becomes a keyword rather than an
                  // expression in the output.
                  long mode = arguments[0].GetLiteral().Value.GetLong(false);
                  if (mode > 3 || mode < 1)
                     throw new Error.TurboDBException("Invalid first argument in TRIM function");
                  // Mode 1 maps to LEFT, 2 to RIGHT and 3 to BOTH; the range check above
                  // guarantees one of the three cases.
                  switch ((int)mode - 1) {
                     case 0: sb.Append("LEFT "); break;
                     case 1: sb.Append("RIGHT "); break;
                     case 2: sb.Append("BOTH "); break;
                  }
                  // The trim character is written as a quoted literal with embedded quotes
                  // doubled, so "'" becomes ''''.
                  sb.Append("'" + arguments[1].GetLiteral().Value.GetString(false).Replace("'", "''") + "'");
                  sb.Append(" FROM ");
                  sb.Append(arguments[2].SqlText);
                  sb.Append(")");
                  break;

               default:
                  // The name is upper-cased with the invariant culture, so the output does not
                  // depend on the current locale.
                  sb = new StringBuilder(functionInfo.name.ToUpper(CultureInfo.InvariantCulture));
                  // Functions called without arguments are written without parentheses, for
                  // example CURRENT_DATE.
                  if (arguments.Count > 0) {
                     sb.Append("(");
                     for (int i = 0; i < arguments.Count; i++) {
                        if (i > 0) sb.Append(", ");
                        sb.Append(arguments[i].SqlText);
                     }
                     sb.Append(")");
                  }
                  break;
            }
            return sb.ToString();
         }
      }

      internal override void Prepare(IFields primaryContext, IFields secondaryContext, ISessionServices sessionServices) {
         // The base preparation runs first, so the argument domains checked below are already
         // known.
         base.Prepare(primaryContext, secondaryContext, sessionServices);
         // Both limits come from the routine table: the minimum count set on registration and the
         // number of parameter types as the maximum.
         if (arguments.Count < functionInfo.minArgumentCount) throw new Error.TurboDBCalculationException(String.Format("Not enough arguments for function {0}", functionInfo.name), null);
         if (arguments.Count > functionInfo.parameterInfos.Count) throw new Error.TurboDBCalculationException(String.Format("Too many arguments for function {0}", functionInfo.name), null);

         // check argument domains and prepare function
         for (int i = 0; i < arguments.Count; i++) {
            // A parameter declared with base type Unknown accepts any domain and is not checked.
            if (functionInfo.parameterInfos[i].Domain.BaseType != TurboDBType.Unknown) {
               Domain domain = functionInfo.parameterInfos[i].Domain;
               if (!arguments[i].Domain.CanConvertTo(domain)) {
                  // An argument whose domain cannot be converted is given one chance to take on
                  // the parameter domain and is then prepared again; otherwise the conversion
                  // error is thrown.
                  if (arguments[i].TryForceDomain(domain))
                     arguments[i].Prepare(primaryContext, secondaryContext, sessionServices);
                  else throw Domain.CreateConvertError(null, arguments[i].Domain, domain);
               }
            }
         }

         // Runs last so that the preparation delegate sees arguments already coerced; it assigns
         // the value object that DoCalculate fills.
         functionInfo.Prepare(arguments, negative, out value);
      }

      internal override void Unprepare() {
         base.Unprepare();
      }

      protected override void DoCalculate() {
         base.DoCalculate();
         // Unless the routine is marked to accept NULLs, the first NULL argument sets the result
         // to NULL and skips the calculation delegate, so the delegates can read argument values
         // without NULL checks.
         if (!functionInfo.CalledWithNulls) {
            foreach (Expression argument in arguments) {
               if (argument.Value.IsDBNull) {
                  Value.SetToDBNull();
                  return;
               }
            }
         }
         // Writes into the value created during Prepare rather than returning a new object.
         functionInfo.OnCalculate(arguments, this.value);
      }

      #endregion
   }

} // namespace Fenviria.TurboDBManaged
