/*
 * Abstracts one FTP connection: either an outgoing socket, optionally through a proxy, or an
 * incoming one accepted on a listener that must be prepared first. It also exposes the
 * connection's streams and local address.
 */
using System.IO;
using System.Net;

namespace Veltario.Ftp
{
	public interface IFtpConnection
	{
		bool Open { get; }

		Stream InputStream { get; }

		Stream OutputStream { get; }

		string Host { get; }

		int ServerPort { get; }

		IPAddress Address { get; }

		bool Protect { get; set; }

		bool IsProtectionSupported { get; }

		void PrepareIncoming(IPAddress host, int port, int timeout);

		void OpenIncoming(int timeout, int linger);

		void OpenOutgoing(string host, int port, int timeout, int linger,
			ProxyTypes type, string proxy, int proxyPort, string proxyUser,
			string proxyPassword);

		void Close();
	}
}
