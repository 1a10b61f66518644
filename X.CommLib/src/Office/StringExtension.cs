/*
 * Null-tolerant string utilities: a whitespace test, removing substrings or characters, padding to
 * a width, trimming and ordinal comparison.
 */
using System;
using System.Linq;
using System.Text;

namespace X.CommLib.Office
{
	public static class StringExtension
	{
		/// <summary>
		/// Null, empty and all-whitespace strings all give true.
		/// </summary>
		public static bool IsNullOrWhiteSpace(this string value)
		{
			if (value == null) return true;

			for (int i = 0; i < value.Length; i++)
			{
				if (!Char.IsWhiteSpace(value[i])) return false;
			}

			return true;
		}

		public static string RemoveStrings(string str, params string[] flags)
		{
			// Replacements run one after another over the whole text, each in a single pass:
			// "aabb" with flag "ab" becomes "ab", not empty.
			if (string.IsNullOrEmpty(str) || flags.Length == 0) return str;

			var result = new StringBuilder(str);
			foreach (var item in flags)
			{
				result.Replace(item, "");
			}
			return result.ToString();
		}

		public static string RemoveChars(string str, params char[] flags)
		{
			if (string.IsNullOrEmpty(str) || flags.Length == 0) return str;

			var builder = new System.Text.StringBuilder();
			var temp = new String(flags);

			foreach (var item in str)
			{
				// Keeps each character that does not occur in flags.
				if (temp.IndexOf(item) == -1) builder.Append(item);
			}

			return builder.ToString();
		}

		/// <summary>
		/// Pads to length with filledChar, on the left by default: ("7", 3, '0') gives "007". A
		/// string already at or over length comes back unchanged, and null is padded to length fill
		/// characters.
		/// </summary>
		public static string FillerString(string str, int length, char filledChar = ' ', bool filledLeft = true)
		{
			var len = str == null ? 0 : str.Length;
			var fillerLen = length - len;

			if (fillerLen <= 0)
				return str;

			var temp = new string(filledChar, fillerLen);

			return string.Format(filledLeft ? "{0}{1}" : "{1}{0}", temp, str);
		}

		public static string TrimString(string str, params char[] trimChars)
		{
			// Null gives an empty string; an empty trimChars trims whitespace.
			if (str != null)
			{
				return str.Trim(trimChars);
			}
			return string.Empty;
		}

		public static int CompareOrdinalIgnoreCase(string strA, string strB)
		{
			return string.Compare(strA, strB, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Ordinal comparison, case-insensitive on request; two nulls count as the same.
		/// </summary>
		public static bool Same(this string strA, string strB, bool ignoreCase = false)
		{
			if (ignoreCase) return CompareOrdinalIgnoreCase(strA, strB) == 0;

			return string.CompareOrdinal(strA, strB) == 0;
		}
	}
}
