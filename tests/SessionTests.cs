/*
 * Tests a session's login, events, debug log, remote file commands, reply codes and failures
 * against the shared server, plus a listener that never answers and a server that drops idle
 * sessions after one second. Remote effects are checked on the server's disk through Remote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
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
			// Events are recorded in the order they are raised.
			List<string> seen = new List<string>();
			using Ftp ftp = server.Client();
			ftp.FtpConnectedEvent += (s, e) => seen.Add("connected " + e.HostName);
			ftp.FtpCommandEvent += (s, e) => seen.Add("> " + e.Command);
			// Replies are trimmed because they end with a line break.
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
			// The disconnected event is expected last, after QUIT.
			Assert.Equal("disconnected 127.0.0.1", seen[seen.Count - 1]);
		}

		[Fact]
		public void WrongPasswordGivesFtpException()
		{
			using Ftp ftp = server.Client();
			ftp.Password = "wrong";
			Assert.Throws<FtpException>(() => ftp.Connect());
		}
	
		[Fact]
		public void DebugStreamEchoesTheDialogueWithThePasswordMasked()
		{
			MemoryStream log = new MemoryStream();
			using Ftp ftp = server.Client();
			ftp.Debug = true;
			// AutoFlush makes the log readable right after Connect.
			ftp.DebugStream = new StreamWriter(log) { AutoFlush = true };
			ftp.Connect();
			string text = Encoding.UTF8.GetString(log.ToArray());
			Assert.Contains("USER user", text);
			Assert.Contains("PASS ****", text);
			Assert.Contains("230 Login successful.", text);
			// Only the masked "PASS ****" may appear, never the real password.
			Assert.DoesNotContain(FtpServer.Password, text);
		}

		[Fact]
		public void ManagesRemoteFoldersAndFiles()
		{
			using Ftp ftp = server.Connected();
			ftp.MakeDir("manage");
			ftp.RemoteDir = "manage";
			// A relative name reads back as the absolute remote path.
			Assert.Equal("/manage", ftp.RemoteDir);
			ftp.Upload(new byte[] { 1, 2, 3 }, "a.bin");
			Assert.Equal(3, ftp.GetFileSize("a.bin"));
			DateTime written = File.GetLastWriteTimeUtc(server.Remote("manage/a.bin"));
			// The timestamp is expected without fractions of a second: 12:00:00.75 on disk gives
			// 12:00:00.
			Assert.Equal(written.AddTicks(-(written.Ticks % TimeSpan.TicksPerSecond)), ftp.GetFileTimeStamp("a.bin"));
			ftp.RenameFile("a.bin", "b.bin");
			Assert.True(File.Exists(server.Remote("manage/b.bin")));
			ftp.DeleteFile("b.bin");
			Assert.False(File.Exists(server.Remote("manage/b.bin")));
			// Deleting a file that is gone fails with FtpException.
			Assert.Throws<FtpException>(() => ftp.DeleteFile("b.bin"));

			ftp.MakeDir("empty");
			// False removes only an empty folder.
			ftp.DeleteDir("empty", false);
			Assert.False(Directory.Exists(server.Remote("manage/empty")));
			ftp.MakeDir("full");
			ftp.RemoteDir = "full";
			ftp.MakeDir("inner");
			ftp.Upload(new byte[] { 4 }, "inner/c.bin");
			ftp.DirUp();
			Assert.Equal("/manage", ftp.RemoteDir);
			// True also takes the contents, here inner and c.bin.
			ftp.DeleteDir("full", true);
			Assert.False(Directory.Exists(server.Remote("manage/full")));

			Assert.StartsWith("257 \"/manage\"", ftp.IssueCommand("PWD"));
			// The code of the last reply, here PWD's 257.
			Assert.Equal(257, ftp.GetResponseCode());
			// Unlike IssueCommand, which returned the reply text, this throws on a failing reply;
			// the 550 is still kept.
			Assert.Throws<FtpException>(() => ftp.IssueCommandCheck("RMD missing"));
			Assert.Equal(550, ftp.GetResponseCode());
		}

		[Fact]
		public void SilentServerGivesFtpTimeoutException()
		{
			System.Net.Sockets.TcpListener silent = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			try
			{
				using Ftp ftp = new Ftp("127.0.0.1", FtpServer.User, FtpServer.Password, ((IPEndPoint)silent.LocalEndpoint).Port);
				ftp.Timeout = 500;
				Assert.Throws<FtpTimeoutException>(() => ftp.Connect());
			}
			finally
			{
				silent.Stop();
			}
		}

		[Fact]
		public void SessionClosedByTheServerIsLost()
		{
			using FtpServer impatient = new FtpServer("plain", 1);
			using Ftp ftp = impatient.Connected();
			bool lost = false;
			ftp.FtpConnectionLostEvent += (s, e) => lost = true;
			// 2.5 seconds leaves the one-second limit well passed.
			Thread.Sleep(2500); // the server says 421 and closes the idle session
			Assert.False(ftp.IsConnected());
			Assert.True(lost);
		}
	}
}
