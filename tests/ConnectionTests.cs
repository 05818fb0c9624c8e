/*
 * Runs upload, listing and download round trips through SOCKS4 and SOCKS5 proxies, with and
 * without a proxy login, and directly in passive and active mode, each with both the Ftp's default
 * connections and SocketConnection. One class fixture starts the FTP server and three proxies for
 * every test in the class and stops them afterwards. One more test plays the proxy itself to send
 * its reply in two pieces.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Veltario.Ftp.Tests
{
	/// <summary>pyftpdlib behind danted (SOCKS4) and microsocks (SOCKS5, without and with a login).</summary>
	public class ProxyServers : IDisposable
	{
		public readonly FtpServer Ftp = new FtpServer();
		/// <summary>
		/// SOCKS4 proxy without any login.
		/// </summary>
		public readonly Proxy Socks4 = new Proxy();
		/// <summary>
		/// SOCKS5 proxy; a null user means it asks for no login.
		/// </summary>
		public readonly Proxy Socks5 = new Proxy(null, null);
		/// <summary>
		/// SOCKS5 proxy that needs this user and password, the same ones TransfersThroughProxy
		/// passes when login is true.
		/// </summary>
		public readonly Proxy Socks5Login = new Proxy("proxyuser", "proxysecret");

		public void Dispose()
		{
			Socks4.Dispose();
			Socks5.Dispose();
			Socks5Login.Dispose();
			Ftp.Dispose();
		}
	}

	public class ConnectionTests : IClassFixture<ProxyServers>
	{
		/// <summary>
		/// A zero, CR, LF and 255 are in the bytes, so a transfer that altered line ends or high
		/// bytes would fail the comparison in RoundTrip.
		/// </summary>
		private static readonly byte[] Content = { 0, 13, 10, 1, 255 };
		private readonly ProxyServers servers;

		public ConnectionTests(ProxyServers servers) { this.servers = servers; }

		/// <summary>
		/// Without socketConnection the Ftp keeps its own default connections.
		/// </summary>
		private Ftp Client(bool socketConnection)
		{
			Ftp ftp = servers.Ftp.Client();
			if (socketConnection)
			{
				// Both channels are replaced, so the data transfers also go through
				// SocketConnection.
				ftp.CommandConnection = new SocketConnection();
				ftp.DataConnection = new SocketConnection();
			}
			return ftp;
		}

		private void ThroughProxy(Ftp ftp, ProxyTypes type, Proxy proxy, string user, string password)
		{
			ftp.ProxyType = type;
			ftp.ProxyHostname = "127.0.0.1";
			ftp.ProxyPort = proxy.Port;
			ftp.ProxyUsername = user;
			ftp.ProxyPassword = password;
		}

		[Theory]
		[InlineData(ProxyTypes.Socks4, false, false)]
		[InlineData(ProxyTypes.Socks5, false, false)]
		[InlineData(ProxyTypes.Socks5, true, false)]
		[InlineData(ProxyTypes.Socks4, false, true)]
		[InlineData(ProxyTypes.Socks5, false, true)]
		[InlineData(ProxyTypes.Socks5, true, true)]
		public void TransfersThroughProxy(ProxyTypes type, bool login, bool socketConnection)
		{
			using Ftp ftp = Client(socketConnection);
			// SOCKS4 rows never set login, and Socks4 has no login anyway.
			Proxy proxy = (type == ProxyTypes.Socks4) ? servers.Socks4 : login ? servers.Socks5Login : servers.Socks5;
			// An empty user and password, not null, mean no proxy login.
			ThroughProxy(ftp, type, proxy, login ? "proxyuser" : "", login ? "proxysecret" : "");
			ftp.Connect();
			// The name holds all three parameters, for example "proxy-Socks5TrueFalse.bin", so
			// each row writes its own file on the shared server.
			servers.Ftp.RoundTrip(ftp, "proxy-" + type + login + socketConnection + ".bin", Content);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void WrongProxyPasswordGivesFtpException(bool socketConnection)
		{
			using Ftp ftp = Client(socketConnection);
			ThroughProxy(ftp, ProxyTypes.Socks5, servers.Socks5Login, "proxyuser", "wrong");
			// The refused SOCKS5 login is expected to come out of Connect as an FtpException.
			Assert.Throws<FtpException>(() => ftp.Connect());
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ProxyReplyInPiecesIsReadWhole(bool socketConnection)
		{
			// Port 0 lets the system pick a free port.
			System.Net.Sockets.TcpListener proxy = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			proxy.Start();
			Task reply = Task.Run(() =>
			{
				using System.Net.Sockets.TcpClient peer = proxy.AcceptTcpClient();
				// Nine bytes: version, command, two port bytes, four address bytes and the zero
				// that ends the empty user id.
				peer.GetStream().ReadExactly(new byte[9]); // SOCKS4 request with an empty user id
				// Only the first byte of the eight-byte reply goes out now; the other seven,
				// starting with 90 (request granted), follow after 200 ms, so the client must keep
				// reading.
				peer.GetStream().Write(new byte[] { 0 });
				Thread.Sleep(200);
				peer.GetStream().Write(new byte[] { 90, 0, 0, 0, 0, 0, 0 });
			});
			IFtpConnection connection = socketConnection ? new SocketConnection() : new SecureConnection();
			// Port 21 is only named in the request; this listener never forwards anywhere.
			connection.OpenOutgoing("127.0.0.1", 21, 5000, 0, ProxyTypes.Socks4, "127.0.0.1", ((IPEndPoint)proxy.LocalEndpoint).Port, "", "");
			Assert.True(connection.Open);
			// Wait rethrows anything that failed on the proxy side.
			reply.Wait();
			connection.Close();
			proxy.Stop();
		}

		/// <summary>
		/// The fixed data port is tried only in active mode.
		/// </summary>
		[Theory]
		[InlineData(true, true, false)]
		[InlineData(false, false, false)]
		[InlineData(false, false, true)]
		[InlineData(true, false, false)]
		[InlineData(true, false, true)]
		public void TransfersWithoutProxy(bool socketConnection, bool passive, bool fixedDataPort)
		{
			using Ftp ftp = Client(socketConnection);
			ftp.Passive = passive;
			// FreePort gives a port that was free a moment ago.
			if (fixedDataPort) ftp.DataPort = Servers.FreePort();
			ftp.Connect();
			servers.Ftp.RoundTrip(ftp, "direct-" + socketConnection + passive + fixedDataPort + ".bin", Content);
		}
	}
}
