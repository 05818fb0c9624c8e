/*
 * Wraps one FTP TCP connection as a plain, unencrypted socket. A data connection is made in one of
 * two ways. Outgoing: OpenOutgoing dials directly or through ProxyProvider. Incoming:
 * PrepareIncoming starts a listener and OpenIncoming accepts one client from it. Both paths fill
 * the same socket field, which alone decides Open. The Assert helpers enforce that order, and
 * Close tears down the listener and then the socket. Socket errors are rethrown as FtpException.
 */
#pragma warning disable
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace Veltario.Ftp
{

	public class SocketConnection : IFtpConnection
	{

		/// <summary>
		/// Open is derived from this field alone, so it must be set to null on every close.
		/// </summary>
		private System.Net.Sockets.TcpClient socket;
		/// <summary>
		/// Set only by PrepareIncoming; ServerPort and OpenIncoming require it.
		/// </summary>
		private TcpListener serverSocket;

		public virtual TcpListener ServerSocket
		{
			get
			{
				return serverSocket;
			}
		}

		public virtual System.Net.Sockets.TcpClient Socket
		{
			get
			{
				return socket;
			}
		}

		public virtual bool Open
		{
			get
			{
				return (socket != null);
			}
		}

		public virtual Stream InputStream
		{
			get
			{
				AssertOpen();
				try
				{
					// Input and output are the same NetworkStream of the socket.
					return socket.GetStream();
				}
				catch (IOException ex)
				{
					throw new FtpException(ex.Message, ex);
				}
			}
		}

		public virtual Stream OutputStream
		{
			get
			{
				AssertOpen();
				try
				{
					return socket.GetStream();
				}
				catch (IOException ex)
				{
					throw new FtpException(ex.Message, ex);
				}
			}
		}

		public virtual string Host
		{
			get
			{
				try
				{
					// The socket's own endpoint, for connected and accepted clients alike; any failure,
					// including no socket, yields an empty string.
					return ((IPEndPoint) Socket.Client.LocalEndPoint).Address.ToString();
				}
				catch (Exception)
				{
					return "";
				}
			}
		}

		public virtual int ServerPort
		{
			get
			{
				AssertPrepared();
				// With port 0 passed to PrepareIncoming, this reports the port the system actually
				// assigned.
				return ((IPEndPoint) serverSocket.LocalEndpoint).Port;
			}
		}

		public IPAddress Address
		{
			get
			{
				try
				{
					return ((IPEndPoint) Socket.Client.LocalEndPoint).Address;
				}
				catch (Exception)
				{
					return null;
				}
			}
		}

		public bool Protect
		{
			get
			{
				// No protection layer exists here; the setter ignores its value.
				return false;
			}
			set
			{
			}
		}

		public bool IsProtectionSupported
		{
			get
			{
				return false;
			}
		}

		public virtual void PrepareIncoming(IPAddress host, int port, int timeout)
		{
			// Only the data socket is checked, so a listener can be prepared again while none is
			// open.
			AssertClosed();
			try
			{
				serverSocket = new TcpListener(host, port, timeout);
				serverSocket.Start();
			}
			catch (Exception ex)
			{
				throw new FtpException(ex.Message, ex);
			}
		}

		public virtual void OpenIncoming(int timeout, int linger)
		{
			AssertPrepared();
			AssertClosed();
			try
			{
				// Blocks until a peer connects to the listener.
				socket = serverSocket.AcceptTcpClient();
				socket.ReceiveTimeout = timeout;
				socket.SendTimeout = timeout;
				// A positive linger keeps Close waiting up to that many seconds for unsent data;
				// otherwise lingering is disabled.
				if (linger > 0)
					socket.LingerState = new LingerOption(true, linger);
				else
					socket.LingerState = new LingerOption(false, 0);
			}
			catch (IOException ex)
			{
				throw new FtpException(ex.Message, ex);
			}
		}

		public virtual void OpenOutgoing(string host, int port, int timeout, int linger, 
			Veltario.Ftp.ProxyTypes type, string proxy, int proxyPort, string proxyUser,
			string proxyPassword)
		{
			AssertClosed();
			try
			{
				switch (type)
				{
					case ProxyTypes.None:
						// Direct connection through the IPv4-only TcpClient subclass.
						socket = new TcpClient(host, port);
						break;
					case ProxyTypes.Socks4:
					case ProxyTypes.Socks5:
					// Any unlisted type takes the proxy path, where ProxyProvider rejects it and
					// the error is wrapped below.
					default:
						IPEndPoint remoteEndPoint = new IPEndPoint(
							Dns.Resolve(host).AddressList[0], port);
						IPEndPoint proxyEndPoint = new IPEndPoint(
							Dns.Resolve(proxy).AddressList[0], proxyPort);
						ProxyProvider provider = new ProxyProvider(type, proxyEndPoint, proxyUser, proxyPassword);
						provider.Connect(out socket, remoteEndPoint);

						break;
				}

				socket.ReceiveTimeout = timeout;
				socket.SendTimeout = timeout;
				if (linger > 0)
					socket.LingerState = new LingerOption(true, linger);
				else
					socket.LingerState = new LingerOption(false, 0);
			}
			catch (Exception ex)
			{
				CloseSocket(); // a failed proxy handshake leaves no open socket behind
				throw new FtpException(ex.Message, ex);
			}
		}

		public virtual void Close()
		{
			// Each close helper nulls its field even when closing throws IOException, so the
			// object can be reused.
			CloseServerSocket();
			CloseSocket();
		}

		private void  CloseServerSocket()
		{
			try
			{
				if (serverSocket != null)
					serverSocket.Stop();
			}
			catch (IOException)
			{
			}
			finally
			{
				serverSocket = null;
			}
		}

		private void  CloseSocket()
		{
			try
			{
				if (socket != null)
					socket.Close();
			}
			catch (IOException)
			{
			}
			finally
			{
				socket = null;
			}
		}

		private void  AssertPrepared()
		{
			if (serverSocket == null)
				throw new System.SystemException("incoming connection is not prepared");
		}

		private void  AssertOpen()
		{
			if (!Open)
				throw new System.SystemException("connection closed");
		}

		private void  AssertClosed()
		{
			if (Open)
				throw new System.SystemException("connection open");
		}

	}
}
