/*
 * Contract for turning a listing stream into FtpFile entries and reading each entry's timestamp.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;

namespace Veltario.Ftp
{
	public interface IFtpFileParser
	{
		IEnumerator Parse(StreamReader stream);

		DateTime GetDateTime(FtpFile file, TimeZone zone, CultureInfo locale);

		DateTime GetDateTime(FtpFile file);
	}
}
