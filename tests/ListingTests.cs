/*
 * Tests directory listings against a live server and the Unix, NT and VMS parsers on fixed text.
 * The live test writes files straight into the server's root, then reads that folder through the
 * array, enumerator, string and name-list forms of a listing. The parser tests turn a string into
 * a StreamReader and collect what Parse enumerates, so they need no server.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using Xunit;

namespace Veltario.Ftp.Tests
{
	public class ListingTests : IClassFixture<FtpServer>
	{
		private readonly FtpServer server;

		public ListingTests(FtpServer server) { this.server = server; }

		/// <summary>
		/// Entries come back in the order the enumerator gives them.
		/// </summary>
		private static ArrayList Parse(IFtpFileParser parser, string listing)
		{
			ArrayList files = new ArrayList();
			IEnumerator entries = parser.Parse(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(listing))));
			while (entries.MoveNext()) files.Add(entries.Current);
			return files;
		}

		[Fact]
		public void ListsARemoteFolderInEveryForm()
		{
			// Remote maps into the server's root folder on disk, so these appear remotely without
			// an upload.
			Directory.CreateDirectory(server.Remote("list/sub"));
			File.WriteAllBytes(server.Remote("list/data.bin"), new byte[1234]);
			File.WriteAllText(server.Remote("list/notes.txt"), "notes");
			using Ftp ftp = server.Connected();
			ftp.RemoteDir = "list";
			int raised = 0;
			ftp.FtpListingEvent += (s, e) => raised++;

			// After this first listing the client is expected to have picked UnixParser for this
			// server.
			ArrayList files = ftp.GetDirListingArray();
			Assert.IsType<UnixParser>(ftp.FtpFileParser);
			FtpFile data = (FtpFile)new FtpFileFilter("data.bin").ApplyTo(files)[0];
			Assert.Equal(1234, data.Size);
			Assert.False(data.IsDirectory);
			Assert.True(((FtpFile)new FtpFileFilter("s*").ApplyTo(files)[0]).IsDirectory);
			// An empty pattern keeps all three entries; "*.txt" keeps only notes.txt.
			Assert.Equal(3, new FtpFileFilter("").ApplyTo(files).Count);
			Assert.Single(new FtpFileFilter("*.txt").ApplyTo(files));

			IEnumerator listing = ftp.GetDirListing();
			Assert.True(listing.MoveNext());
			// Two listings so far, the array and the enumerator, are expected to have raised the
			// event once each; the string and name listings below are not counted.
			Assert.Equal(2, raised);
			Assert.Contains("notes.txt\r\n", ftp.GetDirListingAsString(""));
			ArrayList names = ftp.GetNameListing("");
			names.Sort();
			// Sorted first, so the server's order doesn't matter.
			Assert.Equal(new object[] { "data.bin", "notes.txt", "sub" }, names.ToArray());
		}

		[Fact]
		public void UnixParserReadsEntriesWithAndWithoutGroup()
		{
			// The "total" line gives no entry, the folder line lacks the group column, and both
			// sizes exceed int.MaxValue, so they must be read as long.
			ArrayList files = Parse(new UnixParser(),
				"total 3\r\n" +
				"-rw-r--r--   1 owner    group  3000000000 Jan 15 12:34 a file.txt\r\n" +
				"drwxr-xr-x   2 owner          5000000000 Feb  3  2020 folder\r\n" +
				"lrwxrwxrwx   1 owner    group           9 Mar  1 08:00 link -> a file.txt\r\n");
			Assert.Equal(3, files.Count);
			FtpFile file = (FtpFile)files[0], folder = (FtpFile)files[1], link = (FtpFile)files[2];
			Assert.Equal(("a file.txt", 3000000000L, "owner", "group", false), (file.Filename, file.Size, file.Owner, file.Group, file.IsDirectory));
			// "Jan 15 12:34" has no year and is expected in the current year.
			Assert.Equal(new DateTime(DateTime.Today.Year, 1, 15, 12, 34, 0), file.FtpFileParser.GetDateTime(file, null, CultureInfo.InvariantCulture));
			Assert.Equal(("folder", 5000000000L, "", true), (folder.Filename, folder.Size, folder.Group, folder.IsDirectory));
			// A year in place of the time gives midnight.
			Assert.Equal(new DateTime(2020, 2, 3), folder.FtpFileParser.GetDateTime(folder, null, CultureInfo.InvariantCulture));
			// The link's name and target are split at " -> ".
			Assert.Equal(("link", "a file.txt", true), (link.Filename, link.LinkTarget, link.Link));
		}

		[Fact]
		public void NTParserReadsDosListingsAndHandsOthersToUnixParser()
		{
			// Month-day-year dates with two-digit years: "02-03-21 09:05AM" is expected as 3
			// February 2021, 09:05.
			ArrayList files = Parse(new NTParser(),
				"01-15-20  12:34PM       <DIR>          My Folder\r\n" +
				"02-03-21  09:05AM                 1234 a file.txt\r\n");
			FtpFile folder = (FtpFile)files[0], file = (FtpFile)files[1];
			Assert.Equal(("My Folder", true, DirectoryStyles.MsDos), (folder.Filename, folder.IsDirectory, folder.Style));
			Assert.Equal(("a file.txt", 1234L, false), (file.Filename, file.Size, file.IsDirectory));
			Assert.Equal(new DateTime(2021, 2, 3, 9, 5, 0), file.FtpFileParser.GetDateTime(file, null, CultureInfo.InvariantCulture));

			// A Unix line given to NTParser is expected back from an entry whose parser is
			// UnixParser.
			FtpFile unix = (FtpFile)Parse(new NTParser(), "-rw-r--r--   1 owner    group  77 Jan 15 12:34 unix.txt\r\n")[0];
			Assert.Equal(("unix.txt", 77L), (unix.Filename, unix.Size));
			Assert.IsType<UnixParser>(unix.FtpFileParser);
		}

		[Fact]
		public void VMSParserReadsEntriesOverSeveralLines()
		{
			// The header, blank and "Total" lines give no entries, and the long name carries its
			// details on the next line.
			ArrayList files = Parse(new VMSParser(),
				"Directory DISK$USER:[HOME]\r\n\r\n" +
				"FILE.TXT;1           5  15-JAN-2020 12:34:56  [STAFF,OWNER]  (RWED,RWED,RE,)\r\n" +
				"SUB.DIR;1            1  16-JAN-2020 08:00:00  [STAFF,OWNER]  (RWE,RWE,RE,E)\r\n" +
				"A_VERY_LONG_FILE_NAME.DAT;12\r\n" +
				"                 10/12  17-JAN-2020 09:30:00  [STAFF,OWNER]  (RWED,RWED,RE,)\r\n\r\n" +
				"Total of 3 files, 16/18 blocks.\r\n");
			Assert.Equal(3, files.Count);
			FtpFile file = (FtpFile)files[0], folder = (FtpFile)files[1], wrapped = (FtpFile)files[2];
			// Size is blocks times 512, so 5 gives 2560; "[STAFF,OWNER]" is read as group then
			// owner, and ";1" is dropped.
			Assert.Equal(("FILE.TXT", 2560L, "STAFF", "OWNER", "(RWED,RWED,RE,)"), (file.Filename, file.Size, file.Group, file.Owner, file.Permission));
			Assert.Equal(new DateTime(2020, 1, 15, 12, 34, 56), file.FtpFileParser.GetDateTime(file, null, CultureInfo.InvariantCulture));
			// The ".DIR" ending is removed and marks a directory.
			Assert.Equal(("SUB", true), (folder.Filename, folder.IsDirectory));
			// From "10/12" the first number counts, 10 × 512 = 5120; date and time come from the
			// continuation line.
			Assert.Equal(("A_VERY_LONG_FILE_NAME.DAT", 5120L, "17-JAN-2020", "09:30:00"), (wrapped.Filename, wrapped.Size, wrapped.Date, wrapped.Time));
		}
	}
}
