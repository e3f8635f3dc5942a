using System;
using System.IO;

namespace SharedAll.Util
{
	public static class DirectoryUtil
	{
		/// <summary>
		/// Creates the directory with its parents; an existing one is left as it is.
		/// </summary>
		public static void CreateDirectory(string path)
		{
			try
			{
				Directory.CreateDirectory(path);
			}
			catch (Exception ex)
			{
				throw new DirectoryCreationException("Can't create directory " + path + ". " + ex.Message, ex);
			}
		}
	}

	public class DirectoryCreationException : Exception
	{
		public DirectoryCreationException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
