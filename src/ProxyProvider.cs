/*
 * Opens TCP connections either directly or through a SOCKS4 or SOCKS5 proxy. ProxyProvider first
 * connects a client to the proxy endpoint. It then hands that client to the handler for the proxy
 * type, which authenticates and then negotiates the link to the real target over the same stream.
 * The TcpClient and TcpListener subclasses add IPv4-only construction, a LocalEndpoint shortcut
 * and socket timeouts on the listener.
 */
#pragma warning disable
using System;
using System.Net;
using System.Net.Sockets;

namespace Veltario.Ftp
{
	public class TcpClient : System.Net.Sockets.TcpClient
	{
		public TcpClient() : base() { }
		public TcpClient(IPEndPoint remoteEndPoint) : base(remoteEndPoint) { }
		// IPv4, like the rest of the library: the local address goes into PORT
		public TcpClient(string hostname, int port) : base(AddressFamily.InterNetwork) { Connect(hostname, port); }

		/// <summary>
		/// Hides the base member and reads the endpoint straight from the underlying socket.
		/// </summary>
		public new EndPoint LocalEndpoint
		{
			get { return this.Client.LocalEndPoint; }
		}
	}
	public class TcpListener : System.Net.Sockets.TcpListener {

		public TcpListener(IPAddress addr, int port, int timeout)
			: base(addr, port) {
			// The timeouts are set on the listening socket itself before Start, in milliseconds.
			base.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
			base.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
		}
	}

	// connects a socket through a SOCKS proxy
	public class ProxyProvider
	{
		private ProxyTypes proxyType;
		private IPEndPoint proxyEndPoint;
		private string proxyUser;
		private string proxyPassword;

		public ProxyProvider(ProxyTypes proxyType, IPEndPoint proxyEndPoint, string proxyUser, string proxyPassword)
		{
			this.proxyType = proxyType;
			this.proxyEndPoint = proxyEndPoint;
			this.proxyUser = proxyUser;
			this.proxyPassword = proxyPassword;
		}

		public void Connect(out System.Net.Sockets.TcpClient client, IPEndPoint remoteEndPoint)
		{
			// The client connects to the proxy endpoint before the type is checked, so an
			// unreachable proxy fails here for every type.
			client = new TcpClient();
			client.Connect(proxyEndPoint);

			TcpClientHandler handler = null;
			if (proxyType == ProxyTypes.Socks5)
			{
				handler = new Socks5TcpClientHandler(client);
			}
			else if (proxyType == ProxyTypes.Socks4)
			{
				handler = new Socks4TcpClientHandler(client);
			}
			else if (proxyType == ProxyTypes.None)
			{
				// With no proxy, client is replaced by a direct connection to the target, and no
				// handshake runs.
				client = new TcpClient(remoteEndPoint);
				return;
			}
			else
			{
				throw new NotImplementedException("Wrong proxy type.");
			}

			// Order matters: the SOCKS5 method exchange must finish before the connect request is
			// sent on the same stream.
			handler.Authenticate(proxyUser, proxyPassword);
			handler.Negotiate(remoteEndPoint);
		}
	}
}
