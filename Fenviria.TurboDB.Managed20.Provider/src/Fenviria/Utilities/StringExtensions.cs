using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

// The DDEX plug-in quotes identifiers with QuoteString/UnquoteString.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Fenviria.TurboDBManaged.Ddex")]

namespace Fenviria.Utilities
{
	/// <summary>
	/// String, date and pattern helpers of the engine: identifier comparison, list splitting,
	/// quoting, wildcard matching, ISO date/time texts and SQL indenting.
	/// </summary>
	internal static class StringExtensions
	{
		private static readonly string[] dateFormats = { "yyyy-M-d", "d.M.yyyy", "M/d/yyyy" };
		private static readonly string[] timeFormats = { "H:m", "H:m:s", "H:m:s.FFFFFFF", "h:m tt", "h:m:s tt", "h:m:s.FFFFFFF tt" };
		private static readonly Random random = new Random();

		#region Identifiers and lists

		/// <summary>
		/// Identifiers are equal regardless of case.
		/// </summary>
		public static bool IsTdbIdentifierEqual(this string identifier1, string identifier2)
		{
			return string.Equals(identifier1, identifier2, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Compares the parts of two identifiers that start at start1 and start2.
		/// </summary>
		public static bool IsTdbIdentifierEqual(string identifier1, int start1, int length1, string identifier2, int start2, int length2)
		{
			return length1 == length2 && string.Compare(identifier1, start1, identifier2, start2, length1, StringComparison.OrdinalIgnoreCase) == 0;
		}

		/// <summary>
		/// Gives the next element of a separated list, starting at pos, and moves pos behind the
		/// separator. Elements are trimmed. Returns false when the list is used up.
		/// </summary>
		public static bool SplitSeparatedList(this string list, char separator, ref int pos, out string element)
		{
			return SplitSeparatedList(list, separator, '\0', ref pos, out element);
		}

		/// <summary>
		/// Like SplitSeparatedList, but a separator between two quote characters belongs to the
		/// element; the quotes stay in the element.
		/// </summary>
		public static bool SplitSeparatedList(this string list, char separator, char quote, ref int pos, out string element)
		{
			element = null;
			if (list == null || pos >= list.Length)
				return false;
			int start = pos;
			bool quoted = false;
			while (pos < list.Length && (quoted || list[pos] != separator))
			{
				if (quote != '\0' && list[pos] == quote)
					quoted = !quoted;
				pos++;
			}
			element = list.Substring(start, pos - start).Trim();
			pos++;
			return true;
		}

		/// <summary>
		/// Shortens value to at most maxLength characters.
		/// </summary>
		public static string Cut(this string value, int maxLength)
		{
			return value.Length > maxLength ? value.Substring(0, maxLength) : value;
		}

		/// <summary>
		/// Encloses value in the quote characters; a close quote inside is doubled.
		/// </summary>
		public static string QuoteString(this string value, char openQuote, char closeQuote)
		{
			return openQuote + value.Replace(closeQuote.ToString(), new string(closeQuote, 2)) + closeQuote;
		}

		/// <summary>
		/// Removes the enclosing quote characters and undoubles the close quotes inside.
		/// </summary>
		public static string UnquoteString(this string value, char openQuote, char closeQuote)
		{
			if (value.Length >= 2 && value[0] == openQuote && value[value.Length - 1] == closeQuote)
				value = value.Substring(1, value.Length - 2).Replace(new string(closeQuote, 2), closeQuote.ToString());
			return value;
		}

		public static string ConvertToLower(this string value)
		{
			return value.ToLower(CultureInfo.InvariantCulture);
		}

		public static string ConvertToUpper(this string value)
		{
			return value.ToUpper(CultureInfo.InvariantCulture);
		}

		public static string CalcRandomString(int minLength, int maxLength)
		{
			lock (random)
			{
				char[] chars = new char[random.Next(minLength, maxLength + 1)];
				for (int i = 0; i < chars.Length; i++)
					chars[i] = (char)('a' + random.Next(26));
				return new string(chars);
			}
		}

		#endregion

		#region Comparison and matching

		/// <summary>
		/// Compares two texts character by character; a shorter text that is a prefix of the other
		/// is less. Returns -1, 0 or 1, as the index search needs.
		/// </summary>
		public static int TdbCompareStrings(this IStringIterator string1, IStringIterator string2, bool caseSensitive)
		{
			int count = Math.Min(string1.Length, string2.Length);
			for (int i = 0; i < count; i++)
			{
				int result = CompareChars(string1[i], string2[i], caseSensitive);
				if (result != 0)
					return result;
			}
			return string1.Length.CompareTo(string2.Length);
		}

		public static int TdbCompareStrings(this IStringIterator string1, string string2, bool caseSensitive)
		{
			return TdbCompareStrings(string1, new StringStringIterator(string2), caseSensitive);
		}

		private static int CompareChars(char c1, char c2, bool caseSensitive)
		{
			if (!caseSensitive)
			{
				c1 = char.ToUpperInvariant(c1);
				c2 = char.ToUpperInvariant(c2);
			}
			return Math.Sign(c1.CompareTo(c2));
		}

		/// <summary>
		/// Matches the text from textIndex on against the pattern from patternIndex on. multiWildcard
		/// stands for any number of characters, singleWildcard for one; a character after
		/// escapeChar stands for itself.
		/// </summary>
		public static bool Matches(this string pattern, int patternIndex, string text, int textIndex, char multiWildcard, char singleWildcard, char escapeChar, bool ignoreCase)
		{
			while (patternIndex < pattern.Length)
			{
				char p = pattern[patternIndex];
				if (p == multiWildcard)
				{
					for (int i = textIndex; i <= text.Length; i++)
						if (Matches(pattern, patternIndex + 1, text, i, multiWildcard, singleWildcard, escapeChar, ignoreCase))
							return true;
					return false;
				}
				if (textIndex >= text.Length)
					return false;
				if (p != singleWildcard)
				{
					if (escapeChar != '\0' && p == escapeChar && patternIndex + 1 < pattern.Length)
						p = pattern[++patternIndex];
					if (CompareChars(p, text[textIndex], !ignoreCase) != 0)
						return false;
				}
				patternIndex++;
				textIndex++;
			}
			return textIndex == text.Length;
		}

		/// <summary>
		/// Turns a file pattern with * and ? into an anchored regular expression.
		/// </summary>
		public static string GetRegExForFilePattern(this string filePattern)
		{
			return "^" + Regex.Escape(filePattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
		}

		#endregion

		#region Dates and times

		public static DateTime ParseDate(this string value)
		{
			return DateTime.ParseExact(value.Trim(), dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
		}

		/// <summary>
		/// Gives the time of day on 1/1/0001, as the engine keeps times.
		/// </summary>
		public static DateTime ParseTime(this string value)
		{
			return new DateTime(1, 1, 1) + DateTime.ParseExact(value.Trim(), timeFormats, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault).TimeOfDay;
		}

		/// <summary>
		/// A date, optionally followed by a time after a blank, 'T' or '_'.
		/// </summary>
		public static DateTime ParseTimestamp(this string value)
		{
			value = value.Trim();
			int split = value.IndexOfAny(new char[] { ' ', 'T', '_' });
			if (split < 0)
				return ParseDate(value);
			return ParseDate(value.Substring(0, split)) + ParseTime(value.Substring(split + 1)).TimeOfDay;
		}

		/// <summary>
		/// The precision of a time or timestamp text: 2 for hours and minutes, 3 with seconds, 4 with
		/// fractions of a second.
		/// </summary>
		public static byte ParseDateTimePrecision(this string value)
		{
			int timeStart = value.IndexOf(':');
			if (timeStart < 0)
				return 2;
			timeStart = value.LastIndexOfAny(new char[] { ' ', 'T', '_' }, timeStart) + 1;
			string time = value.Substring(timeStart);
			int colons = time.Split(':').Length - 1;
			return (byte)(time.IndexOf('.') >= 0 ? 4 : Math.Min(colons + 1, 3));
		}

		public static string GetDateString(this DateTime value)
		{
			return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The time of day to the given precision (2: minutes, 3: seconds, 4: milliseconds).
		/// </summary>
		public static string GetTimeString(this DateTime value, byte precision)
		{
			string format = precision <= 2 ? "HH:mm" : precision == 3 ? "HH:mm:ss" : "HH:mm:ss.fff";
			return value.ToString(format, CultureInfo.InvariantCulture);
		}

		public static string GetDateTimeString(this DateTime value, byte precision)
		{
			return GetDateString(value) + " " + GetTimeString(value, precision);
		}

		public static int WeekOfYear(this DateTime value)
		{
			return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(value, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
		}

		#endregion

		#region SQL text

		public static bool IsMultipleLines(this string value)
		{
			return value.IndexOf('\n') >= 0;
		}

		public static bool IsMultipleLines(this StringBuilder value)
		{
			return IsMultipleLines(value.ToString());
		}

		/// <summary>
		/// Puts count blanks in front of every line.
		/// </summary>
		public static string IndentLines(this string value, int count)
		{
			string indent = new string(' ', count);
			return indent + value.Replace("\n", "\n" + indent);
		}

		public static void IndentLines(this StringBuilder value, int count)
		{
			string indented = IndentLines(value.ToString(), count);
			value.Length = 0;
			value.Append(indented);
		}

		#endregion
	}
}
