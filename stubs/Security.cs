// Replacement for the outside Org.Mentalis.Security library (its Ssl and Certificates parts),
// written from its callers in SecureConnection. It hands on to the framework's Socket,
// NetworkStream, SslStream and X509Certificate2.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.Mentalis.Security.Certificates;

namespace Org.Mentalis.Security.Ssl
{
	[Flags]
	public enum SecureProtocol { None = 0, Ssl3 = 1, Tls1 = 2 }

	public enum ConnectionEnd { Client, Server }

	public enum SslAlgorithms { ALL }

	public enum CredentialVerification
	{
		/// <summary>Accepts a chain that the machine trusts, whatever the name in it.</summary>
		AutoWithoutCName
	}

	public class SecurityOptions
	{
		public SecurityOptions(SecureProtocol protocol) : this(protocol, null, ConnectionEnd.Client) { }

		public SecurityOptions(SecureProtocol protocol, Certificate certificate, ConnectionEnd entity)
		{
			Protocol = protocol;
			Certificate = certificate;
			Entity = entity;
		}

		public SecureProtocol Protocol { get; set; }
		public Certificate Certificate { get; set; }
		public SslAlgorithms AllowedAlgorithms { get; set; }
		public CredentialVerification VerificationType { get; set; }
		public ConnectionEnd Entity { get; set; }
	}

	/// <summary>
	/// A socket whose Send and Receive go through a NetworkStream, and through an SslStream over
	/// it once ChangeSecurityProtocol has secured the connection.
	/// </summary>
	public class SecureSocket
	{
		private readonly Socket socket;
		private Stream stream;

		/// <summary>A plain socket until ChangeSecurityProtocol secures it.</summary>
		public SecureSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, SecurityOptions options)
			: this(new Socket(addressFamily, socketType, protocolType)) { }

		private SecureSocket(Socket socket) { this.socket = socket; }

		public EndPoint LocalEndPoint { get { return socket.LocalEndPoint; } }
		public ProtocolType ProtocolType { get { return socket.ProtocolType; } }

		private Stream Stream
		{
			get
			{
				if (stream == null) stream = new NetworkStream(socket);
				return stream;
			}
		}

		public void Connect(EndPoint remoteEndPoint) { socket.Connect(remoteEndPoint); }
		public void Bind(EndPoint localEndPoint) { socket.Bind(localEndPoint); }
		public void Listen(int backlog) { socket.Listen(backlog); }
		public SecureSocket Accept() { return new SecureSocket(socket.Accept()); }

		public int Send(byte[] buffer, int offset, int size, SocketFlags flags)
		{
			Stream.Write(buffer, offset, size);
			return size;
		}

		public int Receive(byte[] buffer, int offset, int size, SocketFlags flags)
		{
			return Stream.Read(buffer, offset, size);
		}

		public void SetSocketOption(SocketOptionLevel level, SocketOptionName name, int value) { socket.SetSocketOption(level, name, value); }
		public void SetSocketOption(SocketOptionLevel level, SocketOptionName name, object value) { socket.SetSocketOption(level, name, value); }

		/// <summary>Runs the client handshake with the system's TLS versions.</summary>
		public void ChangeSecurityProtocol(SecurityOptions options)
		{
			if (options.Protocol == SecureProtocol.None || options.Entity != ConnectionEnd.Client) return;
			SslStream ssl = new SslStream(Stream, false, VerifyServer);
			ssl.AuthenticateAsClient(((IPEndPoint)socket.RemoteEndPoint).Address.ToString());
			stream = ssl;
		}

		private bool VerifyServer(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
		{
			// AutoWithoutCName: the name in the certificate is not checked
			return (errors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None;
		}

		/// <summary>Closes TLS first when it is on.</summary>
		public void Shutdown(SocketShutdown how)
		{
			if (stream is SslStream) ((SslStream)stream).ShutdownAsync().Wait();
			socket.Shutdown(how);
		}

		public void Close()
		{
			if (stream != null) stream.Close();
			socket.Close();
		}
	}
}

namespace Org.Mentalis.Security.Certificates
{
	public class Certificate
	{
		private X509Certificate2 certificate;

		private Certificate(X509Certificate2 certificate) { this.certificate = certificate; }

		/// <summary>Loads a PEM or DER certificate; null when the file holds none.</summary>
		public static Certificate CreateFromCerFile(string file)
		{
			try
			{
				return new Certificate(X509CertificateLoader.LoadCertificateFromFile(file));
			}
			catch (CryptographicException)
			{
				return null;
			}
		}

		/// <summary>Joins the certificate with the PEM private key in the file.</summary>
		public void AssociateWithPrivateKey(string file, string password, bool exportable)
		{
			string certificatePem = certificate.ExportCertificatePem();
			string keyPem = File.ReadAllText(file);
			certificate = password == null
				? X509Certificate2.CreateFromPem(certificatePem, keyPem)
				: X509Certificate2.CreateFromEncryptedPem(certificatePem, keyPem, password);
		}
	}
}
