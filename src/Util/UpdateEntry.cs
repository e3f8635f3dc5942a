/*
 * Parses update-list lines into typed entries: three kinds of file entry that carry a name, SHA-1
 * and size, plus a directory entry and a file-removal entry. Each line is split on whitespace, its
 * first word picks the kind, and the field count is enforced. Every path is checked to stay
 * relative before an entry is built. File names in the list use a _NEWLINE_ marker as the path
 * separator, which is turned into a backslash for the local name.
 */
using System;
using System.Collections.Generic;

namespace ObnoRo.Util
{
	public class FilesFileNameUtil
	{
		/// <summary>
		/// Convert name found in files.ftp to local filename.
		/// </summary>
		public static string ConvertFtpNameToLocalName(string fname)
		{
			// For example, "data_NEWLINE_a.txt" becomes "data\a.txt".
			return fname.Replace("_NEWLINE_", "\\");
		}
	}

	public class FileUpdateEntry : UpdateEntry, IFileUpdateEntry
	{
		public FileUpdateEntry(string fileNameFtp, string sha1, long fileSize)
		{
			this.FtpFileName = fileNameFtp;
			// LocalFileName is derived once here, while FtpFileName keeps the remote form that is
			// used to build the download URL.
			this.LocalFileName = FilesFileNameUtil.ConvertFtpNameToLocalName(fileNameFtp);
			this.Sha1 = sha1;
			this.FileSize = fileSize;
		}

		public string FtpFileName { get; }
		public string LocalFileName { get; }
		public string Sha1 { get; }
		public long   FileSize { get; }

		public override string ToString()
		{
			return "Download file " + this.LocalFileName;
		}
	}

	/// <summary>
	/// Holds the same fields as FileUpdateEntry; only the type and its description differ.
	/// </summary>
	public class KeepOldFileUpdateEntry : UpdateEntry, IFileUpdateEntry
	{
		public KeepOldFileUpdateEntry(string fileNameFtp, string sha1, long fileSize)
		{
			this.FtpFileName = fileNameFtp;
			this.LocalFileName = FilesFileNameUtil.ConvertFtpNameToLocalName(fileNameFtp);
			this.Sha1 = sha1;
			this.FileSize = fileSize;
		}

		public string FtpFileName { get; }
		public string LocalFileName { get; }
		public string Sha1 { get; }
		public long FileSize { get; }

		public override string ToString()
		{
			return "Download file (but keep old) " + this.LocalFileName;
		}
	}

	public class UpdateOnlyIfPresentEntry : UpdateEntry, IFileUpdateEntry
	{
		public UpdateOnlyIfPresentEntry(string fileNameFtp, string sha1, long fileSize)
		{
			this.FtpFileName = fileNameFtp;
			this.LocalFileName = FilesFileNameUtil.ConvertFtpNameToLocalName(fileNameFtp);
			this.Sha1 = sha1;
			this.FileSize = fileSize;
		}

		public string FtpFileName { get; }
		public string LocalFileName { get; }
		public string Sha1 { get; }
		public long FileSize { get; }

		public override string ToString()
		{
			return "Update file only if older version is already present " + this.LocalFileName;
		}
	}

	/// <summary>
	/// Unlike file names, DirectoryName is kept as written, with no _NEWLINE_ conversion.
	/// </summary>
	public class DirectoryUpdateEntry : UpdateEntry
	{
		public DirectoryUpdateEntry(string directoryName)
		{
			this.DirectoryName = directoryName;
		}

		public string DirectoryName { get; }

		public override string ToString()
		{
			return "Download directory " + this.DirectoryName;
		}
	}

	/// <summary>
	/// Can remove file only (it's not recursive for directories!)
	/// </summary>
	public class RemovedFileEntry : UpdateEntry
	{
		/// <summary>
		/// FileName is kept as written in the list, with no _NEWLINE_ conversion.
		/// </summary>
		public RemovedFileEntry(string fileName)
		{
			this.FileName = fileName;
		}

		public string FileName { get; }

		public override string ToString()
		{
			return "Remove file " + this.FileName;
		}
	}

	public abstract class UpdateEntry
	{
		/// <summary>
		/// Blank lines and lines starting with # are skipped, and entries keep their input order.
		/// Any other malformed line throws, so one bad line rejects the whole list.
		/// </summary>
		public static UpdateEntry[] ParseLines(string[] lines)
		{
			List<UpdateEntry> entries = new List<UpdateEntry>();
			foreach(string line in lines)
			{
				if(string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
				{
					continue;
				}
				entries.Add(ParseLine(line));
			}

			return entries.ToArray();
		}

		public static UpdateEntry ParseLine(string line)
		{
			// An empty separator array makes Split break on any whitespace character. Two spaces
			// in a row therefore produce an empty field, which changes the count and fails the
			// length checks.
			var split = line.Split(new char[0]);
			var entryType = split[0];
			switch(entryType)
			{
				case "file":
				case "keep_old":
				case "update_only_if_present":
					// File kinds need exactly four fields: kind, name, SHA-1 and size. Valid lines
					// fall out of the switch and are built below.
					if(split.Length != 4)
					{
						throw new VersionManager.InternalUpdaterException(
						"Incorrect structure of update entry: " + line);
					}
					break;
				case "dir":
					if(split.Length != 2)
					{
						throw new VersionManager.InternalUpdaterException(
						"Incorrect structure of update entry: " + line);
					}
					CheckRelativePath(split[1], line);
					return new DirectoryUpdateEntry(split[1]);
				case "remove":
					if(split.Length != 2)
					{
						throw new VersionManager.InternalUpdaterException(
						"Incorrect structure of update entry: " + line);
					}
					CheckRelativePath(split[1], line);
					return new RemovedFileEntry(split[1]);
				default:
					throw new VersionManager.InternalUpdaterException(
						"Unknown update entry key: " + entryType);
			}

			// Both the remote name and its converted local name are checked, because a _NEWLINE_
			// marker can form a rooted path only after conversion. For example, "_NEWLINE_x"
			// passes as written but becomes "\x".
			var fileName = split[1];
			CheckRelativePath(fileName, line);
			CheckRelativePath(FilesFileNameUtil.ConvertFtpNameToLocalName(fileName), line);
			var shaSum = split[2];
			long size;
			// The size must parse as a long; the SHA-1 field is taken as it is.
			if(!long.TryParse(split[3], out size))
			{
				throw new VersionManager.InternalUpdaterException(
				"Incorrect structure of update entry: " + line);
			}

			if(entryType == "file") return new FileUpdateEntry(fileName, shaSum, size);
			if(entryType == "keep_old") return new KeepOldFileUpdateEntry(fileName, shaSum, size);
			if(entryType == "update_only_if_present") return new UpdateOnlyIfPresentEntry(fileName, shaSum, size);
			// Only reached if the case labels above and these three checks disagree on which kinds
			// exist.
			throw new VersionManager.InternalUpdaterException("unrecognized update entry key: " + entryType);
		}

		private static void CheckRelativePath(string name, string line)
		{
			// Rejects a colon anywhere, a leading slash or backslash, and any segment of two or
			// more characters made only of dots and spaces, such as ".." or ". .". A single "."
			// segment and the empty segments left by doubled separators pass.
			bool invalid = name.IndexOf(':') >= 0 || name.StartsWith("\\") || name.StartsWith("/");
			foreach (string segment in name.Split('\\', '/'))
			{
				if (segment.Length > 1 && segment.TrimEnd(' ', '.').Length == 0)
					invalid = true;
			}
			if (invalid)
			{
				throw new VersionManager.InternalUpdaterException(
				"Incorrect structure of update entry: " + line);
			}
		}
	}

}
