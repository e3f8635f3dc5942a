/*
 * Works out which entries of each product's server file list need action in a local installation.
 * For each product directory it downloads that directory's files.txt from the current hosting and
 * parses it into typed entries. It keeps only the entries the ShouldUpdate checks flag and tags
 * each one with its directory. Each check compares an entry with the installation directory on
 * disk and returns a flag plus a progress message, which is raised through UpdateProgress at
 * verbose level.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObnoRo.Util;
using EltaNor.Util;
using System;

namespace ObnoRo.Version
{
	public class UpdateListUtil {
		public InstallationPaths Paths { get; }
		public Downloader Downloader { get; }

		public event UpdageProgressDelegate UpdateProgress;
		/// <summary>
		/// Listeners are optional; with none attached, the message is dropped.
		/// </summary>
		private void OnUpdateProgress(ProgressUpdateMessage msg, VerbosityLevelEnum verbosity) {
			UpdateProgress?.Invoke(msg, verbosity);
		}

		public UpdateListUtil(InstallationPaths paths, Downloader downloader) {
			this.Paths = paths;
			Downloader = downloader;
		}

		public List<ProductUpdateEntry> ListUpdates(List<string> productDirectories) {
			var updates = new List<ProductUpdateEntry>();

			foreach (var productDir in productDirectories) {
				// ToArray runs the lazy iterator, so all downloads and disk checks for this
				// directory happen here rather than when the caller reads the list.
				updates.AddRange(GetProductUpdates(productDir).ToArray());
			}

			return updates;
		}

		private IEnumerable<ProductUpdateEntry> GetProductUpdates(string productDir) {
			OnUpdateProgress($"Updating product contents {productDir}", VerbosityLevelEnum.Verbose);
			// Hosting H and directory "pro" give "H/pro/files.txt"; a download error propagates
			// out of ListUpdates.
			var entries = UpdateEntry.ParseLines(
				StringUtil.SplitIntoLines(
					Downloader.DownloadText($"{UpdaterLinks.Hosting}/{productDir}/files.txt", $"Listing download entries for {productDir}", VerbosityLevelEnum.Verbose)
				)
			);

			foreach (var entry in GetEntriesToUpdate(entries)) {
				yield return new ProductUpdateEntry(entry, productDir);
			}
		}

		private IEnumerable<UpdateEntry> GetEntriesToUpdate(UpdateEntry[] entries)
		{
			foreach (var entry in entries) {
				var info = ShouldUpdate(entry);

				// The message is raised for every entry, including the skipped ones.
				OnUpdateProgress(info.ProgressMessage, VerbosityLevelEnum.Verbose);

				if (info.IsActionNeeded)
					yield return entry;
			}
		}
		
		/// <summary>
		/// Dispatches on the runtime type, testing in this order so the first match wins; an entry
		/// type not listed here throws.
		/// </summary>
		public UpdateEntryActionInfo ShouldUpdate(UpdateEntry entry) {
			if(entry is FileUpdateEntry fileEntry)
				return ShouldUpdateFile(fileEntry);
			if (entry is DirectoryUpdateEntry directoryEntry)
				return ShouldUpdateDirectory(directoryEntry);
			if(entry is RemovedFileEntry removedFileEntry)
				return ShouldRemove(removedFileEntry);
			if(entry is KeepOldFileUpdateEntry keepOldFileUpdateEntry)
				return ShouldUpdateKeepOldFile(keepOldFileUpdateEntry);
			if(entry is UpdateOnlyIfPresentEntry updateOnlyIfPresentEntry)
				return ShouldUpdateOnlyIfPresent(updateOnlyIfPresentEntry);

			throw new Exception("Not implemented entry type");
		}

		public UpdateEntryActionInfo ShouldRemove(RemovedFileEntry entry)
		{
			// Removal is needed only while the file still exists.
			if (File.Exists(Path.Combine(Paths.InstallationDirectory, entry.FileName)))
				return new UpdateEntryActionInfo(true, $"Remove file {entry.FileName}");
			else
				return new UpdateEntryActionInfo(false, $"Not removing {entry.FileName}");
		}
		
		public UpdateEntryActionInfo ShouldUpdateDirectory(DirectoryUpdateEntry entry)
		{
			// A directory is fetched only when it is absent; an existing one is not checked
			// further.
			if (Directory.Exists(Path.Combine(Paths.InstallationDirectory, entry.DirectoryName)))
				return new UpdateEntryActionInfo(false, $"Skip directory {entry.DirectoryName}");
			else
				return new UpdateEntryActionInfo(true, $"Download directory {entry.DirectoryName}");
		}
		
		private UpdateEntryActionInfo ShouldUpdateKeepOldFile(KeepOldFileUpdateEntry entry) {
			// These files are downloaded only when missing, so an existing local copy is never
			// replaced.
			if (!File.Exists(Path.Combine(Paths.InstallationDirectory, entry.LocalFileName)))
				return new UpdateEntryActionInfo(true, $"Download missing file {entry.LocalFileName}");
			else
				return new UpdateEntryActionInfo(false, $"Skipping {entry.LocalFileName} (file exists)");
		}

		private UpdateEntryActionInfo ShouldUpdateOnlyIfPresent(UpdateOnlyIfPresentEntry entry) {
			// Missing files are left missing; present ones go through the full file check.
			if (!File.Exists(Path.Combine(Paths.InstallationDirectory, entry.LocalFileName)))
				return new UpdateEntryActionInfo(false, $"Skipping {entry.LocalFileName} (file doesn't exist)");
			else
				return ShouldUpdateFile(entry);
		}
		
		public UpdateEntryActionInfo ShouldUpdateFile(IFileUpdateEntry entry) {
			var fileInfoFullPath = Path.Combine(Paths.InstallationDirectory, entry.LocalFileName);
			
			// The cheap checks come first: a missing file or a size mismatch settles the case
			// without hashing, e.g. a server size of 2048 against a local 2000 reports "size
			// changed". Only equal sizes reach the SHA-1 comparison.
			if (!File.Exists(fileInfoFullPath))
				return new UpdateEntryActionInfo(true, $"Download missing file {entry.LocalFileName}");

			long localFileSize = new FileInfo(fileInfoFullPath).Length;

			if (entry.FileSize != localFileSize)
				return new UpdateEntryActionInfo(true, $"Download {entry.LocalFileName} (size changed) {entry.FileSize} local is {localFileSize}");

			// The hash comes from CachedHashingUtil, keyed by installation paths and file name;
			// any mismatch between the two hash strings means the content changed.
			var localSha1 = CachedHashingUtil.Sha1(Paths, entry.LocalFileName);
			if (entry.Sha1 != localSha1)
				return new UpdateEntryActionInfo(true, $"Download {entry.LocalFileName} (checksum changed)");

			return new UpdateEntryActionInfo(false, $"Skipping {entry.LocalFileName} (file up to date)");
		}
	}
}
