/*
 * Tests the local side of Ftp, along with DiskIterator and its pattern matching, on a folder tree
 * that the constructor builds in a new temporary folder and Dispose deletes. xUnit makes a new
 * instance for each test, so every test starts from the same five files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Veltario.Ftp.Tests
{
	public sealed class LocalTests : IDisposable
	{
		private readonly string root = Servers.NewDir();

		public LocalTests()
		{
			Directory.CreateDirectory(Path.Combine(root, "sub", "deeper"));
			// Names with "/" land in the subfolders made above.
			foreach (string name in new[] { "a.txt", "ab.txt", "b.log", "sub/c.txt", "sub/deeper/d.txt" })
				File.WriteAllText(Path.Combine(root, name), name);
		}

		public void Dispose() { Directory.Delete(root, true); }

		private static string[] Names(IEnumerator entries)
		{
			List<string> names = new List<string>();
			while (entries.MoveNext()) names.Add(((FileInfo)entries.Current).Name);
			names.Sort(StringComparer.Ordinal);
			return names.ToArray();
		}

		[Fact]
		public void LocalDirMustExistAndHoldsNewFolders()
		{
			using Ftp ftp = new Ftp();
			// Setting a folder that doesn't exist is expected to throw and leave LocalDir unset.
			Assert.Throws<ArgumentException>(() => ftp.LocalDir = Path.Combine(root, "missing"));
			ftp.LocalDir = root;
			Assert.Equal(Path.Combine(root, "made"), ftp.MakeLocalDir("made").FullName);
			Assert.True(Directory.Exists(Path.Combine(root, "made")));
			// Only the top level is listed, folders included, so "made" shows but sub's files
			// don't.
			Assert.Equal(new[] { "a.txt", "ab.txt", "b.log", "made", "sub" }, Names(ftp.LocalDirListing()));
		}

		[Fact]
		public void DiskIteratorWalksFoldersWithPatterns()
		{
			// "?.txt" takes a.txt but not ab.txt, and "|" adds "*.log" as an alternative.
			Assert.Equal(new[] { "a.txt", "b.log" }, Names(new DiskIterator(root, "?.txt|*.log", false, false, false)));
			Assert.Equal(new[] { "a.txt", "ab.txt", "c.txt", "d.txt" }, Names(new DiskIterator(root, "*.txt", true, false, false)));
			// Judging by these results, the second argument walks subfolders and the third also
			// gives the folders.
			Assert.Equal(new[] { "a.txt", "ab.txt", "c.txt", "d.txt", "deeper", "sub" }, Names(new DiskIterator(root, "*.txt", true, true, false)));
			// Here the pattern is tried on the path, so d.txt under "deeper" fails.
			Assert.Equal(new[] { "c.txt" }, Names(new DiskIterator(root, "*/sub/?.txt", true, false, true)));
		}

		[Fact]
		public void MatchTakesWildcardsAndAlternatives()
		{
			Assert.True(DiskIterator.Match("a?c", "abc"));
			Assert.False(DiskIterator.Match("a?c", "abbc"));
			Assert.True(DiskIterator.Match("a*c", "ac"));
			Assert.True(DiskIterator.Match("*.txt|*.log", "x.log"));
			Assert.False(DiskIterator.Match("*.txt|*.log", "x.bin"));
			// An alternative must match the whole name, so "abc" doesn't fit "zabc".
			Assert.False(DiskIterator.Match("*x|abc", "zabc"));
		}
	}
}
