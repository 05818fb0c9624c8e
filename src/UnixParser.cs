using System;
using System.IO;
using System.Collections;
using System.Globalization;

namespace Veltario.Ftp
{
	/// <summary>
	/// Parses Unix "ls -l" output, one entry per line; lines that cannot be parsed are skipped.
	/// </summary>
	public class UnixParser : IFtpFileParser
	{
		
		
		public virtual IEnumerator  Parse(System.IO.StreamReader stream)
		{
			ArrayList files = System.Collections.ArrayList.Synchronized(new System.Collections.ArrayList(10));
			string line = "";
			
			while ((line = stream.ReadLine()) != null)
			{
				FtpFile file = ParseRow(line);
				if (file != null)
					files.Add(file);
			}
			return files.GetEnumerator();
		}
		
		public virtual DateTime GetDateTime(FtpFile file, TimeZone zone, CultureInfo locale)
		{
			if (file.Date == null || file.Time == null)
				throw new FtpException("File date or time is null");
			// Parsing uses the given culture; with a null locale the current culture applies. The
			// time goes first: "Jan 15 12:34" would read as today at 15:12.
			DateTime date = DateTime.Parse(file.Time + " " + file.Date, locale);
			
			if (zone == null)
				return date;
			
			return zone.ToLocalTime(date);
		}

		public virtual DateTime GetDateTime(FtpFile file)
		{
			return GetDateTime(file, null, null);
		}
		
		/// <summary>
		/// The long format has a group column, so the sixth token is a month name, e.g. "-rw-r--r--
		/// 1 u g 10 Jan 1 2020 f".
		/// </summary>
		private bool  IsLongFormat(string line)
		{
			Tokenizer st = new Tokenizer(line);
			String lastToken = null;
			int count = 0;
			
			try
			{
				// skip all tokens
				while (count++ < 5)
					lastToken = st.NextToken();
				
				// check for month abbreviations
				lastToken = st.NextToken().ToLower();
				if (lastToken.Length != 3)
					return false;
				if (lastToken.Equals("jan") || lastToken.Equals("feb") || lastToken.Equals("mar") || lastToken.Equals("apr") ||
					lastToken.Equals("may") || lastToken.Equals("jun") || lastToken.Equals("jul") || lastToken.Equals("aug") ||
					lastToken.Equals("sep") || lastToken.Equals("oct") || lastToken.Equals("nov") || lastToken.Equals("dec"))
				{
					return true;
				}
				
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private FtpFile ParseRow(string line)
		{
			bool isLongFormat = IsLongFormat(line);
			Tokenizer st = new Tokenizer(line);
			FtpFile file;
			
			// make sure we have at least 7 tokens
            if (st.Count < 7)
			{
				return null;
			}									
			
			// init file object
			file = new FtpFile("", line, this);
			file.Permission = st.NextToken();
			st.NextToken();
			
			// get owner
			file.Owner = st.NextToken();
			string tempSize = st.NextToken();
			if (isLongFormat)
			{
				file.Group = tempSize;
				// A size that is not a number throws and ends the whole parse.
				file.Size = Convert.ToInt64(st.NextToken());
			}
			else
			{
				file.Group = "";
				file.Size = Convert.ToInt64(tempSize);
			}
			
			file.Date = st.NextToken() + " " + st.NextToken();

			string s = st.NextToken();
			// Old entries show a year instead of a time, which is moved into the date with
			// midnight as the time.
			if (s.IndexOf(":") == -1)
			{
				// no time component
				file.Date = file.Date + " " + s;
				file.Time = "00:00";
			}
			else
				file.Time = s;

			string filename = st.Rest();
			// A symlink "a -> b" is stored with the name "a" and the target "b".
			if (filename.IndexOf(" ->") != -1)
			{
				// resolve symlink
				file.LinkTarget = filename.Substring(filename.IndexOf(" ->") + 3).Trim();
				filename = filename.Substring(0, filename.IndexOf(" ->"));
			}
			file.Filename = filename;
			
			return file;
		}
	}
}
