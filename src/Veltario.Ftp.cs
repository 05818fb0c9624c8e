/*
 * Models FTP directory listings, filters and content types for them, and opens FTP connections
 * that can be switched to SSL/TLS. NTParser reads a listing stream line by line into FtpFile
 * objects and hands the whole listing to UnixParser when the first line does not start with a
 * digit. FtpFileFilter then narrows such a list by a single-wildcard pattern. SecureConnection
 * opens a socket outgoing (directly or through a SOCKS4/SOCKS5 proxy) or incoming
 * (PrepareIncoming, then OpenIncoming), and wraps it in one lazily created stream that is upgraded
 * to SSL/TLS when Protect is set.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Collections;
using Org.Mentalis.Security.Ssl;
using Org.Mentalis.Security.Certificates;

using Certificate = Org.Mentalis.Security.Certificates.Certificate;

namespace Veltario.Ftp
{
	/// <summary>
	/// Carries the command text to handlers; the readonly field keeps one handler from changing
	/// what the next one sees.
	/// </summary>
	public class FtpCommandEventArgs : EventArgs
	{
		public FtpCommandEventArgs(string command) { this.Command = command; }
		public readonly string Command;
	}
	public class FtpConnectEventArgs : EventArgs
	{
		public FtpConnectEventArgs(string hostname) { this.HostName = hostname; }
		public readonly string HostName;
	}
	public class FtpDownloadEventArgs : EventArgs 
	{
		public FtpDownloadEventArgs(string fileName, long size, long time) { this.FileName = fileName; this.Size = size; this.Time = time; }
		public readonly string FileName;
		public readonly long Size;
		public readonly long Time;
	}
	/// <summary>
	/// Holds one directory-listing entry; the short constructors set only the name, raw line and
	/// parser, and leave the rest to the setters.
	/// </summary>
	[Serializable()]
	public class FtpFile
	{
		private string filename;
		private long filesize;
		private string owner = null;
		private string group = null;
		private string permission;
		private bool directory = false;
		private bool link = false;
		private string linkTarget = null;
		private string date;
		private string time;
		/// <summary>
		/// Stays Unix unless the full constructor or the Style setter changes it; NTParser sets
		/// MsDos on every entry it builds.
		/// </summary>
		private DirectoryStyles style = DirectoryStyles.Unix;
		/// <summary>
		/// The parser that produced this entry, so a caller can ask that same parser to interpret
		/// Date and Time through GetDateTime.
		/// </summary>
		private IFtpFileParser ftpFileParser;
		/// <summary>
		/// The raw listing line as the server sent it; ToString returns it, so ToString yields null
		/// for entries built without a line.
		/// </summary>
		private string line;
		public FtpFile (string filename, long filesize, string owner, string group, string permission, string fileDate, string fileTime, bool directory, bool link, string linkTarget, DirectoryStyles style, string line) {
			this.filename = filename;
			this.filesize = filesize;
			this.owner = owner;
			this.group = group;
			this.permission = permission;
			this.date = fileDate;
			this.time = fileTime;
			this.directory = directory;
			this.link = link;
			this.linkTarget = linkTarget;
			this.style = style;
			this.line = line;
		}
		public FtpFile (string filename) { this.filename = filename; }
		public FtpFile (string filename, string line, IFtpFileParser ftpFileParser) : this(filename) {
			this.line = line;
			this.ftpFileParser = ftpFileParser;
		}
		public FtpFile (string filename, IFtpFileParser ftpFileParser) : this(filename) { this.ftpFileParser = ftpFileParser; }
		public string Filename { get { return filename; } set { filename = value; } }
		public long Size { 
			get { return filesize; } 
			set { try { filesize = value; } catch (FormatException) { filesize = 0; } }
		}
		public string Owner { get { return owner; } set { owner = value; } }
		public string Group { get { return group; } set { group = value; } }
		/// <summary>
		/// A 'd' or 'l' anywhere in the string sets IsDirectory or Link to true; the setter never
		/// resets either back to false, so "drwxr-xr-x" marks a directory and "-rw-r--r--" leaves
		/// the flags as they were.
		/// </summary>
		public string Permission { get { return permission; } set { if (value.IndexOf('d') != -1) directory = true; if (value.IndexOf('l') != -1) link = true; permission = value; } }
		public bool IsDirectory { get { return directory; } set { directory = value; } }
		public bool Link { get { return link; } }
		public string LinkTarget { get { return linkTarget; } set { linkTarget = value; } }
		public string Date { get { return date; } set { date = value; } }
		public string Time { get { return time; } set { time = value; } }
		public DirectoryStyles Style { get { return style; } set { style = value; } }
		/// <summary>
		/// Any name starting with a dot counts as hidden; a null Filename makes this throw
		/// NullReferenceException.
		/// </summary>
		public bool Hidden { get { if (Filename.StartsWith(".")) return true; return false; } }
		public IFtpFileParser FtpFileParser { get { return this.ftpFileParser; } }
		public string Line { get { return this.line; } set { this.line = value; } } 
		public override string ToString () { return this.Line; } // get the underlying line
	}
}
namespace Veltario.Ftp
{
	/// <summary>
	/// Matches file names against a pattern that holds at most one meaningful '*'; the match is
	/// case-sensitive.
	/// </summary>
	public class FtpFileFilter {
		private const string wildcard = "*";
		private string filter;
		/// <summary>
		/// An empty pattern becomes "*", which matches every name; a null pattern throws when its
		/// Length is read.
		/// </summary>
		public FtpFileFilter (string filter) { this.filter = (filter.Length != 0) ? filter : wildcard; }
		/// <summary>
		/// Keeps the input order and returns a new synchronized list; any element that is not an
		/// FtpFile makes the cast throw InvalidCastException.
		/// </summary>
		public virtual ArrayList ApplyTo (System.Collections.ArrayList files) {
			ArrayList ret = ArrayList.Synchronized(new ArrayList(10));
			for (int i = 0; i < files.Count; ++i) {
				FtpFile file = (FtpFile) files[i];
				if (fileMatches(file.Filename)) {
					ret.Add(file);
				}
			}
			return ret;
		}
		/// <summary>
		/// Without a '*' the name must equal the pattern exactly.
		/// </summary>
		private bool fileMatches(string filename) {
			int index = filter.IndexOf(wildcard);
			if (index == -1) {
				return filename.Equals(filter);
			}
			else {
				// Only the first '*' splits the pattern: for "*.txt" start is "" and end is
				// ".txt", so "notes.txt" matches; for "a*b*c" the end part "b*c" is compared
				// literally.
				string start = filter.Substring(0, index);
				string end = filter.Substring(index + wildcard.Length);
				return filename.StartsWith(start) && filename.EndsWith(end);
			}
		}
	}
}
namespace Veltario.Ftp
{
	public class FtpListingEventArgs : EventArgs
	{
		public FtpListingEventArgs(IEnumerator listing) { this.Listing = listing; }
		public readonly IEnumerator Listing;
	}
	public class FtpProgressEventArgs : EventArgs
	{
		public FtpProgressEventArgs (string fileName, string path, TransmitModes transmitMode, TransferModes transferMode, long bytes, long totalBytes) 
		{	
			this.FileName = fileName; this.Path = path;
			this.TransmitMode = transmitMode; this.TransferMode = transferMode; 
			this.Bytes = bytes; this.TotalBytes = totalBytes;
		}
		public readonly TransmitModes TransmitMode;
		public readonly TransferModes TransferMode;
		public readonly long Bytes; public readonly long TotalBytes;
		public readonly string FileName; public readonly string Path;
	}
}
namespace Veltario.Ftp
{
	/// <summary>
	/// Maps file extensions to content types from a space-separated list embedded in the assembly,
	/// loaded once by the static constructor.
	/// </summary>
	public class MimeTypesFileTypeMap {
		private static Hashtable mapEx = new Hashtable();
		private static Hashtable map = new Hashtable();
		static MimeTypesFileTypeMap() {
			Assembly asm = Assembly.GetExecutingAssembly();
			Stream st = asm.GetManifestResourceStream("mimetypes.txt");
			StreamReader sr = new StreamReader(st);

			// Each line is split on single spaces: the first token is the key and the second the
			// content type.
			while (sr.Peek() >= 0) {
				string[] ar = sr.ReadLine().Split(' ');
				try { 
					// The first line for a key wins, so later duplicates are ignored; a line with
					// fewer than two tokens throws IndexOutOfRangeException, which the empty catch
					// swallows, skipping the line.
					if (!map.Contains(ar[0])) map[ar[0]] = ar[1];
				}
				catch {
				}
			}
		}
		public static string GetContentType(string fileName) {
			// try to find content type by extension e.g. '.txt'
			int dot = fileName.LastIndexOf(".");
			if (dot == -1) return String.Empty;
			// The extension keeps its dot and comes from the last dot, so "archive.tar.gz" looks
			// up ".gz"; keys are compared case-sensitively.
			string ext = fileName.Substring(dot);
			// mapEx is consulted before map, so an entry there overrides the embedded list.
			if (mapEx.Contains(ext)) return mapEx[ext] as string;
			if (map.Contains(ext)) return map[ext] as string;
			return String.Empty;
		}
	}
}
namespace Veltario.Ftp
{
	/// <summary>
	/// Parses MS-DOS style listings whose lines are date, time, "&lt;DIR&gt;" or size, then the
	/// name.
	/// </summary>
	public class NTParser : IFtpFileParser
	{
		/// <summary>
		/// Decides the listing style from the first line only and, for MS-DOS style, returns one
		/// FtpFile per line; an empty stream yields an empty enumerator.
		/// </summary>
		public virtual IEnumerator Parse (StreamReader stream) {

			string line;
			ArrayList lst = ArrayList.Synchronized(new ArrayList(10));
			if ((line = stream.ReadLine()) != null) {
				// A first line starting with a digit means MS-DOS style; the first line must not
				// be empty, since reading its first character would throw
				// IndexOutOfRangeException.
				if (char.IsDigit(line.ToCharArray()[0])) {  // NT style listing
					FtpFile file = this.getFile(line);
					if (file != null) lst.Add(file);
				}
				else {
					// not an NT style listing, pass all lines to the unix parser
					System.Text.StringBuilder last = new System.Text.StringBuilder(line);
					last.Append("\r\n");
					while ((line = stream.ReadLine()) != null) {
						last.Append(line);
						last.Append("\r\n");
					}
					// The collected text is re-encoded with Encoding.Default, so characters that
					// encoding cannot represent are not passed through unchanged.
					MemoryStream ms = new MemoryStream(Encoding.Default.GetBytes(last.ToString()));
					return new UnixParser().Parse(new StreamReader(ms));
				}
			}
			// The first line was parsed above; this loop parses the rest, and a malformed line
			// propagates its exception instead of being skipped.
			while ((line = stream.ReadLine()) != null) {
				FtpFile file = this.getFile(line);
				if (file != null) lst.Add(file);
			}
			return lst.GetEnumerator();
		}
		/// <summary>
		/// Joins Date and Time with a space and parses them with the given culture; a null culture
		/// makes DateTime.Parse use the current culture.
		/// </summary>
		public virtual DateTime GetDateTime(FtpFile file, TimeZone zone, System.Globalization.CultureInfo locale) {
			if (file.Date == null || file.Time == null) throw new FtpException("File date or time is null");
			DateTime dt = DateTime.Parse(file.Date + " " + file.Time, locale);
			// With a zone the parsed value is passed through zone.ToLocalTime; without one it is
			// returned exactly as parsed.
			if (zone == null) return dt;
			else return zone.ToLocalTime(dt);
		}
		/// <summary>
		/// Same as the full overload with no zone and the current culture.
		/// </summary>
		public virtual DateTime GetDateTime(FtpFile file) { return this.GetDateTime(file, null, null);	}
		/// <summary>
		/// Splits the line into tokens: the first two are date and time, the third is "&lt;DIR&gt;"
		/// or a byte count, and every remaining token forms the name.
		/// </summary>
		private FtpFile getFile(string line) {
			Tokenizer st = new Tokenizer(line);
			FtpFile file = new FtpFile("", line, this);
			// read date and time
			file.Date = st.NextToken();
			file.Time = st.NextToken();
			string size = st.NextToken();
			// "<DIR>" is matched case-insensitively; any other third token must be a whole number,
			// so "2048" sets Size to 2048 and a non-number throws FormatException.
			if (size.ToUpper().Equals("<DIR>".ToUpper())) {
				file.IsDirectory = true;
			}
			else {
				file.Size = long.Parse(size);
			}
			// filename
			System.Text.StringBuilder sb = new System.Text.StringBuilder(st.NextToken());		
			while (st.HasMoreTokens()) sb.Append(" " + st.NextToken());
			// The name tokens are rejoined with one space each, which keeps names that contain
			// spaces in one piece.
			file.Filename = sb.ToString();
			file.Style = DirectoryStyles.MsDos;
			return file;
		}
	}
}
namespace Veltario.Ftp
{
	/// <summary>
	/// An IFtpConnection over a Mentalis SecureSocket that starts as plain TCP and can be switched
	/// to SSL/TLS after it is connected.
	/// </summary>
	public class SecureConnection : IFtpConnection
	{
		private Org.Mentalis.Security.Ssl.SecureSocket socket;
		private SocketStream stream;
		private Org.Mentalis.Security.Ssl.SecureSocket listener;
		private bool protect;
		private Certificate certificate;

		/// <summary>
		/// Minimal unseekable Stream over the socket; length, position, seeking and SetLength all
		/// throw NotSupportedException.
		/// </summary>
		private class SocketStream : Stream
		{
			private readonly SecureSocket socket;

			public SocketStream (SecureSocket socket) { this.socket = socket; }

			public override bool CanRead { get { return true; } }
			public override bool CanSeek { get { return false; } }
			public override bool CanWrite { get { return true; } }

			public override long Length { get { throw new NotSupportedException("obtaining the stream length is not supported"); } }
			public override long Position {
				get { throw new NotSupportedException("obtaining the stream position is not supported"); }
				set { throw new NotSupportedException("setup the stream position is not supported"); }
			}

			/// <summary>
			/// Nothing is buffered here, since Write sends straight to the socket, so Flush has
			/// nothing to do.
			/// </summary>
			public override void Flush() { }
			/// <summary>
			/// Returns whatever one Receive delivers, which may be fewer bytes than requested;
			/// callers that need an exact count must loop.
			/// </summary>
			public override int Read (byte[] buffer, int offset, int count) { return this.socket.Receive(buffer, offset, count, SocketFlags.None); }
			public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException("seeking the stream is not supported"); }
			public override void SetLength(long value) { throw new NotSupportedException("setup the stream length is not supported"); }
			public override void Write (byte[] buffer, int offset, int count) { this.socket.Send(buffer, offset, count, SocketFlags.None); }
		}

		public virtual bool Open {
			// Open means only that a data socket exists; a prepared listener alone does not count.
			get { lock(this) { return !(this.socket == null); } }
		}
		public virtual Stream InputStream { get { return this.Stream; } }
		public virtual Stream OutputStream { get { return this.Stream; } }
		/// <summary>
		/// The one stream instance is shared as both input and output and is created only after the
		/// socket is open.
		/// </summary>
		private SocketStream Stream {
			get {
				lock(this) {
					ensureOpen();
					if (this.stream == null) {
						this.stream = new SocketStream(this.socket);
						// secure a new connection on its first use: a data connection only once its command is sent (RFC 4217)
						try { if (Protect) ensureProtected(); }
						catch (System.Exception ex) { throw new FtpException (ex.Message, ex); }
					}
					return this.stream;
				}
			}
		}
		/// <summary>
		/// Reports the local address of the socket, or an empty string when it cannot be read,
		/// including when no socket is open.
		/// </summary>
		public virtual string Host { 
			get { 
                try {
                    return ((IPEndPoint)this.socket.LocalEndPoint).Address.ToString();
                } catch (Exception) {
                    return String.Empty;
                }
			}
		}
		/// <summary>
		/// Needs PrepareIncoming first, otherwise it throws SystemException; it reports the port
		/// the listener is actually bound to.
		/// </summary>
		public virtual int ServerPort { 
			get {
                ensurePrepared();
                return ((IPEndPoint)listener.LocalEndPoint).Port; }
			}
		/// <summary>
		/// Same as Host but as an IPAddress, with null instead of an empty string when it cannot be
		/// read.
		/// </summary>
		public IPAddress Address {
			get {
                try
                {
                    return ((IPEndPoint)this.socket.LocalEndPoint).Address;
                }
                catch (Exception)
                {
                    return null;
                }
			}
		}

		/// <summary>
		/// Turning protection on while the socket is open upgrades it at once; otherwise the
		/// upgrade happens when the stream is first created.
		/// </summary>
		public bool Protect {
			get {
				lock(this) {
					return this.protect;
				}
			}
			set {
				lock(this) {
					this.protect = value;
					if (Protect) ensureProtected();
				}
			}
		}
		public bool IsProtectionSupported { get { return true; } }
		/// <summary>
		/// Must be set before PrivateKeyFile, which adds the key to the certificate loaded here; a
		/// file that yields no certificate throws FtpException.
		/// </summary>
		public string CertificateFile {
			set { 
				this.certificate = Org.Mentalis.Security.Certificates.Certificate.CreateFromCerFile(value);
				if (this.certificate == null) throw new FtpException("cannot load certificate from " + value);
			} 
		}
		/// <summary>
		/// Throws NullReferenceException if CertificateFile has not been set first.
		/// </summary>
		public string PrivateKeyFile {
			set {
				this.certificate.AssociateWithPrivateKey(value, null, true);
			} 
		}

		/// <summary>
		/// Binds a listener for a data connection that the server will open to us; the timeout
		/// argument does not reach the socket here.
		/// </summary>
		public virtual void PrepareIncoming (IPAddress host, int port, int timeout) {
			lock (this) {
				// This check sits before the try, so an already open connection raises
				// SystemException rather than FtpException.
				ensureNotOpenned();
				try {
					// The listener starts without SSL/TLS but as the server end, carrying any
					// certificate loaded so far.
					Org.Mentalis.Security.Ssl.SecureProtocol protocol = SecureProtocol.None;
					Org.Mentalis.Security.Ssl.SecurityOptions options = new Org.Mentalis.Security.Ssl.SecurityOptions(protocol, certificate, Org.Mentalis.Security.Ssl.ConnectionEnd.Server);
					this.listener = new Org.Mentalis.Security.Ssl.SecureSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, options);
					this.listener.Bind(new IPEndPoint(host, port));
					// Only one pending connection is queued, since a single data connection is
					// expected.
					int backlog = 1;
					this.listener.Listen(backlog);
				}
				catch (System.Exception ex) {
					throw new FtpException (ex.Message, ex);
				}
			}
		}

		/// <summary>
		/// Blocks in Accept until the peer connects; timeouts are applied only afterwards, so they
		/// do not limit the wait itself.
		/// </summary>
		public virtual void OpenIncoming (int timeout, int linger) {
			lock (this) {
				// Both checks run outside the try, so their SystemException reaches the caller
				// unwrapped.
				ensurePrepared();
				ensureNotOpenned();
				try {
					// accept connection
					this.socket = listener.Accept();
					// set socket parameters
					setSocketOptions(this.socket, timeout, linger);
				}
				catch (System.Exception ex) {
					throw new FtpException (ex.Message, ex);
				}
			}
		}
		/// <summary>
		/// Connects directly or through the chosen proxy, then applies the timeouts; any failure
		/// inside the try is wrapped in FtpException.
		/// </summary>
		public virtual void OpenOutgoing (string host, int port, int timeout, int linger, ProxyTypes type, string proxy, int proxyPort, string proxyUser, string proxyPassword) {
			lock (this) {
				ensureNotOpenned();
				try {
					Connector connector = Connector.GetInstance(type, proxy, proxyPort, proxyUser, proxyPassword);
					this.socket = connector.OpenConnection(host, port);
					// set connection parameters
					setSocketOptions(this.socket, timeout, linger);
				}
				catch (System.Exception ex) {
					// Clears a socket that did connect but failed during option setup, so Open
					// reads false again and a retry is not rejected.
					shutdown(ref socket);
					throw new FtpException (ex.Message, ex);
				}
			}
		}
		/// <summary>
		/// Closes both the data socket and any listener; calling it when neither exists does
		/// nothing.
		/// </summary>
		public virtual void Close () {
			if (!Open && this.listener == null) return;
			shutdown(ref this.socket); // close resource
			shutdown(ref this.listener); // close resource
			// Dropping the stream means the next connection gets a new stream and goes through the
			// protection step again.
			this.stream = null;
		}
		/// <summary>
		/// Errors from Shutdown or Close are swallowed so that closing never throws.
		/// </summary>
		private static void shutdown(ref Org.Mentalis.Security.Ssl.SecureSocket socket) {
			// shutdown and release secure socket
			if (socket == null) return;
			try {
				try {
					if (socket != null) {
						socket.Shutdown(SocketShutdown.Both);
						socket.Close();
					}
				}
				catch (System.Exception) {}
			}
			finally {
				// Runs even when closing fails, and because the socket is passed by ref it clears
				// the caller's field.
				socket = null;
			}
		}
		private void ensurePrepared () { 
            if (this.listener == null) throw new SystemException("incoming connection is not prepared"); 
        }
		private void ensureOpen() { 
            if (!Open) throw new SystemException("connection is closed"); 
        }
		private void ensureNotOpenned() { 
            if (Open) throw new SystemException("connection is open"); 
        }
		/// <summary>
		/// Switches the open socket to SSL3 or TLS1 as the client end, allowing all algorithms with
		/// CredentialVerification.AutoWithoutCName; it does nothing while no socket is open.
		/// </summary>
		private void ensureProtected() { 
            if (Open && !this.socket.ProtocolType.Equals(SecureProtocol.None)) { 
				SecurityOptions so = new Org.Mentalis.Security.Ssl.SecurityOptions(SecureProtocol.Ssl3 | SecureProtocol.Tls1);
				so.AllowedAlgorithms = Org.Mentalis.Security.Ssl.SslAlgorithms.ALL;
				so.VerificationType = Org.Mentalis.Security.Ssl.CredentialVerification.AutoWithoutCName;
				so.Entity = Org.Mentalis.Security.Ssl.ConnectionEnd.Client;
                this.socket.ChangeSecurityProtocol(so); 
            }
        }
		// establish TCP connection
		private static Org.Mentalis.Security.Ssl.SecureSocket simpleConnect(string host, int port) {
			// Opens a plain TCP connection to the first address DNS returns for the host.
			SecurityOptions so = new Org.Mentalis.Security.Ssl.SecurityOptions(SecureProtocol.None);
			Org.Mentalis.Security.Ssl.SecureSocket socket = new Org.Mentalis.Security.Ssl.SecureSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, so);
			socket.Connect(new IPEndPoint(Dns.Resolve(host).AddressList[0], port));
			return socket;
		}
		// set connected socket options
		private static void setSocketOptions(Org.Mentalis.Security.Ssl.SecureSocket socket, int timeout, int linger) {
			// The timeout is in milliseconds and applies to both receive and send.
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
			// Linger is on only for a positive value, in seconds: 5 gives LingerOption(true, 5),
			// while 0 or -1 gives LingerOption(false, 0).
			LingerOption socketLinger = new LingerOption(linger > 0, (linger > 0) ? linger : 0);
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, socketLinger);
		}

		/// <summary>
		/// Opens the TCP connection for OpenOutgoing; this base class connects straight to the
		/// target and ignores the proxy fields it stores.
		/// </summary>
		private class Connector
		{
			protected readonly string proxyHost;
			protected readonly int proxyPort;
			protected readonly string proxyUser;
			protected readonly string proxyPassword;

			/// <summary>
			/// Picks the connector for the proxy type; any other type throws
			/// NotImplementedException.
			/// </summary>
			public static Connector GetInstance(ProxyTypes type, string proxyHost, int proxyPort, string proxyUser, string proxyPassword) {
				switch (type) {
					case ProxyTypes.None: return new Connector(proxyHost, proxyPort, proxyUser, proxyPassword);
					case ProxyTypes.Socks4: return new Socks4Connector(proxyHost, proxyPort, proxyUser, proxyPassword);
					case ProxyTypes.Socks5: return new Socks5Connector(proxyHost, proxyPort, proxyUser, proxyPassword);
				}
				throw new NotImplementedException("unknown proxy type");
			}
			public Connector(string proxyHost, int proxyPort, string proxyUser, string proxyPassword) {
				this.proxyHost = proxyHost;
				this.proxyPort = proxyPort;
				this.proxyUser = proxyUser;
				this.proxyPassword = proxyPassword;
			}
			public virtual Org.Mentalis.Security.Ssl.SecureSocket OpenConnection(string host, int port) {
				Org.Mentalis.Security.Ssl.SecurityOptions so = new Org.Mentalis.Security.Ssl.SecurityOptions(SecureProtocol.None);
				Org.Mentalis.Security.Ssl.SecureSocket socket = new Org.Mentalis.Security.Ssl.SecureSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, so);
				socket.Connect(new IPEndPoint(Dns.Resolve(host).AddressList[0], port));
				return socket;
			}
			// a proxy may send its reply in several pieces: read until all of it has come
			protected static void receive(Org.Mentalis.Security.Ssl.SecureSocket socket, byte[] buffer, int size) {
				// Stream.ReadExactly loops over the partial reads of SocketStream.Read and throws
				// EndOfStreamException if the connection ends first.
				new SocketStream(socket).ReadExactly(buffer, 0, size);
			}
		}
		/// <summary>
		/// Opens a tunnel through a SOCKS4 proxy: the proxy is given the target's resolved IPv4
		/// address and port plus the user id.
		/// </summary>
		private class Socks4Connector : Connector
		{
			public Socks4Connector(string proxyHost, int proxyPort, string proxyUser, string proxyPassword) : base(proxyHost, proxyPort, proxyUser, proxyPassword) { }
			public override Org.Mentalis.Security.Ssl.SecureSocket OpenConnection(string host, int port) {
				Org.Mentalis.Security.Ssl.SecureSocket socket = base.OpenConnection(proxyHost, proxyPort);
				byte[] format;

				IPEndPoint endPoint = new IPEndPoint(Dns.Resolve(host).AddressList[0], port);
				byte[] ipBytes = endPoint.Address.GetAddressBytes();

				// Eight header bytes, the user id, and one trailing zero byte that the fresh array
				// already holds; a three-character user id gives 12 bytes, and proxyUser must not
				// be null.
				int len = 7 + 2 + proxyUser.Length;
				format = new byte[len];
				format[0] = 4;
				format[1] = 1;
				// Port in big-endian order: 2121 is 0x0849, so byte 2 is 0x08 and byte 3 is 0x49.
				format[2] = (byte)(port >> 8);
				format[3] = (byte)(port & 0xff);
				format[4] = ipBytes[0];
				format[5] = ipBytes[1];
				format[6] = ipBytes[2];
				format[7] = ipBytes[3];

				Encoding.Default.GetBytes(proxyUser, 0, proxyUser.Length, format, 8);
				socket.Send(format, 0, format.Length, SocketFlags.None);
				// The 8-byte reply overwrites the start of the request buffer, which is at least 9
				// bytes long.
				receive(socket, format, 8);

				byte code = format[1];
				// SOCKS4 reply code 90 means request granted; anything else closes the socket and
				// throws IOException.
				const byte granted = 90;
				if (code != granted) {
					socket.Close();
					throw new System.IO.IOException("Socks4 request failed.");
				}
				return socket;
			}
		}
		/// <summary>
		/// Opens a tunnel through a SOCKS5 proxy, passing the target as a host name so the proxy
		/// resolves it.
		/// </summary>
		private class Socks5Connector : Connector
		{
			private const string ErrorMessage = "Socks5 proxy error";
			public Socks5Connector(string proxyHost, int proxyPort, string proxyUser, string proxyPassword) : base(proxyHost, proxyPort, proxyUser, proxyPassword) { }
			public override Org.Mentalis.Security.Ssl.SecureSocket OpenConnection(string host, int port) {
				Org.Mentalis.Security.Ssl.SecureSocket socket = base.OpenConnection(proxyHost, proxyPort);
				sendAuthenticationMethods(socket);
				sendConnectRequest(socket, host, port);
				return socket;
			}
			private void sendAuthenticationMethods(Org.Mentalis.Security.Ssl.SecureSocket socket) {

				byte[] authentications;
				
				// Version 5 offering two methods: 0 (no authentication) and 2 (user name and
				// password).
				authentications = new byte[] { 5, 2, 0, 2 };
				socket.Send(authentications, 0, 4, SocketFlags.None);

				authentications = new byte[2];
				receive(socket, authentications, 2);
				if (authentications[0] != 5)
					throw new System.IO.IOException(ErrorMessage + ": " + authentications[0]);
				// Methods 0 and 1 return with no further exchange; 2 runs the user name and
				// password exchange; any other method, such as a refusal, throws IOException
				// carrying the code.
				switch (authentications[1]) {
					case 0:
					case 1: return;
					case 2: { // Use this authentication method
						// Layout is version, name length, name, password length, password: a
						// 4-character name and 6-character password give 13 bytes, with the
						// password length at index 6 and the password from index 7.
						authentications = new byte[3 + proxyUser.Length + proxyPassword.Length];
						System.Text.Encoding.Default.GetBytes(proxyUser, 0, proxyUser.Length, authentications, 2);
						System.Text.Encoding.Default.GetBytes(proxyPassword, 0, proxyPassword.Length, authentications, 3 + proxyUser.Length);
						authentications[0] = 1; // sub negotiation version 1 (RFC 1929)
						authentications[1] = (byte)proxyUser.Length;
						authentications[2 + proxyUser.Length] = (byte)proxyPassword.Length;
						socket.Send(authentications, 0, authentications.Length, SocketFlags.None);
						authentications = new byte[2];
						receive(socket, authentications, 2);
						// The reply must be version 1 with status 0; any other pair is reported in
						// the IOException.
						if ((authentications[0] != 1) || (authentications[1] != 0))
							throw new System.IO.IOException(ErrorMessage + ": " + authentications[0] + ", " + authentications[1]);
						return;
					}
					default: throw new System.IO.IOException(ErrorMessage + ": " + authentications[1]);
				}
			}
			private void sendConnectRequest(Org.Mentalis.Security.Ssl.SecureSocket socket, string host, int port) {
				// Seven fixed bytes plus the host name: an 11-character host gives 18 bytes, with
				// the port in the last two.
				int length = 7 + host.Length;
				byte[] connect = new byte[length];
				connect[0] = 5;
				connect[1] = 1;
				connect[2] = 0;
				// Address type 3 marks a domain name prefixed by its length in byte 4.
				connect[3] = 3;
				connect[4] = (byte)host.Length;
				System.Text.Encoding.Default.GetBytes(host, 0, host.Length, connect, 5);
				connect[connect.Length - 2] = (byte)(port >> 8);
				connect[connect.Length - 1] = (byte)(port & 0xff);
				socket.Send(connect, 0, connect.Length, SocketFlags.None);
				connect = new byte[4];
				receive(socket, connect, connect.Length);

				// Only version 5 with reply code 0 is accepted; the rest of the reply is read
				// after this check.
				if ((connect[0] != 5) || (connect[1] != 0))
					throw new System.IO.IOException(ErrorMessage + ": " + connect[0] + ", " + connect[1]);

				// Reads and discards six more bytes, the size of an IPv4 bound address and port,
				// so the target's data starts on the socket right after it.
				connect = new byte[6];
				receive(socket, connect, connect.Length);
			}
		}
	}
}
