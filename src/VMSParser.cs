/*
 * Parses VMS-style directory listings into FtpFile entries. Parse reads lines, skips headers and
 * footers, and joins an entry split over several lines before handing it to ParseRow. ParseRow
 * walks one entry left to right. Each step consumes one whitespace-delimited field from the
 * remaining text and advances past it: name and version, block count, date, time, owner/group and
 * permissions. Most steps swallow their own errors, so a malformed field leaves that property
 * unset instead of failing the listing.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Globalization;

namespace Veltario.Ftp
{
	
	public class VMSParser : IFtpFileParser
	{
		
		/// <summary>
		/// Size is blocks times this: a count of "5/8" gives 5 × 512 = 2560 bytes.
		/// </summary>
		private const int bytesInBlock = 512;
		
		public virtual IEnumerator  Parse(System.IO.StreamReader stream)
		{
			ArrayList files = System.Collections.ArrayList.Synchronized(new System.Collections.ArrayList(10));
			string line = "";

			while (true)
			{
				if ((line = stream.ReadLine()) == null)
					return files.GetEnumerator();
				
				// Blank lines, "Total" and "Directory" lines and lines ending in "]" carry no
				// entry and are skipped.
				if (line.Equals("") || line.StartsWith("Total") || line.EndsWith("]") || line.StartsWith("Directory"))
				{
					continue;
				}
				
				FtpFile file = null;
				
				// A complete entry ends with ")" or ">". Otherwise following lines are appended
				// with no separator until one ends with ")" or input runs out.
				if (line.EndsWith(")") || line.EndsWith(">"))
				{
					file = ParseRow(line);
				}
				else
				{
					// handle files on separate lines
					StringBuilder sb = new StringBuilder(line);
					while ((line = stream.ReadLine()) != null)
					{
						sb.Append(line);
						if (line.EndsWith(")"))
							break;
					}
					file = ParseRow(sb.ToString());
				}
				
				if (file != null)
					files.Add(file);
			}
		}
		
		public virtual DateTime GetDateTime(FtpFile file, TimeZone zone, CultureInfo locale)
		{
			if (file.Date == null || file.Time == null)
				throw new FtpException("File date or time is null");
			// Date goes before time here, matching how ParseRow stores them.
			DateTime date = DateTime.Parse(file.Date + " " + file.Time, locale);
			
			if (zone == null)
				return date;
			
			return zone.ToLocalTime(date);
		}

		public virtual DateTime GetDateTime(FtpFile file)
		{
			return GetDateTime(file, null, null);
		}
		
		private FtpFile ParseRow(string line)
		{
			FtpFile file = null;
			string name = null;
			string rest = null;
			bool isDirectory = false;
			String blockCount = "";
			String date = "";
			String time = "";
			String owner = "";
			String group = "";
			String permissions = "";
			int index = 0;

			// Everything before the first ';' is the name; a row without ';' yields no entry.
			int separator = line.IndexOf(";");
			if (separator == -1)
				return null;

			try
			{
				name = line.Substring(0, separator);
				// A ".DIR" suffix marks a directory and is cut from the name.
				if (name.Trim().EndsWith(".DIR"))
				{
					isDirectory = true;
					name = name.Substring(0, name.IndexOf(".DIR"));
				}
				file = new FtpFile(name, line, this);
				file.IsDirectory = isDirectory;
			}
			catch
			{
			}
			
			// skip the version number
			try
			{
				rest = line.Substring(separator + 1);
				// Skips the version digits. index lands one past the first non-digit, dropping
				// that character too: "3 5/8" leaves "5/8".
				for (int x = 0; x < rest.Length; x++)
				{
					if (!Char.IsDigit(rest[x]))
					{
						index = x + 1;
						break;
					}
				}
				if (index == 0)
					index = rest.Length - 1;
			}
			catch
			{
			}
			finally
			{
				rest = rest.Substring(index);
				index = 0;
			}

			// block count, e.g. "5" or "5/8"
			bool hasSlash = false;
			// Collects digits up to the first whitespace, or up to whitespace after a '/'. Digits
			// after the slash are ignored, so "5/8 " gives "5".
			for (int x = 0; x < rest.Length; x++)
			{
				char c = rest[x];
				if (hasSlash)
				{
					if (Char.IsWhiteSpace(c))
					{
						index = x;
						break;
					}
				}
				else if (c == '/')
				{
					hasSlash = true;
				}
				else if (Char.IsWhiteSpace(c))
				{
					if (blockCount.Length > 0)
					{
						index = x;
						break;
					}
				}
				else if (Char.IsDigit(c))
				{
					blockCount = blockCount + c;
				}
			}

			try
			{
				long size = bytesInBlock * (long)Int32.Parse(blockCount);
				file.Size = size;
			}
			catch (Exception)
			{
				// Without digits, parsing throws and the entry returns with only name and
				// directory flag set.
				return file;
			}
			rest = rest.Substring(index);
			index = 0;

			// The date is the next non-blank run of characters.
			for (int x = 0; x < rest.Length; x++)
			{
				if (Char.IsWhiteSpace(rest[x]))
				{
					if (date.Length > 0)
					{
						index = x;
						break;
					}
				}
				else
					date = date + rest[x];
			}
			file.Date = date;
			rest = rest.Substring(index);
			index = 0;
			
			try
			{
				for (int x = 0; x < rest.Length; x++)
				{
					if (Char.IsWhiteSpace(rest[x]))
					{
						if (time.Length > 0)
						{
							index = x;
							break;
						}
					}
					else
						time = time + rest[x];
				}

				file.Time = time;
			}
			catch
			{
			}
			finally
			{
				rest = rest.Substring(index);
				index = 0;
			}
			
			// owner and group, e.g. "[GROUP,OWNER]"
			try
			{
				String tokenized = "";
				for (int x = 0; x < rest.Length; x++)
				{
					if (Char.IsWhiteSpace(rest[x]))
					{
						if (tokenized.Length > 0)
						{
							index = x;
							break;
						}
					}
					else
						tokenized = tokenized + rest[x];
				}

				// Drops the first and last characters, the brackets: "[GROUP,OWNER]" becomes
				// "GROUP,OWNER".
				tokenized = tokenized.Substring(1, (tokenized.Length - 1) -1);

				// The part before the first comma is the group and the part after it is the owner.
				// With no comma Substring throws, and both stay unset.
				group = tokenized.Substring(0, tokenized.IndexOf(","));
				owner = tokenized.Substring(tokenized.IndexOf(",") + 1);

				file.Group = group;
				file.Owner = owner;
			}
			catch
			{
			}
			finally
			{
				// The finally still advances rest, so later fields are read even when this one
				// failed.
				rest = rest.Substring(index);
				index = 0;
			}
			
			try
			{
				for (int x = 0; x < rest.Length; x++)
				{
					if (Char.IsWhiteSpace(rest[x]))
					{
						if (permissions.Length > 0)
						{
							index = x;
							break;
						}
					}
					else
						permissions = permissions + rest[x];
				}
				
				// The last field, e.g. "(RWED,RWED,R,)", is stored verbatim.
				file.Permission = permissions;
			}
			catch
			{
			}
			finally
			{
				rest = rest.Substring(index);
				index = 0;
			}
			return file;
		}
	}
}
