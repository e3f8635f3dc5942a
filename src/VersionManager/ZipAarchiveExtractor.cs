/*
 * Extracts a zip archive into a destination directory, creating that directory and any
 * intermediate folders. Each step is reported through UpdateProgress at Normal verbosity. Any
 * failure is first reported with its own message, then thrown again as a plain Exception carrying
 * Messages.ExtractFailureMessage.
 */
namespace ObnoRo.VersionManager
{
  using System;
  using System.IO;
  using System.IO.Compression;
  using System.Linq;

  using SharedAll.Util;

  using ObnoRo.Util;

  public class ZipAarchiveExtractor
  {
    public event UpdageProgressDelegate UpdateProgress;

    private void OnUpdateProgress(ProgressUpdateMessage message)
    {
      UpdateProgress?.Invoke(message, VerbosityLevelEnum.Normal);
    }

    public void Extract(string zipfile, string destinationDirectory)
    {
      try
      {
        DirectoryUtil.CreateDirectory(destinationDirectory);

        string destinationRoot = Path.GetFullPath(destinationDirectory);
        // The trailing separator makes the prefix test exact; without it, a sibling path such as
        // "dest2" would pass a check against "dest".
        if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
          destinationRoot += Path.DirectorySeparatorChar;
        }

        using (ZipArchive archive = ZipFile.OpenRead(zipfile))
        {
          // Entries are processed in order of uncompressed length, smallest first.
          foreach (ZipArchiveEntry entry in archive.Entries.OrderBy(a => a.Length))
          {
            string destinationForZipEntry = Path.GetFullPath(Path.Combine(destinationDirectory, entry.FullName));
            // Rejects any entry whose resolved path leads outside the destination, such as "../x";
            // the comparison ignores case.
            if (!destinationForZipEntry.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
            {
              throw new IOException("Archive entry " + entry.FullName + " points outside the target directory.");
            }
            // An entry with an empty Name, such as "sub/", is a directory entry.
            if (String.IsNullOrWhiteSpace(entry.Name))
            {
              DirectoryUtil.CreateDirectory(destinationForZipEntry);
              OnUpdateProgress("Extract directory: " + entry.FullName);
            }
            else
            {
              var directoryName = Path.GetDirectoryName(destinationForZipEntry);
              if (directoryName == null)
              {
                throw new Exception("Unexpected problem. " + destinationForZipEntry + " is not a rooted path.");
              }
              if (!Directory.Exists(directoryName))
              {
                OnUpdateProgress("Create directory: " + directoryName);
                DirectoryUtil.CreateDirectory(directoryName);
              }
              OnUpdateProgress("Extract file: " + entry.FullName);
              using (Stream input = entry.Open())
              {
                // File.Create overwrites any existing file at that path.
                using (FileStream output = File.Create(destinationForZipEntry))
                {
                  input.CopyTo(output);
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        OnUpdateProgress(ex.Message);
        // Callers see only the generic message; the specific cause was reported through progress
        // just above.
        throw new Exception(Messages.ExtractFailureMessage);
      }
    }
  }
}
