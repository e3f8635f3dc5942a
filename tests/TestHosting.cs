using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ObnoRo.Util;
using Xunit;

// The tests share one configuration folder and the alternative-hosting setting in it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObnoRo.Tests
{
	static class TestEnvironment
	{
		/// <summary>
		/// The application-data folder follows XDG_CONFIG_HOME here, and only once it exists.
		/// </summary>
		[ModuleInitializer]
		internal static void UseTemporaryConfiguration()
		{
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewDirectory());
		}

		public static string NewDirectory()
		{
			string directory = Path.Combine(Path.GetTempPath(), "obnoro-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(directory);
			return directory;
		}

		public static string Sha1(byte[] content)
		{
			return Convert.ToHexStringLower(SHA1.HashData(content));
		}

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Points the updater at a local port that nothing listens on.
		/// </summary>
		public static void UseUnreachableHosting()
		{
			AlternativeHosting.SetAlternativeHosting($"http://127.0.0.1:{FreePort()}");
		}
	}

	/// <summary>
	/// A hosting on 127.0.0.1, laid out as the updater downloads it, and chosen as the
	/// alternative hosting.
	/// </summary>
	sealed class TestHosting : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();
		private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

		public string Url { get; }

		public TestHosting()
		{
			Url = $"http://127.0.0.1:{TestEnvironment.FreePort()}";
			_listener.Prefixes.Add(Url + "/");
			_listener.Start();
			Task.Run(Serve);
			AlternativeHosting.SetAlternativeHosting(Url);
		}

		public void Put(string path, byte[] content)
		{
			lock (_files)
				_files[path] = content;
		}

		public void Put(string path, string content)
		{
			Put(path, Encoding.UTF8.GetBytes(content));
		}

		/// <summary>
		/// Serves a file of a product directory under its hashed name and returns its files.txt line.
		/// </summary>
		public string PutFile(string directory, string name, string content, string kind = "file")
		{
			byte[] bytes = Encoding.UTF8.GetBytes(content);
			string sha1 = TestEnvironment.Sha1(bytes);
			Put($"{directory}/{name}.{sha1}", bytes);
			return $"{kind} {name} {sha1} {bytes.Length}";
		}

		private async Task Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await _listener.GetContextAsync();
				}
				catch (Exception)
				{
					return;
				}
				byte[] body;
				lock (_files)
					_files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body);
				if (body == null)
					context.Response.StatusCode = 404;
				else
					context.Response.OutputStream.Write(body);
				context.Response.Close();
			}
		}

		public void Dispose()
		{
			_listener.Close();
		}
	}
}
