using System;
using System.IO;
using ObnoRo.TA;

namespace ObnoRo.Configuration
{
	/// <summary>
	/// Settings kept as plain files under the user's application-data folder: a folder for each
	/// configuration and a file for each key. The global settings form a configuration of their own.
	/// </summary>
	public class Configuration
	{
		private const string GlobalName = "Global";
		private const string InstallDirectoryKey = "InstallDirectory";

		private readonly string _directory;
		private readonly string _defaultDirectory;

		public Configuration(string name, string defaultDirectory)
		{
			_directory = StoreDirectory(name);
			_defaultDirectory = defaultDirectory;
		}

		/// <summary>
		/// The stored folder, else the product's default one.
		/// </summary>
		public string InstallDirectory
		{
			get => Read(_directory, InstallDirectoryKey, _defaultDirectory);
			set => Write(_directory, InstallDirectoryKey, value);
		}

		public static Configuration CreateForProduct(Product product)
		{
			return new Configuration($"ObnoRo_{product.Code}", product.DefaultDirectory);
		}

		/// <summary>
		/// Returns whether there was anything to delete.
		/// </summary>
		public bool DeleteAll()
		{
			return DeleteDirectory(_directory);
		}

		public static string ReadGlobal(string key, string defaultValue)
		{
			return Read(StoreDirectory(GlobalName), key, defaultValue);
		}

		public static void WriteGlobal(string key, string value)
		{
			Write(StoreDirectory(GlobalName), key, value);
		}

		public static void DeleteGlobal(string key)
		{
			string file = Path.Combine(StoreDirectory(GlobalName), key);
			if (File.Exists(file))
				File.Delete(file);
		}

		/// <summary>
		/// Returns whether there was anything to delete.
		/// </summary>
		public static bool DeleteAllGlobal()
		{
			return DeleteDirectory(StoreDirectory(GlobalName));
		}

		private static string StoreDirectory(string name)
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoRo", name);
		}

		private static string Read(string directory, string key, string defaultValue)
		{
			string file = Path.Combine(directory, key);
			return File.Exists(file) ? File.ReadAllText(file) : defaultValue;
		}

		private static void Write(string directory, string key, string value)
		{
			Directory.CreateDirectory(directory);
			File.WriteAllText(Path.Combine(directory, key), value);
		}

		private static bool DeleteDirectory(string directory)
		{
			if (!Directory.Exists(directory))
				return false;

			Directory.Delete(directory, true);
			return true;
		}
	}
}
