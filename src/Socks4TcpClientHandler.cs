/*
 * Speaks the SOCKS4 connect handshake over a client already connected to the proxy. Authenticate
 * only stores the user id, and Negotiate sends it inside the connect request.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Veltario.Ftp
{
	public class Socks4TcpClientHandler : TcpClientHandler
	{
		private string user;

		public Socks4TcpClientHandler(System.Net.Sockets.TcpClient client) :
			base(client)
		{
		}

		public override void Authenticate(string user, string password)
		{
			// SOCKS4 only knows a user id
			this.user = user;
		}

		public override void Negotiate(IPEndPoint remoteEndPoint)
		{
			byte[] address = remoteEndPoint.Address.GetAddressBytes();
			long ip = (uint)(address[0] + (address[1] << 8) + (address[2] << 16) + (address[3] << 24));

			// 8 header bytes plus the user id and its terminating zero.
			int length = 9 + user.Length;
			int port = remoteEndPoint.Port;

			byte[] buffer = new byte[length];
			buffer[0] = 4;		// SOCKS version 4
			buffer[1] = 1;		// establish a TCP/IP stream
			// Port is big-endian: port 21 gives bytes 0 and 21.
			buffer[2] = (byte)(port >> 8);
			buffer[3] = (byte)(port & 0xFF);
			buffer[4] = (byte)(ip & 0xFF);
			buffer[5] = (byte)((ip >> 8) & 0xFF);
			buffer[6] = (byte)((ip >> 16) & 0xFF);
			buffer[7] = (byte)((ip >> 24) & 0xFF);
			Encoding.Default.GetBytes(user, 0, user.Length, buffer, 8);

			Send(buffer, 0, buffer.Length);

			// The reply is 8 bytes; byte 1 holds the status. A user id "ab" makes an 11-byte
			// request, leaving byte 10 as the zero terminator.
			Receive(buffer, 0, 8);
			// 90: request granted
			if (buffer[1] != 90)
				throw new Exception("Socks4 request failed.");
		}
	}
}
