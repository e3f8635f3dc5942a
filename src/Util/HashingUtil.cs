using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SharedAll.Util
{
	/// <summary>
	/// SHA-1 in lowercase hex, the form files.txt carries.
	/// </summary>
	public static class HashingUtil
	{
		public static string Sha1(string filePath)
		{
			using (var sha1 = SHA1.Create())
			using (var stream = File.OpenRead(filePath))
			{
				return ToHex(sha1.ComputeHash(stream));
			}
		}

		public static string Sha1FromBytes(byte[] bytes)
		{
			using (var sha1 = SHA1.Create())
			{
				return ToHex(sha1.ComputeHash(bytes));
			}
		}

		private static string ToHex(byte[] hash)
		{
			var builder = new StringBuilder(hash.Length * 2);
			foreach (byte b in hash)
				builder.Append(b.ToString("x2"));
			return builder.ToString();
		}
	}
}
