/*
 * Checks the 30-day evaluation run when an Ftp is constructed, by writing the evaluation record
 * before each construction and reading what was printed. Construct puts the record and the console
 * writer back in finally, so even a throwing construction leaves both as they were.
 */
using System;
using System.ComponentModel;
using System.IO;
using Xunit;

namespace Veltario.Ftp.Tests
{
	public class LicenceTests
	{
		/// <summary>
		/// Same folder and file name that EvaluationMonitor builds from the id.
		/// </summary>
		private static readonly string Record = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"Infralution.Licensing", "361CF79B-B5FF-4DF2-9194-8FDE5345B273");

		/// <summary>Constructs an Ftp with the evaluation record holding the text (none when null), restores the record, and gives what was printed.</summary>
		private static string Construct(string record)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Record));
			string saved = File.Exists(Record) ? File.ReadAllText(Record) : null;
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			try
			{
				if (record == null) File.Delete(Record);
				else File.WriteAllText(Record, record);
				Console.SetOut(output);
				new Ftp().Dispose();
				return output.ToString();
			}
			finally
			{
				Console.SetOut(console);
				if (saved == null) File.Delete(Record);
				else File.WriteAllText(Record, saved);
			}
		}

		private static string DaysAgo(int days) { return DateTime.Today.AddDays(-days).ToString("yyyy-MM-dd"); }

		[Fact]
		public void FirstUseIsDayOne()
		{
			// With no record the monitor writes today, which counts as day 1.
			Assert.Contains("day 1 of your", Construct(null));
		}

		[Fact]
		public void EvaluationEndsAfterDay30()
		{
			// Twenty-nine days ago gives 29 + 1 = day 30; thirty days ago gives day 31, when
			// construction throws.
			Assert.Contains("day 30 of your", Construct(DaysAgo(29)));
			Assert.Throws<LicenseException>(() => Construct(DaysAgo(30)));
		}

		[Fact]
		public void UnreadableOrFutureRecordEndsEvaluation()
		{
			Assert.Throws<LicenseException>(() => Construct("not a date"));
			// DaysAgo(-1) is tomorrow, a record after today.
			Assert.Throws<LicenseException>(() => Construct(DaysAgo(-1)));
		}
	}
}
