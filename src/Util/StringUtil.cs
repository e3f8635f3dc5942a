using System;

namespace EltaNor.Util
{
	public static class StringUtil
	{
		/// <summary>
		/// Splits at "\r\n", "\n" or "\r"; a text that ends with a line break gives an empty last line.
		/// </summary>
		public static string[] SplitIntoLines(string text)
		{
			return text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
		}
	}
}
