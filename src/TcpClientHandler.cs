using System.Net;
using System.Net.Sockets;

namespace Veltario.Ftp
{
	/// <summary>
	/// Base for proxy handshakes; writes and reads go through the client's stream taken at
	/// construction.
	/// </summary>
	public abstract class TcpClientHandler
	{
		protected System.Net.Sockets.TcpClient client;
		protected NetworkStream stream;

		public abstract void Authenticate(string user, string password);
		public abstract void Negotiate(IPEndPoint remoteEndPoint);

		public TcpClientHandler(System.Net.Sockets.TcpClient client)
		{
			this.client = client;
			this.stream = client.GetStream();
		}

		protected void Send(byte[] buffer, int offset, int size)
		{
			stream.Write (buffer, offset, size);
		}

		protected void Receive(byte[] buffer, int offset, int size)
		{
			// A single Read may return fewer bytes than requested: read until all have come.
			stream.ReadExactly(buffer, offset, size);
		}

	}

}
