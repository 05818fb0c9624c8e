using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Veltario.Ftp;
using Xunit;

// Servers and proxies share the machine's ports and the evaluation record: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Veltario.Ftp.Tests
{
	/// <summary>Starts the real servers on 127.0.0.1 and stops them.</summary>
	public static class Servers
	{
		public static Process Start(string program, params string[] arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo(program, arguments)
			{
				WorkingDirectory = AppContext.BaseDirectory,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			Process process = Process.Start(info);
			process.ErrorDataReceived += delegate { };
			process.BeginErrorReadLine();
			return process;
		}

		public static void Stop(Process process)
		{
			process.Kill(true);
			process.WaitForExit();
		}

		public static int FreePort()
		{
			System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static void WaitForPort(int port)
		{
			for (int i = 0; ; i++)
			{
				try
				{
					new System.Net.Sockets.TcpClient("127.0.0.1", port).Close();
					return;
				}
				catch (SocketException) when (i < 100)
				{
					Thread.Sleep(100);
				}
			}
		}

		public static string NewDir()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "veltario-ftp-" + Guid.NewGuid().ToString("N"))).FullName;
		}
	}

	/// <summary>A SOCKS proxy on 127.0.0.1: microsocks for SOCKS5, danted for SOCKS4.</summary>
	public sealed class Proxy : IDisposable
	{
		public readonly int Port = Servers.FreePort();
		private readonly Process process;
		private readonly string config = Path.GetTempFileName();

		/// <summary>microsocks, asking for the user and password when they are given.</summary>
		public Proxy(string user, string password)
		{
			string[] login = (user == null) ? new string[0] : new[] { "-u", user, "-P", password };
			process = Servers.Start("/usr/bin/microsocks", new[] { "-i", "127.0.0.1", "-p", Port.ToString() }.Concat(login).ToArray());
			Servers.WaitForPort(Port);
		}

		/// <summary>danted, for SOCKS4.</summary>
		public Proxy()
		{
			File.WriteAllText(config, "logoutput: stderr\ninternal: 127.0.0.1 port = " + Port + "\nexternal: 127.0.0.1\n"
				+ "clientmethod: none\nsocksmethod: none\n"
				+ "client pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }\nsocks pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }\n");
			process = Servers.Start("/usr/sbin/danted", "-f", config);
			Servers.WaitForPort(Port);
		}

		public void Dispose()
		{
			Servers.Stop(process);
			File.Delete(config);
		}
	}

	/// <summary>pyftpdlib (tests/ftpserver.py) over a temporary root; user "user", password "secret".</summary>
	public class FtpServer : IDisposable
	{
		public const string User = "user";
		public const string Password = "secret";
		public readonly string Root = Servers.NewDir();
		public readonly int Port;
		private readonly string locals = Servers.NewDir();
		private readonly Process process;

		public FtpServer() : this("plain") { }

		internal FtpServer(string mode, int timeout = 300, string certificate = "trusted")
		{
			process = Servers.Start("/usr/bin/python3", "ftpserver.py", Root, mode, timeout.ToString(), certificate + ".crt", certificate + ".key");
			Port = int.Parse(process.StandardOutput.ReadLine());
		}

		/// <summary>A client for this server, with a new empty local folder as LocalDir.</summary>
		public Ftp Client()
		{
			Ftp ftp = new Ftp("127.0.0.1", User, Password, Port);
			ftp.LocalDir = Directory.CreateDirectory(Path.Combine(locals, Guid.NewGuid().ToString("N"))).FullName;
			return ftp;
		}

		public Ftp Connected()
		{
			Ftp ftp = Client();
			ftp.Connect();
			return ftp;
		}

		public string Remote(string name) { return Path.Combine(Root, name); }

		/// <summary>Uploads the bytes, finds them in a name listing and on the server, and downloads them back.</summary>
		public void RoundTrip(Ftp ftp, string name, byte[] content)
		{
			ftp.Upload(content, name);
			Assert.Contains(name, ftp.GetNameListing("").ToArray());
			Assert.Equal(content, File.ReadAllBytes(Remote(name)));
			MemoryStream copy = new MemoryStream();
			ftp.Download(copy, name);
			Assert.Equal(content, copy.ToArray());
		}

		public void Dispose()
		{
			Servers.Stop(process);
			Directory.Delete(Root, true);
			Directory.Delete(locals, true);
		}
	}
}
