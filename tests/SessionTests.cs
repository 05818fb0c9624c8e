using System.Collections.Generic;
using Xunit;

namespace Veltario.Ftp.Tests
{
	public class SessionTests : IClassFixture<FtpServer>
	{
		private readonly FtpServer server;

		public SessionTests(FtpServer server) { this.server = server; }

		[Fact]
		public void ConnectLogsInAndDisconnectsWithEvents()
		{
			List<string> seen = new List<string>();
			using Ftp ftp = server.Client();
			ftp.FtpConnectedEvent += (s, e) => seen.Add("connected " + e.HostName);
			ftp.FtpCommandEvent += (s, e) => seen.Add("> " + e.Command);
			ftp.FtpResponseEvent += (s, e) => seen.Add("< " + e.Command.TrimEnd());
			ftp.FtpDisconnectedEvent += (s, e) => seen.Add("disconnected " + e.HostName);
			ftp.Connect();
			Assert.True(ftp.Connected);
			Assert.StartsWith("200", ftp.Noop());
			Assert.Equal("UNIX Type: L8", ftp.SystemType);
			ftp.Disconnect();
			Assert.False(ftp.IsConnected());
			Assert.Equal("connected 127.0.0.1", seen[0]);
			Assert.Contains("> USER user", seen);
			Assert.Contains("< 230 Login successful.", seen);
			Assert.Contains("> QUIT", seen);
			Assert.Equal("disconnected 127.0.0.1", seen[seen.Count - 1]);
		}

		[Fact]
		public void WrongPasswordGivesFtpException()
		{
			using Ftp ftp = server.Client();
			ftp.Password = "wrong";
			Assert.Throws<FtpException>(() => ftp.Connect());
		}
	}
}
