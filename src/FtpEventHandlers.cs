/*
 * Delegate signatures for FTP command, connect, download, listing and progress events. Each passes
 * the sender and an argument object of its own type.
 */
namespace Veltario.Ftp
{
	public delegate void FtpCommandEventHandler(object sender, FtpCommandEventArgs e);

	public delegate void FtpConnectEventHandler(object sender, FtpConnectEventArgs e);

	public delegate void FtpDownloadEventHandler(object sender, FtpDownloadEventArgs e);

	public delegate void FtpListingEventHandler(object sender, FtpListingEventArgs e);

	public delegate void FtpProgressEventHandler(object sender, FtpProgressEventArgs e);
}
