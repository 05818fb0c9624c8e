using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Veltario.Ftp
{
	/// <summary>
	/// SOCKS5 handshake: method selection, optional username/password, then a CONNECT request.
	/// </summary>
	public class Socks5TcpClientHandler : TcpClientHandler
	{

		public Socks5TcpClientHandler(System.Net.Sockets.TcpClient client) :
			base(client)
		{
		}

		public override void Authenticate(string proxyUser, string proxyPassword)
		{
			byte[] buffer = new byte[] { 5,		// SOCKS version, always 5			
										 2,		// 0x02: number of authentication methods supported
										 0x00,	// 0x00 "NO AUTHENTICATION REQUIRED"
										 0x02	// 0x02 USERNAME/PASSWORD 
			}; 

			// The greeting offers two methods, so the proxy's reply picks one of them or refuses
			// with 0xFF.
			Send(buffer, 0, 4);

			// response from the proxy which can be 2 bytes only
			buffer = new byte[2];
			Receive(buffer, 0, 2);

			if (buffer[0] == 0)
				throw new Exception("Socks5 not supported");
			if (buffer[0] != 5)
				throw new Exception("Socks5 invalid response");

			// pick method as the result of the authentication request
			switch (buffer[1])
			{
				case 0x00:	// no authentication required
					return;
				// GSSAPI is accepted without any further exchange.
				case 0x01:	// GSSAPI
					return;
				case 0x02:	// username/ password
					// sub negotiation (version 1, RFC 1929)
					buffer = new byte[3 + proxyUser.Length + proxyPassword.Length]; 
					
					// The username starts at offset 2, right after the version and length bytes.
					Encoding.Default.GetBytes(proxyUser,
														  0,
														  proxyUser.Length,
														  buffer,
														  2);
					// The password starts after the username and its length byte, e.g. user "ab"
					// puts it at offset 5.
					Encoding.Default.GetBytes(proxyPassword,
													  0, 
													  proxyPassword.Length,
													  buffer,
													  3 + proxyUser.Length);

					// sub negotiation version 1
					buffer[0] = 1;

					// length of proxy username
					buffer[1] = (byte)proxyUser.Length;

					// length of proxy password
					buffer[2 + proxyUser.Length] = (byte)proxyPassword.Length;

					Send(buffer, 0, buffer.Length);

					buffer = new byte[2];
					Receive(buffer, 0, 2);
					if (buffer[0] != 1)
						throw new Exception("Socks5 invalid response");
					if (buffer[1] != 0)
						throw new Exception("Socks5 authentication failed");
					return;
				case 0xFF:	// "NO ACCEPTABLE METHODS
					throw new Exception("Socks5 no acceptable methods");
				default:
					throw new Exception("Socks5 invalid response");
			}					
		}

		public override void Negotiate(IPEndPoint remoteEndPoint)
		{
			string remoteAddress = remoteEndPoint.Address.ToString();

			// 05 01 00 03 <length> <address> <port>
			byte[] bufRemote = new byte[7 + remoteAddress.Length];
			/* Address types:
			 * 0x01 IP V4 address
			 * 0x03 DOMAIN NAME (first byte length, no \0)
			 * 0x04 IP V6 address*/
			bufRemote[3] = 0x03;
			bufRemote[4] = (byte)remoteAddress.Length;

			Encoding.Default.GetBytes(remoteAddress,
									  0, 
								      remoteAddress.Length,
									  bufRemote,
									  5);
			bufRemote[0] = 5;		// SOCKS version, always 5
			bufRemote[1] = 0x01;	// establish a TCP/IP stream
			bufRemote[2] = 0x00;	// reserved, must be 0x00
			int port = remoteEndPoint.Port;
			// Port is written high byte first, e.g. 21 becomes 0x00 0x15.
			bufRemote[bufRemote.Length - 2] = (byte)(port >> 8);
			bufRemote[bufRemote.Length - 1] = (byte)(port & 0xFF);

			Send(bufRemote, 0, bufRemote.Length);

			byte[] result = new byte[4];

			Receive(result, 0, 4);
			if (result[0] != 5)
			{
				// server failed to respond
				throw new Exception ("Socks5 invalid response");
			}

			switch (result[1])
			{
				case 0x00:			// connection established	
					break;
				case 0x02:			// connection not allowed	
					throw new Exception("Socks5 connection not allowed");
				case 0x03:			// network unreachable
					throw new Exception("Socks5 network unreachable");
				case 0x04:			// host unreachable
					throw new Exception("Socks5 host unreachable");
				case 0x05:			// connection refused
					throw new Exception("Socks5 connection refused");
				case 0x06:			// ttl expired
					throw new Exception("Socks5 ttl expired");
				case 0x07:			// command not supported
					throw new Exception("Socks5 command not supported");
				case 0x08:			// address type not supported
					throw new Exception("Socks5 address type not supported");
				case 0x01:			// general failure
					throw new Exception("Socks5 general failure");
				default:
					throw new Exception("Socks5 unknown error");
			}
 
			// Reads the rest of the reply, which holds 6 bytes for an IPv4 bound address.
			byte[] bufLocal = new byte[6];
			Receive(bufLocal, 0, 6);
		}

	}

}
