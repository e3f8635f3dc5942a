using System;
using System.IO;
using ObnoRo.Util;
using ObnoRo.VersionManager;
using Xunit;

namespace ObnoRo.Tests
{
	public class RulesTests
	{
		/// <summary>
		/// The cases are an unknown kind, a missing size, an extra part, a non-numeric size, a
		/// parent path, "_NEWLINE_" spelling out "..", an absolute path and a drive-relative path.
		/// </summary>
		[Theory]
		[InlineData("copy a.txt")]
		[InlineData("file a.txt 0123abcd")]
		[InlineData("dir Data Ranges")]
		[InlineData("file a.txt 0123abcd twelve")]
		[InlineData("file ../a.txt 0123abcd 12")]
		[InlineData("file a_NEWLINE_.._NEWLINE_b.txt 0123abcd 12")]
		[InlineData("keep_old /etc/a.txt 0123abcd 12")]
		[InlineData("remove C:a.txt")]
		public void ParseLineRejectsMalformedAndEscapingEntries(string line)
		{
			Assert.Throws<InternalUpdaterException>(() => UpdateEntry.ParseLine(line));
		}

		[Fact]
		public void ParseLineReadsAFileEntry()
		{
			var entry = Assert.IsType<FileUpdateEntry>(UpdateEntry.ParseLine("file bin_NEWLINE_a.dll 0123abcd 12"));
			Assert.Equal("bin_NEWLINE_a.dll", entry.FtpFileName);
			// "_NEWLINE_" in the hosted name becomes a path separator in the local name.
			Assert.Equal("bin\\a.dll", entry.LocalFileName);
			Assert.Equal("0123abcd", entry.Sha1);
			Assert.Equal(12, entry.FileSize);
		}

		[Fact]
		public void ProductsJsonGivesEachProductItsDirectories()
		{
			// The parser takes both line endings, spaces before a colon and an empty array.
			var products = ProductsJSONParser.Parse("{\r\n  \"PLOcalc_basic\": [ \"PLO\", \"Common\" ],\n  \"Empty-1\": [],\n  \"X_VERSIONS\" : [\"2026-01-01\"]\n}");

			Assert.Equal(new[] { "PLO", "Common" }, products["PLOcalc_basic"]);
			Assert.Empty(products["Empty-1"]);
			Assert.Equal(new[] { "2026-01-01" }, products["X_VERSIONS"]);
			// A page that is not JSON, such as an error page, throws JSONParseException.
			Assert.Throws<ProductsJSONParser.JSONParseException>(() => ProductsJSONParser.Parse("<html>Not found</html>"));
		}

		[Fact]
		public void CompareVersionComparesNumbersPartByPart()
		{
			// Parts compare as numbers, so 10 beats 9. An extra trailing part makes a version
			// larger, a trailing newline is ignored, and a non-numeric part throws
			// FormatException.
			Assert.Equal(1, FileHandlerUtils.CompareVersion("1.10", "1.9"));
			Assert.Equal(1, FileHandlerUtils.CompareVersion("1.2.0", "1.2"));
			Assert.Equal(-1, FileHandlerUtils.CompareVersion("1.2.3", "2.0"));
			Assert.Equal(0, FileHandlerUtils.CompareVersion("1.2.3", "1.2.3\n"));
			Assert.Throws<FormatException>(() => FileHandlerUtils.CompareVersion("1.2-beta", "1.2"));
		}

		[Fact]
		public void CachedHashIsReusedUntilTheFileChanges()
		{
			var paths = new InstallationPaths(TestEnvironment.NewDirectory());
			Directory.CreateDirectory(paths.SyncDirectory);
			string file = Path.Combine(paths.InstallationDirectory, "a.txt");
			string cache = Path.Combine(paths.SyncDirectory, "a.txt.sha1");
			File.WriteAllText(file, "first");

			Assert.Equal(TestEnvironment.Sha1(File.ReadAllBytes(file)), CachedHashingUtil.Sha1(paths, "a.txt"));

			// While size and timestamps match, the cached hash is taken as it is.
			var lines = File.ReadAllLines(cache);
			// The first line of the cache holds the hash.
			lines[0] = "cached";
			File.WriteAllLines(cache, lines);
			Assert.Equal("cached", CachedHashingUtil.Sha1(paths, "a.txt"));

			// The new content changes the size, so the cache no longer matches.
			File.WriteAllText(file, "second, longer");
			Assert.Equal(TestEnvironment.Sha1(File.ReadAllBytes(file)), CachedHashingUtil.Sha1(paths, "a.txt"));

			// A damaged cache entry is dropped and the hash computed again.
			File.WriteAllText(cache, "damaged");
			Assert.Equal(TestEnvironment.Sha1(File.ReadAllBytes(file)), CachedHashingUtil.Sha1(paths, "a.txt"));
		}
	}
}
