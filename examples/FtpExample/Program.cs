// Uploads a file, lists the remote folder and downloads the file back under another name.
// Usage: FtpExample HOST PORT USER PASSWORD
using System;
using System.IO;
using Veltario.Ftp;

class Program
{
	static void Main(string[] args)
	{
		Ftp ftp = new Ftp(args[0], args[2], args[3], int.Parse(args[1]));
		ftp.LocalDir = Directory.CreateTempSubdirectory("ftp-example").FullName;
		File.WriteAllText(Path.Combine(ftp.LocalDir, "example.txt"), "Hello from Veltario.Ftp\n");
		Console.WriteLine("Local folder: " + ftp.LocalDir);

		ftp.Connect();
		Console.WriteLine("Connected to " + ftp.HostName + " (" + ftp.SystemType + ")");
		ftp.Upload("example.txt");
		Console.WriteLine("Uploaded example.txt");
		Console.WriteLine("Listing of " + ftp.RemoteDir + ":");
		Console.Write(ftp.GetDirListingAsString(""));
		FileInfo copy = ftp.Download("example-copy.txt", "example.txt");
		Console.WriteLine("Downloaded " + copy.FullName + ": " + File.ReadAllText(copy.FullName).Trim());
		ftp.Disconnect();
		Console.WriteLine("Disconnected");
	}
}
