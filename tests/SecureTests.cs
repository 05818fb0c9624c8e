/*
 * Tests explicit and implicit TLS against two servers from one fixture, which adds the test
 * certificate to the current user's Root store while they run and removes it in Dispose. Transfers
 * use RoundTrip; one test checks that an untrusted server certificate is refused, and one loads a
 * certificate and private key for the data connection.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Veltario.Ftp.Tests
{
	/// <summary>pyftpdlib with explicit and with implicit TLS, its certificate trusted in the CurrentUser Root store.</summary>
	public class TlsServers : IDisposable
	{
		public readonly FtpServer Explicit = new FtpServer("tls");
		public readonly FtpServer Implicit = new FtpServer("implicit");
		/// <summary>
		/// The same loaded certificate is added and later removed.
		/// </summary>
		private readonly X509Certificate2 certificate = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(AppContext.BaseDirectory, "trusted.crt"));

		public TlsServers()
		{
			using X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
			store.Add(certificate);
		}

		public void Dispose()
		{
			using X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
			store.Remove(certificate);
			Explicit.Dispose();
			Implicit.Dispose();
		}
	}

	public class SecureTests : IClassFixture<TlsServers>
	{
		private static readonly byte[] Content = { 1, 2, 3, 13, 10, 0, 255 };
		private readonly TlsServers servers;

		public SecureTests(TlsServers servers) { this.servers = servers; }

		[Fact]
		public void ExplicitTlsTransfersInPassiveAndActiveMode()
		{
			using Ftp ftp = servers.Explicit.Client();
			ftp.ConnectionType = Ftp.AUTH_TLS;
			ftp.Connect();
			// The 200 reply shows the server accepted protected data connections before the
			// transfers.
			Assert.StartsWith("200 Protection set to Private", ftp.IssueCommand("PROT P"));
			servers.Explicit.RoundTrip(ftp, "passive.bin", Content);
			// The same session moves on to active mode.
			ftp.Passive = false;
			servers.Explicit.RoundTrip(ftp, "active.bin", Content);
		}

		[Fact]
		public void ImplicitTlsTransfers()
		{
			using Ftp ftp = servers.Implicit.Client();
			ftp.ConnectionType = Ftp.IMPLICIT_SSL;
			ftp.Connect();
			servers.Implicit.RoundTrip(ftp, "implicit.bin", Content);
		}

		[Fact]
		public void UntrustedServerCertificateIsRefused()
		{
			using FtpServer server = new FtpServer("implicit", certificate: "untrusted");
			using Ftp ftp = server.Client();
			ftp.ConnectionType = Ftp.IMPLICIT_SSL;
			// The untrusted certificate isn't in the Root store, so the handshake fails; Connect
			// is expected to report that as FtpException.
			Assert.Throws<FtpException>(() => ftp.Connect());
		}

		[Fact]
		public void CertificateAndKeyLoadForTheDataConnection()
		{
			using Ftp ftp = servers.Explicit.Client();
			// The key file holds no certificate, so this setter is expected to throw.
			Assert.Throws<FtpException>(() => ftp.CertificateFile = Path.Combine(AppContext.BaseDirectory, "trusted.key"));
			ftp.CertificateFile = Path.Combine(AppContext.BaseDirectory, "trusted.crt");
			ftp.PrivateKeyFile = Path.Combine(AppContext.BaseDirectory, "trusted.key");
			ftp.ConnectionType = Ftp.AUTH_TLS;
			ftp.Passive = false;
			ftp.Connect();
			servers.Explicit.RoundTrip(ftp, "certificate.bin", Content);
		}
	}
}
