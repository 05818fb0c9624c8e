using System.IO;
using Xunit;

namespace Veltario.Ftp.Tests
{
	public class TransferTests : IClassFixture<FtpServer>
	{
		private static readonly byte[] Binary = { 0, 1, 13, 10, 255, 10, 13, 0x80 };
		private readonly FtpServer server;

		public TransferTests(FtpServer server) { this.server = server; }

		[Fact]
		public void BinaryUploadAndDownloadKeepTheBytes()
		{
			using Ftp ftp = server.Connected();
			File.WriteAllBytes(Path.Combine(ftp.LocalDir, "up.bin"), Binary);
			ftp.Upload("up.bin");
			Assert.Equal(Binary, File.ReadAllBytes(server.Remote("up.bin")));
			FileInfo copy = ftp.Download("down.bin", "up.bin");
			Assert.Equal(Path.Combine(ftp.LocalDir, "down.bin"), copy.FullName);
			Assert.Equal(Binary, File.ReadAllBytes(copy.FullName));
		}
	}
}
