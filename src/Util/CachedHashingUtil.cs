/*
 * Returns the SHA-1 of a file under the installation directory, reusing a hash stored in a small
 * text file in the sync directory. The stored hash is reused only while the file's last-write
 * time, creation time (both as UTC ticks) and size still match the stored values. Sha1 builds the
 * cache path, loads and checks the entry, and on a mismatch, a missing entry or an unreadable
 * entry it recomputes the hash through HashingUtil.Sha1 and rewrites the cache file.
 */
namespace ObnoRo.Util
{
  using System;
  using System.IO;
  using System.Linq;

  using SharedAll.Util;

  class CachedHashingUtil
  {
    class CacheEntry
    {
      public string Sha1 { get; set; }
      public long ModificationTimestamp { get; set; }
      public long CreationTimestamp { get; set; }
      public long Size { get; set; }

      public static CacheEntry Load(string path)
      {
        string[] lines = File.ReadAllLines(path);
        // The cache file holds exactly four lines in Save's order: hash, modification ticks,
        // creation ticks and size. Any other line count is rejected, and the caller then deletes
        // the file.
        if (lines.Length != 4)
        {
          throw new Exception("Cached file entry should have 4 items.");
        }
        return new CacheEntry() { Sha1 = lines[0], ModificationTimestamp = Int64.Parse(lines[1]), CreationTimestamp = Int64.Parse(lines[2]), Size = Int64.Parse(lines[3]) };
      }
      public void Save(string path)
      {
        string[] lines = new string[] { Sha1, ModificationTimestamp.ToString(), CreationTimestamp.ToString(), Size.ToString() };
        File.WriteAllLines(path, lines);
      }
    }

    private static bool CacheEntryValid(string path, CacheEntry entry)
    {
      // A missing target file invalidates the entry, so Sha1 falls through to Calculate.
      if (!File.Exists(path))
      {
        return false;
      }
      var f = new FileInfo(path);
      long modificationTimestamp = f.LastWriteTimeUtc.Ticks;
      long creationTimestamp = f.CreationTimeUtc.Ticks;

      long size = f.Length;
      return (entry.ModificationTimestamp == modificationTimestamp && entry.CreationTimestamp == creationTimestamp && entry.Size == size);
    }

    private static CacheEntry Calculate(string path)
    {
      var f = new FileInfo(path);
      long modificationTimestamp = f.LastWriteTimeUtc.Ticks;
      long creationTimestamp = f.CreationTimeUtc.Ticks;

      long size = f.Length;

      string calculatedsha1 = HashingUtil.Sha1(path);

      return new CacheEntry() { Sha1 = calculatedsha1, Size = size, ModificationTimestamp = modificationTimestamp, CreationTimestamp = creationTimestamp };
    }

    public static string Sha1(InstallationPaths paths, string filename)
    {
      // Does the cache folder contain hashing results
      string fullFilename = Path.Combine(paths.InstallationDirectory, filename);
      // Flattens path separators so the cache name is a single file name; for example,
      // "bin/app.dll" is cached as "bin____app.dll.sha1".
      string cachedFilename = filename.Replace("/","____").Replace("\\", "____");
      string fullCachedFile = Path.Combine(paths.SyncDirectory, cachedFilename + ".sha1");
      // If it exist, read it
      if (File.Exists(fullCachedFile))
      {
        try
        {
          CacheEntry entry = CacheEntry.Load(fullCachedFile);
          // Compare to see if the file is the same - no need to rehash
          if (CacheEntryValid(fullFilename, entry)) 
          {
            // If equal, return the hash from the entry
            return entry.Sha1;
          }
        }
        catch (System.Exception)
        {
          // Any load or parse failure removes the unusable cache file, then the hash is recomputed
          // below.
          File.Delete(fullCachedFile);
        }
      }
      // If the file doesn't exist or the hash values don't match,
      // compute the hash and save it
      // return the hash
      CacheEntry calculated = Calculate(fullFilename);
      calculated.Save(fullCachedFile);
      return calculated.Sha1;
    }
  }
}
