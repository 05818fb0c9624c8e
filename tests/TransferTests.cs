/*
 * Tests the client's file transfers against one FtpServer fixture that every test in the class
 * shares. Most tests call ConnectedIn first, which keeps their remote files in a folder of their
 * own. Each test then writes a file on one side and checks the bytes on the other: server.Remote
 * paths for the server's disk, Local paths under the client's LocalDir. The areas covered are
 * binary and ASCII transfers, Auto mode, events, resume, multi-file and folder transfers, and
 * Interrupt with Reset.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace Veltario.Ftp.Tests
{
	/// <summary>
	/// xUnit builds the FtpServer once for the class and hands the same instance to each test's
	/// constructor.
	/// </summary>
	public class TransferTests : IClassFixture<FtpServer>
	{
		/// <summary>
		/// Eight bytes, so the events below report 8 and 8/8, and the resume test seeds partial
		/// files with its first 3 and 4 bytes.
		/// </summary>
		private static readonly byte[] Binary = { 0, 1, 13, 10, 255, 10, 13, 0x80 };
		private readonly FtpServer server;

		public TransferTests(FtpServer server) { this.server = server; }

		/// <summary>A connected client working in a new remote folder of that name.</summary>
		private Ftp ConnectedIn(string folder)
		{
			// The folder is created on the server's disk before connecting, so setting RemoteDir
			// to the relative name finds an existing folder.
			Directory.CreateDirectory(server.Remote(folder));
			Ftp ftp = server.Connected();
			ftp.RemoteDir = folder;
			return ftp;
		}

		private string Local(Ftp ftp, string name) { return Path.Combine(ftp.LocalDir, name); }

		[Fact]
		public void BinaryUploadAndDownloadKeepTheBytes()
		{
			using Ftp ftp = server.Connected();
			File.WriteAllBytes(Local(ftp, "up.bin"), Binary);
			ftp.Upload("up.bin");
			Assert.Equal(Binary, File.ReadAllBytes(server.Remote("up.bin")));
			// The local name comes first and the remote name second; the returned FileInfo points
			// at the new local file.
			FileInfo copy = ftp.Download("down.bin", "up.bin");
			Assert.Equal(Local(ftp, "down.bin"), copy.FullName);
			Assert.Equal(Binary, File.ReadAllBytes(copy.FullName));
		}

		[Fact]
		public void AsciiDownloadTurnsCrLfIntoLocalLineEndsAndTranscodes()
		{
			using Ftp ftp = ConnectedIn("ascii-down");
			File.WriteAllBytes(server.Remote("ascii-down/text.txt"), Encoding.Latin1.GetBytes("ab\r\ncafé\r\n\r\nend"));
			ftp.TransferMode = TransferModes.Ascii;
			// This runs after TransferMode is set to Ascii, so the server sends raw bytes and any
			// line-end change must come from the client.
			ftp.IssueCommand("TYPE I"); // the server sends the file's bytes as they are
			ftp.BlockTransferSize = 3;  // "ab\r" and "\nca": a line end split between two blocks
			ftp.WireEncoding = Encoding.Latin1;
			ftp.DiskEncoding = Encoding.UTF8;
			ftp.Download("text.txt");
			// Traced with blocks of 3, the 15 Latin-1 bytes arrive as "ab\r", "\nca", "fé\r",
			// "\n\r\n", "end". A trailing CR must wait for the next block before it becomes one
			// "\n", and é grows from one byte to two in UTF-8.
			Assert.Equal(Encoding.UTF8.GetBytes("ab\ncafé\n\nend"), File.ReadAllBytes(Local(ftp, "text.txt")));
		}

		[Fact]
		public void AsciiUploadSendsCrLfInTheWireEncoding()
		{
			using Ftp ftp = ConnectedIn("ascii-up");
			// WriteAllText saves UTF-8 here, but the upload must send é as the single Latin-1 byte
			// the assertion expects.
			File.WriteAllText(Local(ftp, "text.txt"), "ab\ncafé\n");
			ftp.TransferMode = TransferModes.Ascii;
			ftp.IssueCommand("TYPE I"); // the server keeps the bytes as they arrive
			ftp.WireEncoding = Encoding.Latin1;
			ftp.Upload("text.txt");
			Assert.Equal(Encoding.Latin1.GetBytes("ab\r\ncafé\r\n"), File.ReadAllBytes(server.Remote("ascii-up/text.txt")));

			using Ftp early = server.Client();
			early.TransferMode = TransferModes.Ascii; // before Connect: the server goes to TYPE A too
			early.Connect();
			early.RemoteDir = "ascii-up";
			File.WriteAllText(Local(early, "early.txt"), "ab\n");
			early.Upload("early.txt");
			// Once the server is also in ASCII mode, the stored file matches the local text
			// exactly, unlike the CRLF bytes kept by the first upload.
			Assert.Equal("ab\n", File.ReadAllText(server.Remote("ascii-up/early.txt")));
		}

		[Fact]
		public void AutoModePicksAsciiForTextTypesOnly()
		{
			using Ftp ftp = ConnectedIn("auto");
			Dictionary<string, TransferModes> modes = new Dictionary<string, TransferModes>();
			// Each event overwrites the entry for its file, so the dictionary keeps the last mode
			// reported per name.
			ftp.FtpProgressEvent += (s, e) => modes[e.FileName] = e.TransferMode;
			ftp.TransferMode = TransferModes.Auto;
			foreach (string name in new[] { "a.txt", "b.bin", "c.unknown" })
			{
				// All three files hold the same text, so only the name can decide the mode.
				File.WriteAllText(server.Remote("auto/" + name), "line\n");
				ftp.Download(name);
			}
			Assert.Equal(TransferModes.Ascii, modes["a.txt"]);
			Assert.Equal(TransferModes.Binary, modes["b.bin"]);
			Assert.Equal(TransferModes.Binary, modes["c.unknown"]);
			Assert.Equal("line\n", File.ReadAllText(Local(ftp, "a.txt")));
		}

		[Fact]
		public void DownloadsRaiseProgressAndDownloadEvents()
		{
			using Ftp ftp = ConnectedIn("events");
			File.WriteAllBytes(server.Remote("events/remote.bin"), Binary);
			List<string> seen = new List<string>();
			ftp.FtpProgressEvent += (s, e) => seen.Add(e.FileName + " " + e.Path + " " + e.TransmitMode + " " + e.Bytes + "/" + e.TotalBytes);
			ftp.FtpDownloadEvent += (s, e) => seen.Add(e.FileName + " " + e.Size);
			MemoryStream stream = new MemoryStream();
			ftp.Download(stream, "remote.bin");
			Assert.Equal(Binary, stream.ToArray());
			ftp.Download("local.bin", "remote.bin");
			Assert.Equal(Binary, File.ReadAllBytes(Local(ftp, "local.bin")));
			// The stream download has no local path, so the progress line carries an empty Path
			// between two spaces. Each download is expected to give exactly one progress event,
			// then its download event.
			Assert.Equal(new[] {
				"remote.bin  Download 8/8", "remote.bin 8",
				"remote.bin " + Local(ftp, "local.bin") + " Download 8/8", "remote.bin 8" }, seen);
		}

		[Fact]
		public void FailedDownloadLeavesNoLocalFile()
		{
			using Ftp ftp = server.Connected();
			Assert.Throws<FtpException>(() => ftp.Download("missing.bin"));
			// A local file must not be left behind even though the client would normally create it
			// before the data arrives.
			Assert.False(File.Exists(Local(ftp, "missing.bin")));
		}

		[Fact]
		public void UploadsFromFileNameAndBytesAppendAndRaiseEvents()
		{
			using Ftp ftp = ConnectedIn("uploads");
			List<string> seen = new List<string>();
			ftp.FtpUploadEvent += (s, e) => seen.Add(e.FileName + " " + e.Size);
			File.WriteAllBytes(Local(ftp, "local.bin"), Binary);
			ftp.Upload(new FileInfo(Local(ftp, "local.bin")));
			ftp.Upload("local.bin", "renamed.bin");
			ftp.Upload(new byte[] { 7, 8 }, "bytes.bin");
			// The true argument appends, so bytes.bin becomes 7, 8, 9, and its upload event
			// reports 1: the bytes of that call, not the file's size.
			ftp.Upload(new byte[] { 9 }, "bytes.bin", true);
			Assert.Equal(Binary, File.ReadAllBytes(server.Remote("uploads/local.bin")));
			Assert.Equal(Binary, File.ReadAllBytes(server.Remote("uploads/renamed.bin")));
			Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(server.Remote("uploads/bytes.bin")));
			Assert.Equal(new[] { "local.bin 8", "renamed.bin 8", "bytes.bin 2", "bytes.bin 1" }, seen);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void ResumeCompletesPartialFiles(bool passive)
		{
			using Ftp ftp = ConnectedIn("resume" + passive);
			ftp.Passive = passive;
			File.WriteAllBytes(server.Remote("resume" + passive + "/down.bin"), Binary);
			File.WriteAllBytes(Local(ftp, "down.bin"), new byte[] { 0, 1, 13 });
			// The local file already holds 3 bytes, and the remaining 5 are appended; the upload
			// below does the same with an offset of 4.
			ftp.ResumeDownload("down.bin", 3);
			Assert.Equal(Binary, File.ReadAllBytes(Local(ftp, "down.bin")));

			File.WriteAllBytes(Local(ftp, "up.bin"), Binary);
			File.WriteAllBytes(server.Remote("resume" + passive + "/up.bin"), new byte[] { 0, 1, 13, 10 });
			ftp.ResumeUpload("up.bin", 4);
			Assert.Equal(Binary, File.ReadAllBytes(server.Remote("resume" + passive + "/up.bin")));
		}

		[Fact]
		public void ManyFilesByNameAndByFilter()
		{
			using Ftp ftp = ConnectedIn("many");
			foreach (string name in new[] { "a.txt", "b.txt", "c.log" })
				File.WriteAllText(server.Remote("many/" + name), name);
			ftp.MDownload(new[] { "a.txt", "c.log" }.GetEnumerator());
			Assert.Equal(new[] { "a.txt", "c.log" }, Names(ftp.LocalDir));
			ftp.MDownload("b*");
			Assert.Equal(new[] { "a.txt", "b.txt", "c.log" }, Names(ftp.LocalDir));
			File.WriteAllText(server.Remote("escape.txt"), "outside");
			// escape.txt sits one level above the "many" folder, so a name with ".." must be
			// rejected and nothing written outside LocalDir.
			Assert.Throws<FtpException>(() => ftp.MDownload(new[] { "../escape.txt" }.GetEnumerator()));
			Assert.False(File.Exists(Path.Combine(ftp.LocalDir, "..", "escape.txt")));

			Directory.CreateDirectory(server.Remote("many-up"));
			// A leading slash makes the path absolute, and it resolves to the same place as
			// server.Remote("many-up").
			ftp.RemoteDir = "/many-up";
			ftp.MUpload(new[] { "a.txt" }.GetEnumerator());
			// The sources are the local files downloaded above; only c.log matches "*.log".
			ftp.MUpload("*.log");
			Assert.Equal(new[] { "a.txt", "c.log" }, Names(server.Remote("many-up")));
		}

		[Fact]
		public void WholeFoldersGoUpAndDown()
		{
			using Ftp ftp = server.Connected();
			// CreateDirectory returns the "sub" folder, and Parent gives the full path of "tree".
			string tree = Directory.CreateDirectory(Local(ftp, "tree/sub")).Parent.FullName;
			File.WriteAllText(Path.Combine(tree, "top.txt"), "top");
			File.WriteAllText(Path.Combine(tree, "sub", "low.txt"), "low");
			ftp.UploadDir(tree);
			Assert.Equal("low", File.ReadAllText(server.Remote("tree/sub/low.txt")));
			Directory.Delete(tree, true);
			// The local tree was deleted first, so these files can only come from the download.
			ftp.DownloadDir("tree");
			Assert.Equal("top", File.ReadAllText(Path.Combine(tree, "top.txt")));
			Assert.Equal("low", File.ReadAllText(Path.Combine(tree, "sub", "low.txt")));
		}

		[Fact]
		public void InterruptStopsTransfersUntilReset()
		{
			using Ftp ftp = ConnectedIn("interrupt");
			File.WriteAllBytes(server.Remote("interrupt/first.bin"), new byte[100000]);
			File.WriteAllBytes(server.Remote("interrupt/second.bin"), Binary);
			ftp.BlockTransferSize = 1000;
			// The handler interrupts on the first progress event, so first.bin stops partway and
			// MDownload never starts second.bin.
			ftp.FtpProgressEvent += (s, e) => ftp.Interrupt();
			ftp.MDownload(new[] { "first.bin", "second.bin" }.GetEnumerator());
			Assert.True(new FileInfo(Local(ftp, "first.bin")).Length < 100000);
			Assert.False(File.Exists(Local(ftp, "second.bin")));
			// The handler stays attached after Reset, yet the eight-byte file is expected to
			// arrive whole.
			ftp.Reset();
			ftp.MDownload(new[] { "second.bin" }.GetEnumerator());
			Assert.Equal(Binary, File.ReadAllBytes(Local(ftp, "second.bin")));
		}

		/// <summary>
		/// Returns bare, sorted file names, so assertions do not depend on the order of the
		/// directory listing.
		/// </summary>
		private static string[] Names(string folder)
		{
			string[] names = Directory.GetFiles(folder);
			for (int i = 0; i < names.Length; i++) names[i] = Path.GetFileName(names[i]);
			System.Array.Sort(names);
			return names;
		}
	}
}
