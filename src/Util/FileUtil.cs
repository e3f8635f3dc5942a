/*
 * Compares two files byte by byte after reading both fully into memory. A missing file or a
 * difference in length counts as not identical.
 */
using System.IO;

namespace ObnoRo.Util
{
	public class FileUtil
	{
		public static bool AreTwoFilesIdentical(string file1, string file2)
		{
			if (!File.Exists(file1) || !File.Exists(file2))
				return false;

			byte[] firstFile = File.ReadAllBytes(file1);
			byte[] secondFile = File.ReadAllBytes(file2);

			if (firstFile.Length != secondFile.Length)
				return false;
			
			for (int n = 0; n < firstFile.Length; n++)
			{
				if (firstFile[n] != secondFile[n])
					return false;
			}
			
			return true;
		}
	}
}
