/*
 * Reads a flat JSON object whose values are arrays of strings, using regular expressions instead
 * of a JSON library. It returns each key with its list of release channel names.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ObnoRo.Util
{
	class ProductsJSONParser
	{
		/// <returns>Key = Product, Value = List of release channel strings that product provides</returns>
		public static Dictionary<string, List<string>> Parse(string json)
		{
			Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();

			// Line breaks are removed so that "." in the pattern below can span the whole object.
			json = json.Replace("\n", "");
			json = json.Replace("\r", "");
			json = json.Trim();
			// The greedy match runs from the first "{" to the last "}".
			Regex parseRegex = new Regex("\\{(.*)\\}", RegexOptions.CultureInvariant);
			Match match = parseRegex.Match(json);
			if (!match.Success)
				throw new JSONParseException();

			string jsonContent = match.Groups[1].Value;

			// Keys may contain only letters, digits, hyphens and underscores. The array body ends
			// at the first "]".
			Regex keyValRegex = new Regex("\\\"([a-zA-Z0-9\\-_]*)\\\""
				+ "\\s*:\\s*\\[([^\\]]*)\\]",
				RegexOptions.CultureInvariant | RegexOptions.IgnorePatternWhitespace);

			var matches = keyValRegex.Matches(jsonContent);
			// If a key appears more than once, only its last list is kept.
			foreach(Match m in matches)
			{
				string key = m.Groups[1].Value;
				// Each value is trimmed and loses at most one quote at each end, and empty values
				// are skipped, so ["a", "", "b"] yields a and b.
				string[] values = m.Groups[2].Value.Split(',');
				List<string> parsedValues = new List<string>();

				foreach(string v in values)
				{
					string vTrimmed = v.Trim();
					if (vTrimmed.StartsWith("\""))
						vTrimmed = vTrimmed.Substring(1);
					if (vTrimmed.EndsWith("\""))
						vTrimmed = vTrimmed.Substring(0, vTrimmed.Length - 1);
					if(!string.IsNullOrWhiteSpace(vTrimmed))
						parsedValues.Add(vTrimmed);
				}

				// Add value to the dict
				result[key] = parsedValues;
			}
			return result;
		}

		public class JSONParseException : Exception
		{
		}
	}
}
