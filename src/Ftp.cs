namespace Veltario.Ftp
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Net.Sockets;
    using Infralution.Licensing;
    using System.Text;

    /// <summary>Standard FTP implementation, licensed via <see cref="System.ComponentModel.LicenseProvider"/>.</summary>
    [LicenseProvider(typeof(EncryptedLicenseProvider))]
    public partial class Ftp : Component
    {
        #region reserved
        private System.ComponentModel.Container components = null;
        private string url = "http://www.vendor.example/sftpdotnet/purchase.html";
        private string productName = "Secure FTP Factory for .NET";
        #endregion
        /// <summary>Default Timeout</summary>
        private const int DEFAULT_TIMEOUT = 30000;
        /// <summary>Default Blocksize</summary>
        private const int BLOCK_SIZE = 8192;
        /// <summary>Default FTP port</summary>
        private const int DEFAULT_FTP_PORT = 21;
        /// <summary>Connection Service Port</summary>
        private const int CONNECTION_SERVICE_PORT = 22;
        /// <summary>Preliminary reply code</summary>
        private const string PRELIMINARY_REPLY = "1";
        /// <summary>Image Transfer Mode</summary>
        private const string IMAGE = "2";
        /// <summary>Text Transfer Mode</summary>
        private const string TEXT = "3";
        /// <summary>Binary Transfer Mode</summary>
        private const string BINARY = "4";
        /// <summary>Data Size Request</summary>
        private const string SIZE = "5";
        /// <summary>End of Response Line</summary>
        private const string CRLF = "\r\n";
        /// <summary>Default Data Port</summary>
        private const int NO_VALUE = 0;
        /// <summary>Default proxy port</summary>
        private const int DEFAULT_PSERVER_PORT = 1080;
        /// <summary>Current Directory Indicator</summary>
        private const string CURDIR = ".";
        /// <summary>Parent Directory Indicator</summary>
        private const string PARENTDIR = "..";
        /// <summary>license string</summary>
        private const string ENCRYPTED_LICENSE = "<LicenseParameters>\r\n\t\t\t<RSAKeyValue>\r\n\t\t\t\t<Modulus>\r\n\t\t\t\t\ttyIeB1VbQrnkTtJ6L0ooXgkARliXEwIhObURUY6lYjqUdMp1BlHQQcoOMm9LkRDLa/cezntFlUkGLzW4UMZufxqwS/jC5Uii8SAl1Qp2ixrThCJ+3elrSQX6rrV2QK6YyMTYrOZXTLVh6bnSAgWpKsjXJYkETj/VUj5SCAMacHU=\r\n\t\t\t\t</Modulus>\r\n\t\t\t\t<Exponent>\r\n\t\t\t\t\tAQAB\r\n\t\t\t\t</Exponent>\r\n\t\t\t</RSAKeyValue>\r\n\t\t\t<DesignSignature>\r\n\t\t\t\tZ0FNzu7Efz11jaHBKd+rJBIzC5fvUZ5PvjswjrxrYsgkA07Ggf5gn2DXGQDf9rFuTvzVUR+y48Y2sZjJOIGELJPLr3elw8QYVy5ZVPXJcUd6ROlJd0wIMgbDlEFIj1wn4Hg4G/G+7jWAxF5a6yhXkiB3oWeNbydtk78k0CYzqgk=\r\n\t\t\t</DesignSignature>\r\n\t\t\t<RuntimeSignature>\r\n\t\t\t\tUX85rWnM1EZBTDznf5UT3V7sZ2ZZxNF/rchEdkYOTv7SoM0zDzkw//XaN1sXRPgw1uh9njmroZvOMOdw9pnoCYajbtfbbR9/IcAq5x6YAcPF6V7xnxueK5BbNiusTP3YPt4maRGlo7PS/voI4gzabuY3Q+SGhw+lyo2KXKQn8k4=\r\n\t\t\t</RuntimeSignature>\r\n\t\t</LicenseParameters>";

        /// <summary>Stream for debugging</summary>
        private StreamWriter debugOut;
        /// <summary>Command connection</summary>
        private IFtpConnection command;
        /// <summary>Data Connection</summary>
        private IFtpConnection data;
        /// <summary>Command connection reader</summary>
        private StreamReader controlIn;
        /// <summary>Command connection writer</summary>
        private StreamWriter controlOut;
        /// <summary>Remote Directory</summary>
        private String remoteDir;
        /// <summary>Proxy Type</summary>
        private ProxyTypes proxyType;
        /// <summary>Command Event</summary>
        private FtpCommandEventHandler onFtpCommandEvent;
        /// <summary>Response Event</summary>
        private FtpCommandEventHandler onFtpResponseEvent;
        /// <summary>Connect Event</summary>
        private FtpConnectEventHandler onFtpConnection;
        /// <summary>Conection lost event</summary>
        private FtpConnectEventHandler onFtpConnectionLostEvent;
        /// <summary>Disconnect Event</summary>
        private FtpConnectEventHandler onFtpConnectionReleaseEvent;
        /// <summary>Download event</summary>
        private FtpDownloadEventHandler onFtpDownloadEvent;
        /// <summary>Upload event</summary>
        private FtpDownloadEventHandler onFtpUploadEvent;
        /// <summary>Listing event</summary>
        private FtpListingEventHandler onFtpListingEvent;
        /// <summary>Progress Event</summary>
        private FtpProgressEventHandler onFtpProgressEvent;

        /// <summary>Connection timeout</summary>
        private int timeout = DEFAULT_TIMEOUT;
        /// <summary>Connection linger</summary>
        private int linger = 0;
        /// <summary>Transfer block size</summary>
        private int blockTransferSize = BLOCK_SIZE;
        /// <summary>Host name</summary>
        private string hostname = string.Empty;
        /// <summary>Connection port</summary>
        private int port = DEFAULT_FTP_PORT;
        /// <summary>Username</summary>
        private string username = string.Empty;
        /// <summary>Password</summary>
        private string password = string.Empty;
        /// <summary>Encoding name used for the command connection writer</summary>
        private string encodingName = null;
        /// <summary>Interrupt flag</summary>
        private volatile bool interrupted = false;
        /// <summary>Target file name</summary>
        private string targetFile = null;
        /// <summary>Target path</summary>
        private string targetPath = null;
        /// <summary>Debug flag</summary>
        private bool debug = false;
        /// <summary>Server encoding</summary>
        private Encoding serverEnc = null;
        /// <summary>Local encoding</summary>
        private Encoding localEnc = null;
        /// <summary>Passive mode</summary>
        private bool passive = true;
        /// <summary>Last server response</summary>
        private string response = "";
        /// <summary>Transfer mode</summary>
        private TransferModes transferMode = TransferModes.Binary;
        /// <summary>Incoming data port</summary>
        private int dataPort = NO_VALUE;
        /// <summary>Local directory</summary>
        private FileInfo localDir = null;
        /// <summary>Listing parser</summary>
        private IFtpFileParser parser = null;
        /// <summary>Proxy host name</summary>
        private string pHostname = string.Empty;
        /// <summary>Proxy port</summary>
        private int pPort = DEFAULT_PSERVER_PORT;
        /// <summary>Proxy username</summary>
        private string pUsername = string.Empty;
        /// <summary>Proxy password</summary>
        private string pPassword = string.Empty;
        /// <summary>Connection strategy</summary>
        private Ftp.ConnectionStrategy connectionType = DEFAULT;

        /// <summary>
        /// Default constructor
        /// </summary>
        public Ftp() : this(null,null,null)
        {
        }

        /// <summary>
        /// Constructs a new FTP object
        /// </summary>
        /// <param name="host">hostname</param>
        /// <param name="user">username</param>
        /// <param name="pwd">password</param>
        public Ftp(string host, string user, string pwd) : this (host, user, pwd, DEFAULT_FTP_PORT)
        {
        }
        /// <summary>
        /// Constructs a new FTP object
        /// </summary>
        /// <param name="host">hostname</param>
        /// <param name="user">username</param>
        /// <param name="pwd">password</param>
        /// <param name="port">port</param>
        public Ftp(string host, string user, string pwd, int port)
            : this(host, user, pwd, CURDIR)
        {
            // The chained constructor has already set Port from the field's default of 21, so the
            // requested port is stored afterwards.
            this.port = port;
        }

        /// <summary>
        /// Constructs a new FTP object
        /// </summary>
        /// <param name="host">hostname</param>
        /// <param name="user">username</param>
        /// <param name="pwd">password</param>
        /// <param name="localDirectory">local directory</param>
        public Ftp(string host, string user, string pwd, string localDirectory)
        {
            // The property setters are used, so the same locking applies as for later changes.
            this.HostName = host;
            this.Port = this.port;
            this.User = user;
            this.Password = pwd;
            // The directory must exist. The default of "." resolves against the process's current
            // directory, and a missing directory throws from the constructor.
            this.LocalDir = localDirectory;
            // Both connections start as SecureConnection. Whether they encrypt is decided by the
            // connection strategy at Connect.
            this.command = new SecureConnection();
            this.data = new SecureConnection();
            InitializeComponent();           
		    EncryptedLicenseProvider.SetParameters(ENCRYPTED_LICENSE);
            License license = null;
            // Without a valid license the evaluation path runs. It uses a dialog in interactive
            // sessions and throws LicenseException after the evaluation period or when the monitor
            // reports it invalid.
            if (!LicenseManager.IsValid(typeof(Ftp), this, out license))
            {
                // initialise the evaluation monitor
                EvaluationMonitor evalMonitor = new EvaluationMonitor("361CF79B-B5FF-4DF2-9194-8FDE5345B273");
                Console.WriteLine("You are on day {0} of your {1} evaluation.", evalMonitor.DaysInUse, productName);
                    
                // Display the Evaluation License Installer Form
                if (Environment.UserInteractive)
                {
                    // display dialog to collect license key
                    EvaluationLicenseInstallForm dialog = new EvaluationLicenseInstallForm();
                    license = dialog.ShowDialog(evalMonitor, productName, url, typeof(Ftp));
                }
                // no valid license key was entered - check whether the evaluation has expired
                if (license == null)
                {
                    if (evalMonitor.DaysInUse > 30 || evalMonitor.Invalid)
                    {
                        // Evaluation Expired - this exception can be handled by your application
                        throw new LicenseException(typeof(Ftp), this, string.Format("Your 30 day {0} evaluation license has expired.", productName));
                    }
                }
            }

        }
        
        /// <summary>Clean up any resources being used.</summary>

        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                // Disconnect sends QUIT when the control connection is still open.
                Disconnect();
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
        #region for the designer

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

        //***************************************************************************
        //
        // Events
        //
        //***************************************************************************
        #region Events
        /// <summary>Raised for an FTP command</summary>
        [ Description("Occurs when a command is sent to the FTP server.")]
        public event FtpCommandEventHandler FtpCommandEvent
        {
            // Synchronized accessors lock this instance, the same monitor as the lock(this)
            // blocks, so adding a handler waits while a transfer holds the lock.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add 
            {
                this.onFtpCommandEvent += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove 
            {
                this.onFtpCommandEvent -= value;
            }
        } // End of FtpCommandEvent
        /// <summary>Raises a command event</summary>
        /// <param name="source">the source of the event</param>
        /// <param name="e">command event arguments</param>
        private void OnFtpCommandEvent(System.Object source, FtpCommandEventArgs e)
        {
            if (onFtpCommandEvent != null)
            {
                onFtpCommandEvent(source, e);
            }
        } // End of OnFtpCommandEvent

        /// <summary>Raised for an FTP response</summary>
        [Description("Occurs when a response is received from the FTP server.")]
        public event FtpCommandEventHandler FtpResponseEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add 
            {
                this.onFtpResponseEvent += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove 
            {
                this.onFtpResponseEvent -= value;
            }
        } // End of FtpResponseEvent
        /// <summary>Raises a response event</summary>
        /// <param name="source">the source of the event</param>
        /// <param name="e">command event arguments</param>
        private void OnFtpResponseEvent(System.Object source, FtpCommandEventArgs e)
        {
            if (onFtpResponseEvent != null)
            {
                onFtpResponseEvent(source, e);
            }
        } // End of OnFtpResponseEvent

        /// <summary>Raised for an FTP connection</summary>
        [Description("Occurs when a connection to the FTP server is established.")]
        public event FtpConnectEventHandler FtpConnectedEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add 
            {
                this.onFtpConnection += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove 
            {
                this.onFtpConnection -= value;
            }
        } // End of FtpConnectedEvent
        /// <summary>Raises an FTP connection event</summary>
        /// <param name="source">the source of the event</param>
        /// <param name="e">connect event arguments</param>
        private void OnFtpConnection(System.Object source, FtpConnectEventArgs e)
        {
            if (onFtpConnection != null)
            {
                onFtpConnection(source, e);
            }
        } // End of OnConnection

        /// <summary>Raised for an FTP connection</summary>
        [Description("Occurs when a connection to the FTP server is unexpectedly closed.")]
        public event FtpConnectEventHandler FtpConnectionLostEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add 
            {
                this.onFtpConnectionLostEvent += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove 
            {
                this.onFtpConnectionLostEvent -= value;
            }
        } // End of FtpConnectionLostEvent
        /// <summary>Raises an FTP connection lost event</summary>
        /// <param name="source">the source of the event</param>
        /// <param name="e">connect event arguments</param>
        private void OnFtpConnectionLostEvent(System.Object source, FtpConnectEventArgs e)
        {
            if (onFtpConnectionLostEvent != null)
            {
                onFtpConnectionLostEvent(source, e);
            }
        } // End of OnConnection

        /// <summary>Raised for an FTP connection release</summary>
        [Description("Occurs when a connection to the FTP server is released.")]
        public event FtpConnectEventHandler FtpDisconnectedEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add 
            {
                this.onFtpConnectionReleaseEvent += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove 
            {
                this.onFtpConnectionReleaseEvent -= value;
            }
        } // End of FtpDisconnectedEvent
        /// <summary>Raises an FTP connection release event</summary>
        /// <param name="source">the source of the event</param>
        /// <param name="e">connect event arguments</param>
        private void OnFtpConnectionReleaseEvent(System.Object source, FtpConnectEventArgs e)
        {
            if (onFtpConnectionReleaseEvent != null)
            {
                onFtpConnectionReleaseEvent(source, e);
            }
        } // End of OnConnection


        /// <summary>Raised for an FTP download</summary>
        [Description("Occurs when a file is downloaded from the FTP server.")]
        public event FtpDownloadEventHandler FtpDownloadEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add 
            {
                this.onFtpDownloadEvent += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove 
            {
                this.onFtpDownloadEvent -= value;
            }
        } // End of FtpDownloadEvent
        /// <summary>Raises FTP download event</summary>
        /// <param name="source">the source of the event</param>
        /// <param name="e">download event arguments</param>
        private void OnFtpDownload(System.Object source, FtpDownloadEventArgs e)
        {
            if (onFtpDownloadEvent != null)
            {
                onFtpDownloadEvent(source, e);
            }
        } // End of OnFtpDownload

        /// <summary>Raised for an FTP upload</summary>
        [Description("Occurs when a file is uploaded to the FTP server.")]
        public event FtpDownloadEventHandler FtpUploadEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add 
            {
                this.onFtpUploadEvent += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove 
            {
                this.onFtpUploadEvent -= value;
            }
        } // End of FtpUploadEvent
        /// <summary>Raises FTP upload event</summary>
        /// <param name="source">the source of the event</param>
        /// <param name="e">upload event arguments</param>
        private void OnFtpUpload(System.Object source, FtpDownloadEventArgs e)
        {
            if (onFtpUploadEvent != null)
            {
                onFtpUploadEvent(source, e);
            }
        } // End of OnFtpUpload
        /// <summary>Raised for an FTP listing</summary>
        [Description("Occurs when a file is uploaded to the FTP server.")]
        public event FtpListingEventHandler FtpListingEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add 
            {
                this.onFtpListingEvent += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove 
            {
                this.onFtpListingEvent -= value;
            }
        } // End of FtpListingEvent
        /// <summary>Raises an FTP listing event</summary>
        /// <param name="source">the source of the event</param>
        /// <param name="e">listing event arguments</param>
        private void OnFtpListing(System.Object source, FtpListingEventArgs e)
        {
            if (onFtpListingEvent != null)
            {
                onFtpListingEvent(source, e);
            }
        } // End of OnFtpListing

        /// <summary>Indicates progress</summary>
        [Description("Indicates the transmit process.")]
        public event FtpProgressEventHandler FtpProgressEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add 
            {
                this.onFtpProgressEvent += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove 
            {
                this.onFtpProgressEvent -= value;
            }
        } // End of FtpProgressEvent
        /// <summary>Raises an FTP progress event</summary>
        /// <param name="source">the source of the event</param>
        /// <param name="e">progress event arguments</param>
        private void OnFtpProgress(System.Object source, FtpProgressEventArgs e)
        {
            if (onFtpProgressEvent != null)
            {
                onFtpProgressEvent(source, e);
            }
        } // End of OnFtpProgress
        #endregion
        //***************************************************************************
        //
        // Public Properties
        //
        //***************************************************************************
        #region Public Properties
        /// <summary>Proxy server Username</summary>
        [Description("Gets/Sets the username used to log in to the Proxy server.")]
        [Category("Proxy")]
        public string ProxyUsername
        {
            get { lock(this){ return pUsername; } }
            set {lock(this){pUsername = value;}}
        }
        /// <summary>Proxy server password</summary>
        [Description("Gets/Sets the password used to log in to the Proxy server.")]
        [Category("Proxy")]
        public string ProxyPassword
        {
            get { lock(this){ return pPassword; } }
            set { lock(this){pPassword = value;}}
        }
        /// <summary>Proxy server Port</summary>
        [Description("Gets/Sets the port of the Proxy server.")]
        [Category("Proxy")]
        public int ProxyPort
        {
            get { lock(this){ return pPort; } }
            set { lock(this){pPort = value;}}
        }
        /// <summary>Proxy server hostname</summary>
        [Description("Gets/Sets the hostname or IP address of the Proxy server.")]
        [Category("Proxy")]
        public string ProxyHostname
        {
            get { lock(this){ return pHostname; } }
            set { lock(this){pHostname = value;}}
        }
        /// <summary>Proxy server type</summary>
        [Description("Gets/Sets the type of Proxy server.")]
        [Category("Proxy")]
        public ProxyTypes ProxyType
        {
            get { lock(this){ return proxyType; } }
            set { lock(this){proxyType = value;}}
        }
        /// <summary>
        /// current hostname
        /// </summary>
        [Description("Gets/Sets the hostname or IP address of the FTP server.")]
        [Category("Remote")]
        public string HostName
        {
            get { lock(this){ return hostname; } }
            set {lock(this){hostname = value;} }
        }
        /// <summary>
        /// current port
        /// </summary>
        [Category("Remote"),Description("Gets/Sets the port of the FTP server.")]
        public int Port
        {
            get { lock(this){ return port; } }
            set {lock(this){port = value;} }
        }
        /// <summary>
        /// connected system type
        /// </summary>
        [Browsable(false)]
        public string SystemType
        {
            get 
            {
                lock(this)
                {
                    IssueCommand("SYST", false, false);
                    // The text after the first space, e.g. "215 UNIX Type: L8" gives "UNIX Type:
                    // L8". A reply without a space makes Substring throw.
                    return response.Substring(response.IndexOf(" ")).Trim();
                }
            }
        }
        /// <summary>
        /// FTP file parser
        /// </summary>
        [Browsable(false)]
        public IFtpFileParser FtpFileParser
        {
            get{ return parser; }
            set {lock(this){parser = value;} }
        }

        /// <summary>
        /// transfer mode
        /// </summary>
        [Category("Transfer"),Description("Transfer mode.")]
        public TransferModes TransferMode
        {
            get { lock(this){ return transferMode; } }
            set  
            {
                lock(this)
                {
                    // TYPE is sent only while connected. When offline the mode is just stored and
                    // applied by Connect. Auto sends nothing, since the type is then chosen per
                    // file.
                    if (Connected) 
                    {
                        switch (value) 
                        {
                            case TransferModes.Auto: 
                                // nothing to do
                                break;
                            case TransferModes.Ascii: 
                                // No TYPE is sent when the mode is unchanged.
                                if (transferMode != TransferModes.Ascii) 
                                {
                                    IssueCommand("TYPE A", false, false);
                                }
                                break;
                            case TransferModes.Binary: 
                                if (transferMode != TransferModes.Binary) 
                                {
                                    IssueCommand("TYPE I", false, false);
                                }
                                break;
                            default: 
                                throw new FtpException("Wrong mode passed: "+transferMode);
                        } // End switch
                    } // End if
                    // The field is stored only after a TYPE command succeeded. An error reply
                    // throws and leaves it as it was.
                    transferMode = value;
                }
            }
        }
        /// <summary>
        /// Block transfer size
        /// </summary>
        [Category("Transfer"),Description("Blocksize in bytes for use in transferring files.")]
        public int BlockTransferSize
        {
            get { lock(this){ return blockTransferSize; } }
            set 
            {
                lock(this) 
                {
                    // Must be at least 1. The value sizes the buffers in Image and Ascii for the
                    // next transfer.
                    if (value <= 0) 
                        throw new ArgumentException("Wrong block size passed: " + value);
                    else
                        blockTransferSize = value;
                }
            }
        }
        /// <summary>
        /// debug mode
        /// </summary>
        [Browsable(false)]
        public bool Debug
        {
            get { lock(this){ return debug; } }
            set {lock(this){debug = value;} }
        }
        /// <summary>
        /// debug output stream
        /// </summary>
        [Browsable(false)]
        public StreamWriter DebugStream
        {
            get { lock(this){ return debugOut; } }
            set {lock(this){debugOut = value;}}
        }

        /// <summary>
        /// target local or remote file name
        /// </summary>
        private string TargetFile
        {
            set { lock(this){ targetFile = value; } }
        }
        /// <summary>
        /// target local or remote path
        /// </summary>
        private string TargetPath
        {
            set {lock(this){ targetPath = value; } }
        }
        /// <summary>
        /// local file encoding
        /// </summary>
        [Category("Local"),Browsable(false)]
        public Encoding DiskEncoding
        {
            get { return localEnc; }
            set { localEnc = value;}
        }

        /// <summary>
        /// server file encoding
        /// </summary>
        [Category("Remote"),Browsable(false)]
        public Encoding WireEncoding
        {
            get { return serverEnc; }
            set { serverEnc = value;}
        }
        /// <summary>
        /// username
        /// </summary>
        [Description("Gets/Sets the username used to log in to the FTP server.")]
        [Category("Remote")]
        public string User
        {
            get { lock(this){ return username; } }
            set {lock(this){username = value;} }
        }
        /// <summary>
        /// password
        /// </summary>
        [Category("Remote"),Description("Gets/Sets the password used to log in to the FTP server.")]
        public string Password
        {
            get { lock(this){ return password; } }
            set {lock(this){password = value;} }
        }
        /// <summary>
        /// timeout interval (in miliseconds)
        /// </summary>
        [Description("Gets/Sets the timeout (in milliseconds) for opening a connection to the FTP server.")]
        [Category("Transfer")]
        public int Timeout
        {
            get { lock(this){ return timeout; } }
            // Negative values are stored as 0.
            set {lock(this){ timeout = (value > 0 ? value : 0);} }
        }
        /// <summary>
        /// returns true if connected to the server
        /// </summary>
        [Browsable(false)]
        public virtual bool Connected
        {
	        get	
	        {
		        lock(this)
		        {
			        return IsConnected();
		        }
	        }
        }
        /// <summary>
        /// set the Remote directory
        /// </summary>
        [Category("Remote"),Description("Gets/Sets the remote directory on the FTP server.")]
        public virtual string RemoteDir
        {
            get 
            {
                lock(this)
                {
                    // While connected the server's PWD wins over the cached value. The cache is
                    // used only when offline.
                    if(Connected) remoteDir = PWD();
                    return remoteDir;
                }
            }
            set 
            {
                lock(this)
                {
                    // A 4xx or 5xx reply to CWD throws before the cache is updated. Offline the
                    // value is only stored, and Connect sends it as CWD.
                    if(Connected) CWD(value);
                    remoteDir = value;
                }
            }
        }
        /// <summary>
        /// local directory listing
        /// </summary>
        private FileInfo LocalDirInfo
        {
            get 
            {
                lock(this)
                {
                    // Defaults lazily to the process's current directory.
                    if(localDir == null) CheckLocalDir();
                    return localDir;
                }
            } 
            set
            {
                lock(this)
                {
                    // Only an existing directory is accepted. A plain file or a missing path
                    // throws ArgumentException.
                    if( (File.Exists(value.FullName)  || Directory.Exists(value.FullName)) &&
                        Directory.Exists(value.FullName)) localDir=value;
                    else
                        throw new ArgumentException("local directory does not exist: "+value.ToString());
                }
            }
        }
        /// <summary>
        /// set the LOCAL directory
        /// </summary>
        [Category("Local"),Description("Gets/Sets the local directory used in an FTP session.")]
        public string LocalDir
        {
            get { return LocalDirInfo.FullName;}
            set { LocalDirInfo = new FileInfo(value); }
        }

        /// <summary>
        /// passive mode
        /// </summary>
        [Category("Transfer"),Description("Gets/Sets Passive mode for data connections.")]
        public virtual bool Passive
        {
            get { lock(this){ return passive; } }
            set {lock(this){ passive = value;} }
        }
        /// <summary>
        /// linger value
        /// </summary>
        [Description("Gets/Sets the length of time that the TCP connection remains open after a call to Close when data remains to be sent."),Category("Transfer")]
        public int Linger
        {
            get { lock(this){ return linger; } }
            set {lock(this){ linger = value;} }
        }
        /// <summary>
        /// data service port
        /// </summary>
        [Description("Gets/Sets the port used for incoming data connections.")]
        [Category("Local")]
        public int DataPort 
        {
            get { lock(this){ return dataPort; } }
            set {lock(this){ dataPort = value;} }
        }

        private string HostData
        {
            get
            {
                byte [] d = null;
                int dataPort;
                string p;

                try 
                {
                    p = command.Host;
                    dataPort = data.ServerPort;
                    // Every dot-separated part must parse as a byte. Any other host form throws
                    // here and is rethrown as FtpException.
                    d = new byte[p.Split('.').Length];
                    for (int i = 0; i < d.Length; i ++)
                        d[i] = byte.Parse(p.Split('.')[i]);
                    p = "";
                    for (int i = 0; i < d.Length; p += Convert.ToString(d[i++] & 0xff) + ",")   {}
                    // The high byte of the port comes first, then the low byte.
                    return p+Convert.ToString((dataPort >> 8) & 0xff)+ "," +Convert.ToString(dataPort & 0xff);
                }
                catch (Exception e) 
                {
                    throw new FtpException(e.Message,e);
                }
            }
        }

        /// <summary>
        /// connection strategy used when connecting
        /// </summary>
        public Ftp.ConnectionStrategy ConnectionType
        {
            get { lock(this){ return connectionType; } }
            set {lock(this){ connectionType = value;} }
        }

        /// <summary>
        /// command connection
        /// </summary>
        public IFtpConnection CommandConnection
        {
            get { return command; }
            set { command = value; }
        }

        /// <summary>
        /// data connection
        /// </summary>
        public IFtpConnection DataConnection
        {
            get { return data; }
            set { data = value; }
        }

        /// <summary>
        /// certificate file of a secure data connection
        /// </summary>
        public string CertificateFile
        {
            set
            {
                // Applies only when the data connection is a SecureConnection. For any other
                // connection the value is dropped silently.
                if (data is SecureConnection) (data as SecureConnection).CertificateFile = value;
            }
        }

        /// <summary>
        /// private key file of a secure data connection
        /// </summary>
        public string PrivateKeyFile
        {
            set
            {
                // Like CertificateFile, ignored unless the data connection is a SecureConnection.
                if (data is SecureConnection) (data as SecureConnection).PrivateKeyFile = value;
            }
        }
        #endregion
        //***************************************************************************
        //
        // Connection strategies
        //
        //***************************************************************************
        #region Connection strategies
        /// <summary>
        /// Default Connection Strategy
        /// </summary>
        public static readonly ConnectionStrategy DEFAULT = new DefaultStrategy();

        /// <summary>
        /// TLS Connection Strategy
        /// </summary>
        public static readonly ConnectionStrategy AUTH_TLS = new TlsStrategy();

        /// <summary>
        /// Implicit SSL Connection Strategy
        /// </summary>
        public static readonly ConnectionStrategy IMPLICIT_SSL = new ImplicitSSLStrategy();

        /// <summary>Ftp Connection Strategy</summary>
        public abstract class ConnectionStrategy
        {
            /// <summary> Prepare the independent command and data connections prior to connecting </summary>
            /// <param name="cmdConnection">command connection</param>
            /// <param name="dataConnection">data connection</param>
            public abstract void PrepareConnection(IFtpConnection cmdConnection, IFtpConnection dataConnection);

            /// <summary>Performs any authentication commands.</summary>
            /// <param name="ftp">FTP appliance</param>
            /// <param name="cmdConnection">command connection</param>
            /// <param name="dataConnection">data connection</param>
            public abstract void Authenticate(Ftp ftp, IFtpConnection cmdConnection, IFtpConnection dataConnection);
        }


        /// <summary>Default Connection Strategy</summary>
        private class DefaultStrategy: ConnectionStrategy
        {
            /// <summary>Initialise command and data connection's encryption </summary>
            /// <param name="cmdConnection">command connection</param>
            /// <param name="dataConnection">data connection</param>
            public override void PrepareConnection(IFtpConnection cmdConnection, IFtpConnection dataConnection)
            {
                // Both connections stay clear text. The TLS strategy inherits this and secures
                // them later, in Authenticate.
                cmdConnection.Protect = false;
                dataConnection.Protect = false;                
            }

            /// <summary>Performs user authentication with clear text</summary>
            /// <param name="ftp">FTP appliance</param>
            /// <param name="cmdConnection">command connection</param>
            /// <param name="dataConnection">data connection</param>
            public override void Authenticate(Ftp ftp, IFtpConnection cmdConnection, IFtpConnection dataConnection)
            {
                // A 230 reply to USER means logged in without a password, so PASS is sent only
                // otherwise. A 331 reply passes the check. A 4xx or 5xx reply throws.
                ftp.IssueCommandCheck("USER "+ftp.User);
                if (ftp.GetResponseCode() != 230)
                {
                    if (ftp.Password != null) 
                        ftp.IssueCommandCheck("PASS "+ftp.Password);
                }
            }
        }
        /// <summary>TLS connection strategy</summary>
        private class TlsStrategy: DefaultStrategy
        {
            /// <summary>Performs TLS authentication included the securing the control connection</summary>
            /// <param name="ftp">FTP appliance</param>
            /// <param name="cmdConnection">command connection</param>
            /// <param name="dataConnection">data connection</param>
            public override void Authenticate(Ftp ftp, IFtpConnection cmdConnection, IFtpConnection dataConnection)
            {
                // tell the server that we are about to use an encrypted connection: RFC 2228
                ftp.IssueCommandCheck("AUTH TLS");

                // secure the control connection since the server will now also protect it
                cmdConnection.Protect = true;

                // now perform the login exchange applying encryption
                base.Authenticate(ftp, cmdConnection, dataConnection);

                // set protection buffer test: RFC 2228
                ftp.IssueCommandCheck("PBSZ 0");

                // set the protection level to private
                ftp.IssueCommandCheck("PROT P");

                // ensure that future connections will be secured using TLS
                dataConnection.Protect = true;
            }
        }

        /// <summary>SSL connection strategy</summary>
        private class ImplicitSSLStrategy: DefaultStrategy
        {
            /// <summary>Secures the command and data connections.</summary>
            /// <param name="cmdConnection">command connection</param>
            /// <param name="dataConnection">data connection</param>
            public override void PrepareConnection(IFtpConnection cmdConnection, IFtpConnection dataConnection)
            {
                // Set before the socket opens, so both connections negotiate SSL immediately on
                // connect.
                cmdConnection.Protect = true;
                dataConnection.Protect = true;
            }

            /// <summary>Performs SSL authentication included the securing the control connection</summary>
            /// <param name="ftp">FTP appliance</param>
            /// <param name="cmdConnection">command connection</param>
            /// <param name="dataConnection">data connection</param>
            public override void Authenticate(Ftp ftp, IFtpConnection cmdConnection, IFtpConnection dataConnection)
            {
                // nothing to do since the underlying command was negotiated at the start of the connection
                base.Authenticate(ftp, cmdConnection, dataConnection);
                // Servers that refuse PBSZ or PROT are tolerated. The data connection stays
                // protected anyway, since PrepareConnection set it.
                try 
                {
                    // set protection buffer test: RFC 2228
                    ftp.IssueCommandCheck("PBSZ 0");

                    // set the protection level to private
                    ftp.IssueCommandCheck("PROT P");
                }
                catch (Exception) 
                {
                    // not a problem
                }
            }
        }
        #endregion
        /// <summary>Dowloads a remote file</summary>
        /// <param name="streamOut">output stream</param>
        /// <param name="remoteFile">remote filename</param>
        public virtual void Download(Stream streamOut,string remoteFile)
        {
            // Monitors are re-entrant, so the nested public calls below, each taking lock(this),
            // do not block one another on the same thread.
            lock(this)
            {
                // targetFile feeds the Auto type choice and the progress events, and is cleared
                // even when the download fails.
                targetFile = remoteFile;
                try 
                {
                    Download(streamOut,remoteFile,0);
                }
                finally
                {
                    targetFile = null;
                }
            }
        } // End of Download(Stream streamOut, string remoteFile)

        /// <summary>Download a remote file to the local directory under a new name</summary>
        /// <param name="localFile">local filename</param>
        /// <param name="remoteFile">remote filename</param>
        /// <returns>FileInfo of the downloaded file/directory</returns>
        public virtual FileInfo Download(string localFile,string remoteFile)
        {
            lock(this)
            {
                // The local name is taken relative to LocalDir.
                string fullName= LocalDirInfo.FullName + Path.DirectorySeparatorChar + localFile;
                FileInfo dlFile=new FileInfo(fullName);
                FtpException caught=null;
                // the local file stays inside the local directory, whatever name a listing gives
                if (Path.GetRelativePath(LocalDirInfo.FullName, dlFile.FullName).Split(Path.DirectorySeparatorChar)[0] == PARENTDIR)
                    throw new FtpException("Local file outside the local directory: " + localFile);
        
                // Missing parent directories of the target are created first.
                CheckTree(dlFile);
                // An existing local file is truncated here, before anything is received.
                Stream streamOut=OutputStream(dlFile); 
                TargetPath = dlFile.FullName; // file name for download event
                try 
                {
                    Download(streamOut,remoteFile);
                }
                catch (FtpException fe)
                {
                    // Only FtpException is held back to clean up and rethrow. Other exceptions
                    // propagate once the finally block has run.
                    caught = fe;
                }   
                finally 
                {
                    TargetPath = null;
                    streamOut.Close();
                }
                if (caught != null) // if failed then delete what was partially downloaded and re-throw
                {
                    // Only an empty result is removed. A non-empty partial file is kept.
                    if (dlFile.Length == 0)
                    {
                        if (File.Exists(dlFile.FullName))
                            File.Delete(dlFile.FullName);
                        else if (Directory.Exists(dlFile.FullName))
                            Directory.Delete(dlFile.FullName);
                    }
                    throw caught;
                }
                return dlFile;
            }
        } //End of Download(string localFile, string remoteFile)

        /// <summary>
        /// Download a remote file from current dir to local one with offset
        /// Doesn't save restart position info 
        /// </summary>
        /// <param name="streamOut">output stream to download to</param>
        /// <param name="remoteName">name of the remote file</param>
        /// <param name="offset">offset</param>
        private void Download(Stream streamOut, string remoteName, long offset)
        {
            lock(this)
            {
                long size = -1;

                TransferModes transferMode=TransferModes.Binary;
                // In Auto mode the type is chosen per file from the MIME type of targetFile:
                // "text/..." gives ASCII, anything else gives binary. Since the field holds Auto
                // here, the comparisons below always hold and TYPE is sent for every file. The
                // field itself stays Auto.
                if(this.transferMode==TransferModes.Auto)
                {
                    try 
                    {
                        String mimeType=MimeTypesFileTypeMap.GetContentType(targetFile);
                        if(mimeType==String.Empty)
                            transferMode=TransferModes.Binary;
                        else
                        {
                            // A MIME type without '/' makes Substring throw
                            // ArgumentOutOfRangeException, which the catch below handles as an
                            // ArgumentException. The local choice then stays binary.
                            if(mimeType.Substring(0,mimeType.IndexOf("/"))=="text")
                                transferMode=TransferModes.Ascii;
                            else
                                transferMode=TransferModes.Binary;
                        }
                        switch(transferMode)
                        {
                            case  TransferModes.Ascii :
                                if (this.transferMode != TransferModes.Ascii)
                                    IssueCommand("TYPE A", false, false);
                                break;
                            case          TransferModes.Binary :
                                if (this.transferMode != TransferModes.Binary)
                                    IssueCommand("TYPE I", false, false);
                                break;
                        }
                    }
                    catch(ArgumentException){}
                }
                else
                    transferMode=this.transferMode;
                // get the size of the file we are transfering if possible
                try
                {
                    // The size only feeds progress events. If SIZE fails for any reason, size
                    // stays -1.
                    size = GetFileSize(remoteName);
                }
                catch (Exception) {} 
                
                try 
                {
                    Stream  streamIn;
                    long t1,t2;
                    
                    if (offset <= 0)
                    { // not resuming: must issue a RETR command first
                        PrepareDataConnection("RETR " + remoteName, true, false);
                        // Local time in milliseconds since the Unix epoch. Only the difference t2
                        // is used, as the elapsed milliseconds reported with the event.
                        t1 = (DateTime.Now.Ticks - DateTime.UnixEpoch.Ticks)/TimeSpan.TicksPerMillisecond;
                        offset = Transmit(streamIn = data.InputStream,streamOut,TransmitModes.Download,
                            transferMode, offset, size);
                        t2 = ((DateTime.Now.Ticks - DateTime.UnixEpoch.Ticks)/TimeSpan.TicksPerMillisecond) - t1;
                    }
                    else
                    {   // send the restart
                        // REST is answered with 350, which is not an error. A 4xx or 5xx reply
                        // throws before RETR is sent. PrepareDataConnection skips the active-mode
                        // accept for REST, so it is done below after RETR.
                        PrepareDataConnection("REST "+offset, false, true);
                        // then issue the RETR command (RFC-959, p.25)
                        IssueCommand("RETR " + remoteName, true, false);
                        // In active mode the server connects only after RETR, so the accept must
                        // follow the IssueCommand above.
                        if (!passive) data.OpenIncoming(timeout,linger);   // the server connects after RETR
                        t1 = (DateTime.Now.Ticks - DateTime.UnixEpoch.Ticks)/TimeSpan.TicksPerMillisecond;
                        offset = Transmit(streamIn = data.InputStream,streamOut,TransmitModes.Download,
                            transferMode, offset, size);
                        t2 = ((DateTime.Now.Ticks - DateTime.UnixEpoch.Ticks)/TimeSpan.TicksPerMillisecond) - t1;
                    }
                    // The event carries the final position, i.e. the resume offset plus the bytes
                    // read, and the elapsed milliseconds.
                    OnFtpDownload(this,new FtpDownloadEventArgs(remoteName,offset,t2));
                }
                finally 
                {
                    // The data connection is always closed. When the last reply was 1xx, the final
                    // 226 or error reply is still waiting on the control connection. It must be
                    // read here, or the next command would read it as its own reply.
                    data.Close();
                    if (IsPreliminary())  // check if the tranfser completed ok      
                        read_response();
                }
        
            }
        } // End of Dowload(String remoteName, long offset)            
        /// <summary>
        /// Downloads a remote file from current dir under the same name to local dir
        /// </summary>
        /// <param name="remoteFile">remote name of the file</param>
        /// <returns>returns download FileInfo.</returns>
        public virtual FileInfo Download(string remoteFile)
        {
            lock(this)
            {
                return Download(remoteFile,remoteFile);
            }
        } // End of Download(String remoteName)

        /// <summary>
        /// Downloads a remote file from current dir under the same name
        /// </summary>
        /// <param name="remoteFile">remart filename</param>
        /// <param name="off">offset</param>
        /// <returns>the FileInfo of the downloaded file</returns>
        public virtual FileInfo ResumeDownload(string remoteFile,long off)
        {
            lock(this)
            {
                return ResumeDownload(remoteFile,remoteFile,off);
            }
        } // End of ResumeDownload(String remoteName, long offset)

        /// <summary>
        /// Downloads a remote file from current dir under the same name
        /// </summary>
        /// <param name="localFile">local file to download to</param>
        /// <param name="remoteFile">remote file ot download from</param>
        /// <param name="off">position in the local file to start from</param>
        /// <returns>the FileInfo of the downloaded file</returns>
        public virtual FileInfo ResumeDownload(string localFile,string remoteFile,long off)
        {
            lock(this)
            {
                // An offset of 0 is an ordinary download that replaces the local file.
                if(off==0) // there are no local files or don't need to resume
                    return Download(localFile,remoteFile);
                else
                {
                    FileInfo ret=new FileInfo(LocalDirInfo.FullName + Path.DirectorySeparatorChar + localFile);
                    // The temporary part file is named after the current millisecond and lies in
                    // the process's current directory, not in LocalDir.
                    FileInfo part=new FileInfo((DateTime.Now.Ticks - DateTime.UnixEpoch.Ticks)/TimeSpan.TicksPerMillisecond+".tmp");
                    FileStream partStream=null,localStream=null;
                    BufferedStream bsfd=null;
                
                    try 
                    {
                        partStream = new FileStream(part.FullName,FileMode.Create);
                        TargetPath = ret.FullName; // save the file name for download event
                        TargetFile = remoteFile;
                        // The remote tail from off onwards lands in the part file first. It is
                        // then copied into the local file starting at off, e.g. with off 1000
                        // local bytes 0 to 999 are kept.
                        Download(partStream,remoteFile,off);
                        // append the downloaded part to the local file from the resume position
                        localStream = new FileStream(ret.FullName, FileMode.OpenOrCreate,FileAccess.ReadWrite);
                        localStream.Seek(off,SeekOrigin.Begin);
                        bsfd = new BufferedStream(new FileStream(part.FullName,FileMode.Open,FileAccess.Read));
                        byte []buffer=new byte[8096];
                        int l;
                        while ((l = bsfd.Read(buffer,0,buffer.Length)) > 0)
                            localStream.Write(buffer,0,l);
                    }catch (IOException ex)
                    {
                        // Only IOException is wrapped. Exceptions from the download itself pass
                        // through unchanged.
                        throw new FtpException(ex.Message,ex);
                    }
                    finally 
                    {
                        TargetPath = null;
                        TargetFile = null;
                        if (partStream != null) partStream.Close();
                        if (bsfd != null) bsfd.Close();
                        if (localStream != null) localStream.Close();
                        // The part file is removed on success and on failure alike.
                        if (File.Exists(part.FullName))
                            File.Delete(part.FullName);
                        else if (Directory.Exists(part.FullName))
                            Directory.Delete(part.FullName);
                    }
                    return ret;
                }
            }
        } // End of ResumeDownload(String localName, String remoteName, long offset)

        /// <summary>
        /// Downloads multiple files
        /// </summary>
        /// <param name="fileNames">Enumeration of the file names</param>
        public virtual void MDownload(IEnumerator fileNames)
        {
            lock(this)
            {
                while (fileNames.MoveNext() && !Interrupted()) 
                {
                    string name=fileNames.Current.ToString();
                    if (name!=null)
                        Download(name);
                }
            }
        } // End of MDownload (Enumeration fileNames

        /// <summary>
        /// Download files from the server using filter. Only files are downloaded
        /// </summary>
        /// <param name="filter">file name patterns with wildcards</param>
        public virtual void MDownload(string filter)
        {
            lock(this)
            {
                IEnumerator list = GetDirListing();
                while (list.MoveNext() && !Interrupted())
                {
                    FtpFile file =  (FtpFile)list.Current;
                    string name= file.Filename;
                    // skip directories
                    if(!file.IsDirectory && DiskIterator.Match(filter,name)) 
                        Download(name);
                }
            }
        } // End of MDownload(String filter)

        /// <summary>
        /// Download a directory 
        /// </summary>
        /// <param name="remoteDir">name of the directory to download</param>
        public virtual void DownloadDir(string remoteDir)
        {
            lock(this)
            {
                // The remote and local directories are saved and restored in finally, so a failure
                // deep in the tree still returns to where the caller was.
                string oldDir=RemoteDir;
                RemoteDir=remoteDir; 
                // create the dir in the local dir if necessary
                FileInfo oldLocal=LocalDirInfo;
                try 
                {
                    string name = Slashes(remoteDir);
                    // For ".." no local directory is made, and files go into the current local
                    // directory.
                    if(!name.Equals(PARENTDIR)) LocalDirInfo = MakeLocalDir(name);
                    IEnumerator list = GetDirListing();
                    while (list.MoveNext() && !Interrupted())
                    {
                        FtpFile file = (FtpFile)list.Current;
                        // don't download the . and ..
                        if(!file.IsDirectory)                                   // if file download 
                            Download(file.Filename);
                        else if(!IsSpecialDir(file))                               // if dir down recursively
                            DownloadDir(file.Filename);
                    }
                }
                finally 
                {
                    RemoteDir=oldDir; 
                    LocalDirInfo=oldLocal;              
                }
            }
        } // End of DownloadDir(String remoteDir)
        private void Upload(Stream fd, string remoteName, bool append, 
                    long offset, long length)
        {
            lock(this)
            {
                // The source is advanced by offset from its current position, so the first byte
                // sent is the byte the server restarts at after REST. A stream that cannot seek
                // throws here before any command is sent.
                CheckStreamRestart(fd, offset);
                try
                {
                    #region stream setup
                    TransferModes transferMode=TransferModes.Binary;
                    if(this.transferMode==TransferModes.Auto)
                    {
                        try 
                        {
                            // Same per-file type choice as in Download. TYPE is sent for every
                            // file while the field holds Auto.
                            String mimeType=MimeTypesFileTypeMap.GetContentType(targetFile);
                            if(mimeType==String.Empty)
                                transferMode=TransferModes.Binary;
                            else
                            {
                                if(mimeType.Substring(0,mimeType.IndexOf("/"))=="text")
                                    transferMode=TransferModes.Ascii;
                                else
                                    transferMode=TransferModes.Binary;
                            }
                            switch(transferMode)
                            {
                                case  TransferModes.Ascii :
                                    if (this.transferMode != TransferModes.Ascii)
                                        IssueCommand("TYPE A", false, false);
                                    break;
                                case          TransferModes.Binary :
                                    if (this.transferMode != TransferModes.Binary)
                                        IssueCommand("TYPE I", false, false);
                                    break;
                            }
                        }
                        catch(ArgumentException){}
                    }
                    else
                        transferMode=this.transferMode;
                    #endregion

                    if (offset <= 0)
                    { // not resuming: store or append
                        // APPE appends to the remote file. STOR creates or replaces it.
                        PrepareDataConnection( (append ? "APPE ":"STOR ") + remoteName, true, true);
                    }
                    else
                    {   // send the restart
                        // Same order as a resumed download: REST, then STOR, then the active-mode
                        // accept, because the server connects only after STOR.
                        PrepareDataConnection("REST "+offset, false, true);
                        // then issue the STOR command (RFC-959, p.25)
                        IssueCommand("STOR " + remoteName, true, true);
                        if (!passive) data.OpenIncoming(timeout,linger);   // the server connects after STOR
                    }
                    long t1,t2;
                    t1 = (DateTime.Now.Ticks - DateTime.UnixEpoch.Ticks)/TimeSpan.TicksPerMillisecond;
                    // In Auto mode transferMode is the local per-file choice, not the field.
                    offset = Transmit(fd, data.OutputStream, 
                        TransmitModes.Upload,transferMode,offset, length);
                    t2 = ((DateTime.Now.Ticks - DateTime.UnixEpoch.Ticks)/TimeSpan.TicksPerMillisecond) - t1;
                    OnFtpUpload(this,new FtpDownloadEventArgs(remoteName,offset,t2));
                }
                finally
                {
                    data.Close();
                    // As in Download: after a 1xx reply the final transfer reply must be consumed
                    // before any further command is sent.
                    if (IsPreliminary())  // check if the transfer completed ok
                        read_response();
                }
            }
        } // End of Upload                
        /// <summary>
        /// Uploads file to the server with control over the type (append or new)
        /// </summary>
        /// <param name="localFile"> local file to upload</param>
        /// <param name="remoteFile">the name of the remote file to use</param>
        /// <param name="append">false (default) for new file, true to append</param>
        public virtual void Upload(FileInfo localFile, string remoteFile, bool append) 
        {
            lock(this)
            {
                // A path that is not an existing file is treated as a directory. UploadDir throws
                // if it is neither.
                if (!File.Exists(localFile.FullName))
                    UploadDir(localFile);
                else
                {
                    Stream fd = InputStream(localFile); 
                    TargetPath = localFile.FullName; // save the file name for upload event
                    TargetFile = remoteFile;
                    try 
                    {
                        // The local length is passed as the total for progress events.
                        Upload(fd,remoteFile, append, 0, localFile.Length);
                    }   
                    finally 
                    {
                        TargetPath = null;
                        TargetFile = null;
                        fd.Close();
                    }
                }
            }
        } // End of Upload 
        /// <summary>
        /// Uploads the local file to the same name remote file with possibility 
        /// to append (if so then the remote file will be created (if not existed))
        /// </summary>
        /// <param name="localFile">file information how to find the local file</param>
        /// <param name="append">false - create new file, true - append</param>
        public virtual void Upload(FileInfo localFile,bool append) 
        {
            lock(this)
            {
                Upload(localFile, localFile.Name,append);
            }
        } // End of Upload 
        /// <summary>
        /// Uploads the local file to local file under the different name
        /// </summary>
        /// <param name="localFile">how to find the local file</param>
        /// <param name="remoteFile">the remote file name</param>
        public virtual void Upload(FileInfo localFile,string remoteFile) 
        {
            lock(this)
            {
                Upload(localFile,remoteFile, false);
            }
        } // End of Upload 

        /// <summary>
        /// Uploads a local file to a remote file with the same name creating the remote file.
        /// </summary>
        /// <param name="localFile">how to find a local file</param>
        public virtual void Upload(FileInfo localFile)
        {
            lock(this)
            {
                Upload(localFile,false);
            }
        } // End of Upload 

        /// <summary>
        /// Uploads a local file to the current remote directory giving a possibility to override the file
        /// </summary>
        /// <param name="localFile">the name of the local file to upload</param>
        /// <param name="remoteFile">the name of remote file to give</param>
        /// <param name="append">false (default) for new file, true to append</param>
        public virtual void Upload(string localFile,string remoteFile,bool append)
        {
            lock(this)
            {
                Upload(new FileInfo(LocalDirInfo.FullName + Path.DirectorySeparatorChar + localFile),remoteFile,append);
            }
        }

        /// <summary>
        /// Uploads a local file to the current remote directory same name as the local file
        /// </summary>
        /// <param name="localFile">the name of the local file</param>
        /// <param name="remoteFile">the name for the remote file</param>
        public virtual void Upload(string localFile,string remoteFile)
        {
            lock(this)
            {
                Upload(localFile,remoteFile,false);
            }
        }

        /// <summary>
        /// Uploads a local file to the current remote directory same name as the local file
        /// </summary>
        /// <param name="localFile">name of the local file</param>
        /// <param name="append">false (default) for new file, true to append</param>
        public virtual void Upload(string localFile,bool append)
        {
            lock(this)
            {
                Upload(localFile,localFile,append);
            }
        } // End of Upload
        /// <summary>Upload a local file to the supplied remote name</summary>
        /// <param name="localFile">local file name</param>
        public virtual void Upload(string localFile)
        {
            lock(this)
            {
                Upload(localFile,false);
            }
        } // End of Upload

        /// <summary>
        /// Uploads data to a remote file with the specified name
        /// It will be uploaded to the default path as binary file (it should be the file data type)
        /// </summary>
        /// <param name="data">data to upload</param>
        /// <param name="remoteFile">remote file name</param>
        /// <param name="append">false (default) for new file, true to append</param>
        public virtual void Upload(byte []data,string remoteFile,bool append)
        {
            lock(this)
            {
                // No local path is set for this upload, so progress events carry a null path.
                MemoryStream fd=new MemoryStream(data);
                TargetFile = remoteFile;
                try 
                {
                    Upload(fd, remoteFile, append, 0, data.Length);
                }   
                finally 
                {
                    TargetFile = null;
                    fd.Close();
                }
            }
        } // End of Upload (byte [] data,String fileName)

        /// <summary>
        /// Uploads data to a file with the specified name
        /// It will be uploaded to the default path as binary file (it should be the file data type)
        /// </summary>
        /// <param name="data">data to upload</param>
        /// <param name="remoteFile">remote file name</param>
        public virtual void Upload(byte []data,string remoteFile)
        {
            lock(this)
            {
                Upload(data,remoteFile,false);
            }
        } // End of Upload (byte [] data,String fileName)

        /// <summary>
        /// Uploads a local file to the remote one resuming transfer from the specific position
        /// </summary>
        /// <param name="localFile">how to find the file to upload</param>
        /// <param name="off">resume offset</param>
        public virtual void ResumeUpload(FileInfo localFile, long off) 
        {
            lock(this)
            {
                Stream fd = InputStream(localFile); 
                TargetPath = localFile.FullName; // save the file name for upload event
                TargetFile = localFile.Name;
                try 
                {
                    // The offset both advances the local stream and is sent as REST. The remote
                    // name is the local file name.
                    Upload(fd, localFile.Name, false, off, localFile.Length);
                }   
                finally 
                {
                    TargetPath = null;
                    TargetFile = null;
                    fd.Close();
                }
            }
        } // End of ResumeUpload 

        /// <summary>
        /// Uploads a local file from the current remote directory giving a possibility to override the file
        /// </summary>
        /// <param name="localFile">the name of the local file to upload</param>
        /// <param name="off">resume offset</param>
        public virtual void ResumeUpload(string localFile,long off)
        {
            lock(this)
            {
                ResumeUpload(new FileInfo(LocalDirInfo.FullName+Path.DirectorySeparatorChar+localFile),off);
            }
        } // End of ResumeUpload(String localFile,long off)

        /// <summary>
        /// Uploads multiple files
        /// </summary>
        /// <param name="fileNames">Enumeration over the local file names</param>
        public virtual void MUpload(IEnumerator fileNames)
        {
            lock(this)
            {
                while (fileNames.MoveNext() && !Interrupted()) 
                {
                    // Elements must be strings. Anything else throws InvalidCastException.
                    string name=(string)fileNames.Current;
                    if (name!=null)
                        Upload(name);
                }
            }
        } // End of MUpload (Collection fileNames)

        /// <summary>
        /// Upload files from the local dir to the remote using filter. Files are uploaded
        /// into the current remote directory
        /// </summary>
        /// <param name="filter">file name patterns with wildcards</param>
        public virtual void MUpload(string filter)
        {
            lock(this)
            {
                DiskIterator di=new DiskIterator(LocalDir.ToString(),filter, false, false, false);
                while (di.HasMoreElements() && !Interrupted())
                    Upload((FileInfo)di.NextElement());
            }
        } // End of MUpload(String filter)

        /// <summary>Upload a directory</summary>
        /// <param name="localDir">directory path</param>
        public virtual void UploadDir(string localDir) 
        {
            lock(this)
            {
            UploadDir(new FileInfo(localDir));
            }
        } // End of UploadDir(String localDir)

        /// <summary>Upload a local directory</summary>
        /// <param name="localDir">directory info</param>
        public virtual void UploadDir(FileInfo localDir) 
        {
            lock(this)
            {
                FtpException caught = null;
                // check if local dir exists
                string oldDir = RemoteDir;
                // Checked before any remote command is sent.
                if (!(File.Exists(localDir.FullName) || Directory.Exists(localDir.FullName)))
                {
                    throw new FtpException("Local file or directory "+localDir.FullName+" does not exist.");
                }
                // Send the directory
                try 
                {
                    // MKD failures, such as an existing directory, are ignored. A failure of the
                    // following CWD still throws.
                    MakeDir(localDir.Name);
                }
                catch (FtpException){}// just means this directory already 
                            // here or invalid
                RemoteDir=localDir.Name;    // set to the new remote directory
                FileInfo oldLocal=LocalDirInfo;
                LocalDirInfo=localDir;      // set to the new local directory
                try 
                {
                    IEnumerator list = LocalDirListing();
                    while (list.MoveNext() && !Interrupted())
                    {
                        FileInfo file = (FileInfo)list.Current;
                        // check if file or directory
                        if(File.Exists(file.FullName))
                            Upload(file);               // upload file
                        else if(!IsSpecialDir(file))
                            UploadDir(file);            // recursive call for each directory
                    }
                }
                catch (FtpException e)
                {
                    // Held back so both directories are restored in finally before the exception
                    // is rethrown.
                    caught = e;
                }
                finally 
                {
                    RemoteDir=oldDir;   // return to the directory started from
                    LocalDirInfo=oldLocal;
                }

                if (caught != null) // if failed - re-throw caught exception
                    throw caught;
            }
        } // End of UploadDir(FileInfo localDir)
        private void CheckStream()
        {
            if(!command.Open) 
                throw new FtpException("Not connected to FTP server "+ HostName+".");
        }

        //***************************************************************************
        //
        // Connection protocol section
        //
        //***************************************************************************
        #region  Connection protocol
        
        /// <summary>Connect to FTP depending on connection strategy</summary> 
        public void Connect() 
        {
            lock(this)
            {
                // A live session is closed first, so Connect always starts a fresh login.
                // IsConnected sends NOOP to decide.
                if (IsConnected()) Disconnect();

                // initialise the command and data connections ready for SSL
                connectionType.PrepareConnection(command,data);
                command.OpenOutgoing(hostname,port,timeout,linger,proxyType,pHostname,pPort,
                    pUsername,pPassword);
                // Raised once the socket is open, before the greeting has been read.
                OnFtpConnection(this,new FtpConnectEventArgs(hostname));
                // The control reader and writer must exist before the first response is read.
                Init_Connection();
                // Reads the greeting. A 1xx greeting, such as 120, is followed by the real one,
                // which is read next.
                CheckResponse(true,false);
                if (IsPreliminary())
                    CheckResponse(false,false);

                // Login runs after the greeting and before any other command. The TLS strategy
                // also secures the connections here.
                connectionType.Authenticate(this,command,data);

                // get the server's system type.
                IFtpFileParser ff = FtpFileParser; 
                // SYST is asked only when no parser was set before connecting. The second token of
                // e.g. "215 UNIX Type: L8" is compared case-insensitively. An unknown name or a
                // failed SYST leaves the Unix parser as the default.
                if (ff == null)
                {
                    try
                    {
                        string s=IssueCommandCheck("SYST");
                        Tokenizer tok=new Tokenizer(s);
                        tok.NextToken();
                        string sysType=tok.NextToken();
                        if (sysType.ToUpper().Equals("UNIX".ToUpper()))
                            FtpFileParser = new UnixParser();
                        else 
                        {
                            if (sysType.ToUpper().Equals("Windows_NT".ToUpper()))
                                {FtpFileParser = new NTParser();}
                            else if (sysType.ToUpper().Equals("VMS".ToUpper()))
                                FtpFileParser = new VMSParser();
                        }
                    }
                    catch(Exception){}
                }
                if (FtpFileParser == null) 
                    FtpFileParser = new UnixParser();

                // log to a new current FTP directory
                // this could be the directory the user logged into by default
                CWD(remoteDir);

                // set up the transfer type: ASCII when it was set so before connecting, else binary
                IssueCommand(transferMode == TransferModes.Ascii ? "TYPE A" : "TYPE I", false, false);
            }
        }
        
        /// <summary>
        /// close the connection to the server
        /// </summary>
        public void Disconnect()
        {
            lock(this)
            {
                // The data connection is closed and unprotected first, so the next Connect's
                // strategy starts from a clear state.
                if(data.Open) 
                {
                    data.Close();
                    data.Protect = false;
                }
                if(command.Open) 
                {
                    // QUIT failures are ignored inside, so the socket is closed even when the
                    // server is gone.
                    close_connection();
                    // The release event fires only when a command connection was actually open.
                    OnFtpConnectionReleaseEvent(this,new FtpConnectEventArgs(hostname));
                }
            }
        }
        /// <summary>
        /// check if the FTP connection is actually alive (open)
        /// </summary>
        /// <returns>true if all open</returns>
        public bool IsConnected() 
        {
            lock(this)
            {
                bool open=command.Open;
                bool ret=false;
                if(open)
                {
                    // An open socket is not proof of a live session. Only a NOOP that gets a reply
                    // without 4xx or 5xx counts. Every read of Connected, RemoteDir and
                    // TransferMode therefore costs a round trip.
                    try 
                    {
                        Noop();
                        ret=true;
                    }
                    catch(FtpException){}
                }
                // The lost event fires only when the socket looked open but NOOP failed with
                // FtpException. Other exceptions propagate without it.
                if(open && !ret)
                    OnFtpConnectionLostEvent(this,new FtpConnectEventArgs(hostname));

                return(open && ret);
            }
        }
        /// <summary>
        /// opens the data connection and issues a command over the control connection
        /// </summary>
        /// <param name="transferCommand">command to issue</param>
        /// <param name="check">check the response or not</param>
        /// <param name="make">make check after the response or not</param>
        private void PrepareDataConnection(string transferCommand, bool check, bool make)
		{
			// if data connections are passive, then we have to send PASV command
			// then we get host and ip of the server to connect to.
			// else we open a port for incoming connection from the server

			if (passive) 
			{
                // passive connection
                IssueCommand("PASV", false, false);
                // In passive mode the server names the address to connect to. The data connection
                // is opened before the transfer command is sent.
                string[] hostPort = ParsePortNums(response);
                data.OpenOutgoing(CreateIP(hostPort),CreatePort(hostPort),timeout,linger,proxyType,pHostname,pPort,
                    pUsername,pPassword);
			} 
			else 
			{							// open port to get data from the second connection
				// In active mode the local listener must exist before PORT announces it. The
				// server connects only after the transfer command, so the accept comes last.
				data.PrepareIncoming(command.Address,dataPort,timeout);
				IssueCommand("PORT " + HostData, false, false);
			}
            // The transfer command is sent after PASV/PORT. Its reply is usually 150, a
            // preliminary reply, whose final reply is read by the caller once the data connection
            // is closed.
            IssueCommand(transferCommand, check, make);

            // wait until connect; after REST the caller waits once RETR or STOR is sent
            if (!passive && !transferCommand.StartsWith("REST ")) data.OpenIncoming(timeout,linger);
        }
        /// <summary>true if the process was interrupted</summary>
        /// <returns>interrupt flag</returns>
        public bool Interrupted()	{return interrupted;}
        /// <summary>Interrupt the process</summary>
        public void Interrupt() 	{interrupted=true;} 
        /// <summary>reset the interrupting flag</summary>
		public void Reset() 		{interrupted=false;
        }
        #endregion
        #region Data transfer protocol
        /// <summary>
        /// this transmitter is able to transmit bytes skipping 0D0A pairs to eliminate the
        /// file type conversion if ASCII mode (see RFC-959, p.53)
        /// </summary>
        /// <param name="din">input stream</param>
        /// <param name="dout">output stream</param>
        /// <param name="transmitMode">transmit mode</param>
        /// <param name="transferMode">transfer mode</param>
        /// <param name="offset">initial offset</param>
        /// <param name="size">file size</param>
        /// <returns>number of bytes transferred</returns>
        private long Transmit(Stream din,Stream dout,TransmitModes transmitMode,TransferModes transferMode,long offset, long size) 
        {
            long ret = 0;
            // Both streams are wrapped here and the wrappers are closed in the finally block.
            // Closing a BufferedStream also closes the stream it wraps, so the caller's stream is
            // closed once this method returns.
            BufferedStream ddin=new BufferedStream(din);		// buffered reader
            BufferedStream ddout=new BufferedStream(dout);		// buffered writer

            try 
            {
                    if(transferMode==TransferModes.Binary)
                        ret = Image(ddin,ddout,transmitMode, offset,size);
                    else
                        ret = Ascii(ddin,ddout,transmitMode, offset, size);
            }
            catch(IOException e)
            {
                throw new FtpException(e.Message,e);
            }
                finally {
                    ddin.Close();
                    ddout.Close();
                }
            return ret;
        } // End of Transmit

        /// <summary>
        /// Image transfer operating at the byte level
        /// </summary>
        /// <param name="transmitFile">file to transmit</param>
        /// <param name="destinationFile">file to write to</param>
        /// <param name="mode">transmit mode</param>
        /// <param name="offset">IO offset</param>
        /// <param name="size">bytes to transmit</param>
        /// <returns>bytes transmitted</returns>
        private long Image(System.IO.BufferedStream transmitFile,System.IO.BufferedStream destinationFile,
                            TransmitModes mode, long offset, long size) 
        {
            byte[] buffer=new byte[blockTransferSize];
            int msgLength=0;
            
            // The loop stops at end of stream or as soon as the interrupt flag is set. A block
            // read while the flag is set is dropped unwritten. The return value is the position
            // reached, not a completion flag.
            while((msgLength = transmitFile.Read(buffer,0,buffer.Length)) > 0 && !interrupted)
            {
                destinationFile.Write(buffer,0,msgLength);
                destinationFile.Flush();
                // The offset starts at the resume position, so progress reports an absolute
                // position. For example, a resume at 1000 with 8192-byte blocks reports 9192
                // first.
                offset += msgLength;                        // increase offset
                OnFtpProgress(this,new FtpProgressEventArgs(targetFile,targetPath,mode, TransferModes.Binary, offset, size));
            }                        

            return offset;
        }// End of Image

        /// <summary>
        /// ASCII transfer: lines end in CR LF on the wire and in the local line end on disk
        /// (RFC-959, p.8); the text is read and written in WireEncoding and DiskEncoding
        /// </summary>
        /// <param name="transmitFile">file to transmit</param>
        /// <param name="destinationFile">file to write to</param>
        /// <param name="mode">transmit mode</param>
        /// <param name="offset">IO offset</param>
        /// <param name="size">bytes to transmit</param>
        /// <returns>bytes transmitted</returns>
        private long Ascii(System.IO.BufferedStream transmitFile,System.IO.BufferedStream destinationFile,
                            TransmitModes mode, long offset, long size) 
        {
            // A null WireEncoding or DiskEncoding falls back to Encoding.Default, and the control
            // connection reader uses the same fallback.
            Encoding wire = (serverEnc != null) ? serverEnc : Encoding.Default;
            Encoding disk = (localEnc != null) ? localEnc : Encoding.Default;
            bool download = (mode == TransmitModes.Download);
            // On download the bytes are decoded in the wire encoding and re-encoded in the disk
            // encoding. On upload the two are swapped.
            Encoding source = download ? wire : disk;
            Encoding encoder = download ? disk : wire;
            // A single decoder is used across all blocks, so a multi-byte character split between
            // two reads is completed on the next read instead of being lost.
            Decoder decoder = source.GetDecoder();
            // On download CR LF becomes the local line end. On upload the local line end becomes
            // CR LF. Where the local line end is already CR LF, the text passes through with only
            // its encoding changed.
            string lineEnd = download ? CRLF : Environment.NewLine;
            string newLineEnd = download ? Environment.NewLine : CRLF;
            byte[] buffer=new byte[blockTransferSize];
            // GetMaxCharCount of the block size bounds what one block can decode to, so the
            // GetChars call below always fits in this array.
            char[] chars=new char[source.GetMaxCharCount(blockTransferSize)];
            string pending = "";                            // start of a line end split between blocks
            int msgLength=0;

            while((msgLength = transmitFile.Read(buffer,0,buffer.Length)) > 0 && !interrupted)
            {
                // The held character from the previous block goes in front of the newly decoded
                // text.
                string text = pending + new string(chars, 0, decoder.GetChars(buffer, 0, msgLength, chars, 0));
                // Hold back the final character when it is the first half of a two-character line
                // end, so a CR that ends this block and the LF that starts the next still meet and
                // get replaced. For example, blocks "ab\r" and "\ncd" become "ab" with "\r" held,
                // then "\r\ncd". With a one-character line end such as "\n", keep is 0 and nothing
                // is held.
                int keep = (lineEnd.Length > 1 && text.EndsWith(lineEnd.Substring(0, 1))) ? 1 : 0;
                pending = text.Substring(text.Length - keep);
                byte[] bytes = encoder.GetBytes(text.Substring(0, text.Length - keep).Replace(lineEnd, newLineEnd));
                destinationFile.Write(bytes,0,bytes.Length);
                destinationFile.Flush();
                // The offset counts bytes read from the source, not bytes written. Line-end and
                // encoding changes alter the output length, so progress follows the input side.
                offset += msgLength;                        // increase offset
                OnFtpProgress(this,new FtpProgressEventArgs(targetFile,targetPath,mode, TransferModes.Ascii, offset, size));
            }
            // Write out any character still held after the last block. A lone trailing CR is
            // written as it stands.
            byte[] rest = encoder.GetBytes(pending);
            destinationFile.Write(rest,0,rest.Length);
            destinationFile.Flush();

            return offset;
        }// End of Ascii

        /// <summary>
        /// redefined length method
        /// </summary>
        /// <param name="remoteName">remote file name</param>
        /// <returns>length of the file</returns>
        public long GetFileSize(string remoteName)
        {
            lock(this)
            {
                // An error reply throws before parsing. "213 1234" gives 1234.
                IssueCommand("SIZE "+remoteName, false, false);
                Tokenizer tok=new Tokenizer(response);
                tok.NextToken();
                string resp=tok.NextToken();
                try 
                {
                    return long.Parse(resp);
                }
                catch(FormatException fe)
                {
                    throw new FtpException("Unrecognized file size returned: "+resp,fe);
                }                
            }
        } // End of Size()

        /// <summary>
        /// Retrieves the last modification time of a remote file
        /// </summary>
        /// <param name="remoteName">remote file name</param>
        /// <returns>last modification time</returns>
        public DateTime GetFileTimeStamp(string remoteName)
        {
            lock(this)
            {
                IssueCommand("MDTM "+remoteName, false, false);
                Tokenizer tok=new Tokenizer(response);
                tok.NextToken();
                string resp=tok.NextToken();
                DateTimeFormatInfo format=new System.Globalization.DateTimeFormatInfo();
                // A 14-digit timestamp: year, month, day, hour, minute, second. The result carries
                // no time zone kind.
                format.FullDateTimePattern="%yyyyMMddHHmmss";
                try 
                {
                    return DateTime.ParseExact(resp,"F",format);
                }
                catch(FormatException fe)
                {
                    throw new FtpException("Unrecognized date format returned: "+resp,fe);
                }
            }
        } // End of GetFileTimeStamp

        /// <summary>
        /// Delete file from the remote host
        /// </summary>
        /// <param name="remoteName">remote file name to delete</param>
        public void DeleteFile(string remoteName) {
            lock(this)
            {
            IssueCommand("DELE "+remoteName, false, false);
            }
        } // End of DeleteFile

        /// <summary>
        /// Rename file from the remote host
        /// </summary>
        /// <param name="remoteName">remote current file name</param>
        /// <param name="newName">remote new file name</param>
        public void RenameFile(string remoteName, string newName) {
            lock(this)
            {
            // RNFR is answered with 350. An error reply throws and RNTO is never sent.
            IssueCommand("RNFR "+remoteName, false, true);
            IssueCommand("RNTO "+newName, false, false);
            }
        } // End of RenameFile

        /// <summary>
        /// Retrieve a directory listing
        /// </summary>
        /// <param name="filter">file listing filter</param>
        /// <returns>directory listing as a data string</returns>
        public string GetDirListingAsString(string filter) 
        {
            lock(this)
            {
            string cmd="LIST";
            cmd+=(filter !=null && filter.Length>0)?" "+filter:"";

            string line;
            StringBuilder sb = new StringBuilder();
            StreamReader cIn = null;

            try
            {
                PrepareDataConnection(cmd, true, false);
                cIn = CreateReader(data.InputStream);
                // ReadLine accepts CR, LF or CR LF. Every line is rejoined with CR LF regardless
                // of what the server sent.
                while((line = cIn.ReadLine())!=null)
                    sb.Append(line+CRLF);
            }
            catch (IOException e)
            {
                throw new FtpException(e.Message,e);
            }
            finally 
            {
                if (cIn != null) cIn.Close();
                data.Close();         // close the data connection
                // Read the final reply left after the 150 that opened the listing, so the control
                // connection stays in step.
                if (IsPreliminary())           // check the response from the server
                    read_response();
            }
            return sb.ToString();
            }
        } // End of GetDirListingAsString()

        /// <summary>
        /// Get a complete directory listing including attributes.
        /// The elements will implement the FtpFile interface.
        /// </summary>
        /// <param name="filter">directory name with a slash at the end on any
        /// system and any other parameters and wildcards accepted by the server.</param>
        /// <returns>Enumeration of directory entries</returns>
        public virtual IEnumerator GetDirListing(string filter)
        {
            lock(this)
            {
                return GetDirListingArray(filter).GetEnumerator();
            }
            
        } // End of GetDirListing()
        /// <summary>
        /// Get a complete directory listing including attributes.
        /// The elements will implement the FtpFile interface.
        /// </summary>
        /// <returns>Enumeration of directory entries</returns>
        public virtual IEnumerator GetDirListing()
        {
            lock(this)
            {
                return GetDirListing("");
            }
        } // End of GetDirListing
                
        /// <summary>
        /// Get a complete directory listing including attributes.
        /// The elements will implement the FtpFile interface.
        /// </summary>
        /// <returns>parsing array</returns>
        public ArrayList GetDirListingArray()
        {
            lock(this)
            {
                return GetDirListingArray("");
            }
        }
        /// <summary>
        /// Get a complete directory listing including attributes.
        /// The elements will implement the FtpFile interface.
        /// </summary>
        /// <param name="filter">directory name with a slash at the end on any
        /// system and any other parameters and wildcards accepted by the server.</param>
        /// <returns>parsing array</returns>
        public ArrayList GetDirListingArray(string filter)
        {
            lock(this)
            {
                string cmd="LIST";
                cmd+=(filter !=null && filter.Length>0)?" "+filter:"";
                StreamReader cIn = null;
                try
                {
                    PrepareDataConnection(cmd,true,false);
                    cIn = CreateReader(data.InputStream);
                    IFtpFileParser p;
                    if ((p = FtpFileParser) == null)
                        throw new FtpException("FtpFileParser wasn't specified");
                    // The whole listing is read before returning. The event gets its own
                    // enumerator over the same list.
                    ArrayList arr = ArrayList.Synchronized(new ArrayList(10));
                    IEnumerator e = p.Parse(cIn);
                    while (e.MoveNext())
                        arr.Add(e.Current);
                    OnFtpListing(this,new FtpListingEventArgs(arr.GetEnumerator()));
                    return arr;
                }
                catch (IOException e)
                {
                    throw new FtpException(e.Message,e);
                }
                finally 
                {
                    if (cIn != null) cIn.Close();
                    data.Close();         // close the data connection
                    if (IsPreliminary())           // check the response from the server
                        read_response();
                }
            }
        } // End of GetDirListingArray
        
        /// <summary>
        /// Gets a list of filenames in a specified directory. May be incomplete or
        /// ambiguous in listing directories (not to mention that LIST and NLST results
        /// may be quite different) but works faster than GetDirListing and GetFileList
        /// Use that for recursive tasks and display rather than for navigation and
        /// getting attributes
        /// </summary>
        /// <param name="filter">file listing filter</param>
        /// <returns>ArrayList of filenames</returns>
        public ArrayList GetNameListing(string filter)
        {
            lock(this)
            {
                string cmd="NLST";
                cmd+=(filter !=null && filter.Length>0)?" "+filter:"";
                string line;
                StreamReader cIn = null;
                try
                {
                    PrepareDataConnection(cmd, true, false);
                    cIn = CreateReader(data.InputStream);
                    ArrayList arr = ArrayList.Synchronized(new ArrayList(10));
                    // Each line is one name exactly as the server sent it, with no parsing.
                    while ((line=cIn.ReadLine()) != null) 
                        arr.Add(line);
                    return arr;
                }
                catch (IOException e)
                {
                    throw new FtpException(e.Message,e);
                }
                finally 
                {
                    if (cIn != null) cIn.Close();
                    data.Close();         // close the data connection
                    if (IsPreliminary())           // check the response from the server
                        read_response();
                }
            }
        } // End of GetNameListing
        /// <summary>
        /// get the current dir for the FTP connection
        /// </summary>
        /// <returns>the path to the current directory at the server</returns>
        private string PWD() 
        {
            lock(this)
            {
                IssueCommand("PWD", false, false);
                // The path between the first and last double quote, e.g. 257 "/pub/docs" is
                // current gives /pub/docs.
                return response.Substring(response.IndexOf("\"")+1,
                    response.LastIndexOf("\"")-(response.IndexOf("\"")+1));
            }
        } // End of pwd()

        /// <summary>
        /// change the current remote directory to the directory specified.
        /// </summary>
        /// <param name="directory">FTP path to change to</param>
        private void CWD(string directory)
        {   
            lock(this)
            {
                // A null or empty directory sends nothing.
                if(directory!=null && directory!=string.Empty) 
                    IssueCommand("CWD "+directory, false, false);
            }
        } // End of cwd(String directory)
       /// <summary>
        /// Go one dir up
        /// </summary>
        public void DirUp()
        {
            lock(this)
            {
            IssueCommand("CDUP", false, false);
            // The cache is refreshed from the server, since CDUP gives no path back.
            remoteDir=PWD();
            }
        } // End of DirUp

        /// <summary>
        /// Make a directory on the remote host.
        /// It is not checked whether this directory is allowed on the host.
        /// </summary>
        /// <param name="remoteName">remote directory name</param>
        public void MakeDir(string remoteName) 
        {
            lock(this)
            {
            IssueCommand("MKD "+remoteName, false, false);
            }
        } // End of mkdir(String remoteName)
        /// <summary>
        /// Delete a remote directory
        /// </summary>
        /// <param name="remoteName">remote directory to delete</param>
        /// <param name="recurse">remove recursively</param>
        public void DeleteDir(string remoteName,bool recurse) 
        {
            lock(this)
            {
            if(recurse)
                recursive_delete(remoteName);
            else
                IssueCommand("RMD "+remoteName, false, false);
            }
        } // End of DeleteDir(String remoteName)

        /// <summary>
        /// make "no operation" op the FTP server.
        /// The main use is to prevent the server from shutting down the connection
        /// but it can be used as a connection test
        /// </summary>
        /// <returns>response from the server</returns>
        public string Noop()
        {
            lock(this)
            {
            IssueCommand("NOOP", false, false);
            return response;
            }
        } // End of noop()

        /// <summary>
        /// sets up the reader and writer of the control connection
        /// </summary>
        private void Init_Connection() 
        {
            Stream bis=command.InputStream;
            StreamReader osr=CreateReader(bis);
            // The control reader decodes with WireEncoding, or Encoding.Default when it is null.
            // It is fixed at connect, so a later change of WireEncoding does not affect an open
            // session.
            controlIn = new StreamReader(osr.BaseStream, osr.CurrentEncoding);
            Stream bos =command.OutputStream;
            StreamWriter osw=CreateWriter(bos);
            controlOut = new StreamWriter(osw.BaseStream, osw.Encoding);
        } // End of Init_Connection()
    
        /// <summary>
        /// Issue command to the FTP server. After calling this command response is 
        /// updated accordingly
        /// </summary>
        /// <param name="command">A properly formatted request to the server</param>
        /// <returns>A message by FTP server</returns>
        public string IssueCommand(string command) 
        {
            lock(this)
            {
            issue_command(command);
            read_response();
            // After a 1xx reply exactly one further reply is read. A second 1xx would be left as
            // the response.
            if(IsPreliminary()) read_response();
            return response;
            }
        } // End of IssueCommand(String command) 
        
        /// <summary>
        /// This method is used internally
        /// </summary>
        /// <param name="command">command to issue</param>
        /// <returns>the answer from the server for the command</returns>
        public string IssueCommandCheck(string command) 
        {
            lock(this)
            {
            // Throws on a 4xx or 5xx first reply. After a 1xx it reads the final reply and throws
            // again if that is an error.
            IssueCommand(command,true,true);
            if (IsPreliminary()) CheckResponse(false,true);
            return response;
            }
        } // End of IssueCommandCheck(String command)

        /// <summary>
        /// Retrieves command response code
        /// </summary>
        /// <returns>command response code</returns>
        public int GetResponseCode()
        {
            lock(this)
            {
            // The code of a multi-line reply is taken from its first line. An empty or short
            // response makes Substring throw.
            return int.Parse(response.Substring(0,3));
            }
        } // End of GetResponseCode()

        /// <summary>
        /// Closes the control connection to the FTP server
        /// </summary>
        private void close_connection() 
        {
            try 
            {
                // QUIT errors are ignored so that the socket is still closed and the state reset.
                IssueCommand("QUIT", false, false);
            }
            catch (Exception) {}
            command.Close();
            // Protect is reset so a later Connect with the default strategy starts in clear text.
            command.Protect = false;
            controlIn=null;
            controlOut=null;
        } // End of close_connection

        /// <summary>this procedure performs all actual sending of the commands
        /// If debug is set, it shows the issueing
        /// </summary>
        /// <param name="command">command to send to the server</param>
        private void issue_command(string command) 
        {
            CheckStream();
            // A CR or LF inside a command would end it early on the wire and make the rest a
            // second command. Such commands are refused before anything is written.
            if (command != null && (command.IndexOf('\r') != -1 || command.IndexOf('\n') != -1))
                throw new FtpException("Illegal line break in FTP command.");
            // Handlers receive the command exactly as sent, including the PASS argument. Only the
            // debug output below masks it.
            OnFtpCommandEvent(this,new FtpCommandEventArgs(command));
            try 
            {
                controlOut.Write(command + CRLF);
                controlOut.Flush();
                // The password is masked in the debug output only.
                DebugWrite(command != null && command.StartsWith("PASS ") ? "PASS ****" : command);
            }
            catch (IOException e) 
            {
                // Any write failure on the control connection is reported as a lost connection.
                throw new FtpConnectionLostException(e.Message,e);
            }
        } // End of issue_command(String command)
        
        /// <summary>send command to the FTP server and check the response.
        /// </summary>
        /// <param name="command">command to issue</param>
        /// <param name="check">check the response or not</param>
        /// <param name="make">make check after the response or not</param>
        private void IssueCommand(string command,bool check,bool make)
        {
            issue_command(command);
            CheckResponse(check,make);
        } // End of IssueCommand(String command,bool check,bool make)

        /// <summary>
        /// Reads the response and throws if the server returned an error
        /// </summary>
        /// <param name="check">perform the check (true) or not</param>
        /// <param name="make">wait for the next response</param>
        private void CheckResponse(bool check, bool make) 
        {
            // CheckResponse throws on any 4xx or 5xx reply, whatever check and make are, so every
            // IssueCommand call in this class throws on an error reply.
            read_response(); // wait for the response
            
            if (IsReturnError()) 
                throw new FtpException(response); // there was an error
        } // End of CheckResponse

        private bool IsMultilineResponse(string line)
        {
            // A multi-line reply starts with "ddd-", e.g. "230-Welcome". A fourth character of
            // space or none means a single line.
            return (line!=null && line.Length>3 && line[3]=='-');
        }
        /// <summary>
        /// read the response from the control connection
        /// </summary>
        private void read_response() 
        {
            // Cleared first so a failed read leaves an empty response, and IsPreliminary and
            // IsReturnError are then false.
            response = "";
            string line = null;
            StringBuilder responseString = new StringBuilder();
            try 
            {
                line = controlIn.ReadLine();
                DebugWrite(line);
                // A null line means the server closed the connection. The response then stays
                // empty and no exception is thrown here.
                if (line != null) 
                    responseString.Append(line).Append(CRLF);

                if(IsMultilineResponse(line))
                    ProcessMultipleResponses(responseString);
                    
            } 
            catch (IOException e) 
            {
                // A socket error underneath, such as the read timeout, becomes
                // FtpTimeoutException. Any other I/O failure becomes FtpConnectionLostException.
                if (e.InnerException is SocketException)
                    throw new FtpTimeoutException(e.InnerException.Message, e.InnerException);
                else
                    throw new FtpConnectionLostException(e.Message, e);
            }
            response = responseString.ToString();
            OnFtpResponseEvent(this,new FtpCommandEventArgs(response));
        } // End of read_response()
        /// <summary>
        /// Read multiple responses
        /// </summary>
        /// <param name="responseString">the response read so far</param>
        private void ProcessMultipleResponses(StringBuilder responseString)
        {
            // multiline response -- skip it to the last line
            // last line responses start with the same number as the ones
            // starting as ###-Text: the last line has ### Last line text
            string last = responseString.ToString().Substring(0,3)+" ";

            for (;;)
            {
                string line = null;
                if ((line=controlIn.ReadLine()) == null)
                    break;
                DebugWrite(line);
                if (line != null) 
                {
                    responseString.Append(line).Append(CRLF);
                    if (line.StartsWith(last)) break;
                }
            }
        } // End of ProcessMultipleResponses

        /// <summary>
        /// check the response code to find out if the last reply is a preliminary reply
        /// </summary>
        /// <returns>true if response starts with 1</returns>
        private bool IsPreliminary()
        {
            // 1xx means the server will send a further reply for the same command.
            return response.StartsWith(PRELIMINARY_REPLY);
        } // End of IsPreliminary()
        /// <summary>
        /// Creates an input stream for the local file
        /// </summary>
        /// <param name="localFile">the file to read from</param>
        /// <returns>file as stream</returns>
        private static Stream InputStream(FileInfo localFile)
        {
            try 
            {
                // Only FileNotFoundException is wrapped. A missing directory or a denied access
                // propagates unchanged.
                return new FileStream(localFile.FullName,FileMode.Open,FileAccess.Read);
            }
            catch (FileNotFoundException f)
            {
                throw new FtpException(f.Message, f);
            }
        } // End of InputStream(FileInfo localFile) 

       /// <summary>
        /// Creates an output stream to the local file. If the file exists it will be overwritten
        /// </summary>
        /// <param name="localFile">to write to</param>
        /// <returns>a file as a stream</returns>
        private static Stream OutputStream(FileInfo localFile)
        {
            try 
            {
                // FileMode.Create truncates an existing file.
                return new FileStream(localFile.FullName,FileMode.Create);
            }
            catch (IOException ex)
            {
                throw new FtpException(ex.Message, ex);
            }
        } // End of OutputStream(FileInfo localFile)

        /// <summary>
        /// Creates a reader with the provided encoding
        /// </summary>
        /// <param name="localFile">stream to read from</param>
        /// <returns>the reader used to read data from the server</returns>
        private StreamReader CreateReader(Stream localFile)
        {   
            lock(this)
            {
            try 
            {
                if (serverEnc != null)
                    return new StreamReader(localFile,serverEnc);
                else
                    return new StreamReader(localFile, System.Text.Encoding.Default);
            }
            catch (IOException e)
            {
                throw new FtpException(e.Message,e);
            }
            }
            
        } // End of CreateReader(Stream localFile)

        /// <summary>
        /// Creates a writer with the provided encoding
        /// </summary>
        /// <param name="localFile">stream to write to</param>
        /// <returns>stream to write with</returns>
        private StreamWriter CreateWriter(Stream localFile)
        {
            lock(this)
            {
            try 
            {
                if (encodingName != null && encodingName.Length > 0)
                    return new StreamWriter(localFile, System.Text.Encoding.GetEncoding(encodingName));
                else
                    return new StreamWriter(localFile, System.Text.Encoding.Default);
            }
            catch (IOException e)
            {
                throw new FtpException(e.Message,e);
            }
            }
            
        } // End of CreateWriter(Stream localFile)

        /// <summary>see the FTP command connection correspondence if debugging is enabled</summary>
        /// <param name="line">string to write to the debug stream</param>
        private void DebugWrite(string line)                       
        {
            lock(this)
            {
                // Blank lines are skipped. Without a DebugStream the output goes to the console.
                if (debug && line != null && line.Trim().Length != 0)
                    if (debugOut == null)
                        Console.WriteLine(line);
                    else
                        debugOut.WriteLine(line);
            }
        } // End of debug_write(String line)
        
        /// <summary>
        /// checks whether we restart from the some file offset
        /// </summary>
        /// <param name="target">input stream</param>
        /// <param name="off">number of bytes to skip in the stream</param>
        private void CheckStreamRestart(Stream target,long off) 
        {
            try 
            {
                // Relative to the current position, e.g. a stream at 0 with off 1000 ends up at
                // 1000.
                target.Seek(off,SeekOrigin.Current);
            }
            catch(IOException ioe)
            {
                throw new FtpException(ioe.Message,ioe);
            }
        } // End of CheckStreamRestart


        /// <summary>
        /// Creates an IP that is ready to be put into the header of a packet to be sent
        /// to the server.
        /// </summary>
        /// <param name="hostPort">Array of numbers representing the host number read from the server</param>
        /// <returns>IP address in the form: n1.n2.n3.n4</returns>
        private string CreateIP(string[] hostPort)
        {
            return hostPort[0]+"."+
                hostPort[1]+"."+
                hostPort[2]+"."+
                hostPort[3];
        } // End of CreateIP(string[] hostPort)


        /// <summary>
        /// Creates an port number that is ready to be put into the header of a packet to be sent
        /// to the server.
        /// </summary>
        /// <param name="hostPort">Array of numbers representing the port number read from the server</param>
        /// <returns>Port number</returns>
        private int CreatePort(string[] hostPort)
        {
            // The inverse of the PORT encoding: the fifth field times 256 plus the sixth. For
            // example, "19","137" gives 5001.
            return int.Parse(hostPort[4])*256+int.Parse(hostPort[5]);
        } // End of CreatePort(string[] hostPort)

        /// <summary>
        /// Parses the port data from the response returned
        /// </summary>
        /// <param name="reply">Array of numbers representing the host number followed by the port number
        /// that the server returns through the reply</param>
        /// <returns>Two arrays in one of numbers, the first portion is the host addres and the next two is the port number.
        /// </returns>
        private string[] ParsePortNums(string reply)
        {
            // Takes the text between the first "(" and the next ")" of a PASV reply, e.g. "227
            // Entering Passive Mode (192,168,1,5,19,137)". Fewer than six comma-separated fields
            // throws. Any extra fields are returned but never read.
            int leftBracket=reply.IndexOf("(");
            // The loop body always returns or throws on its first pass.
            while (true)
            {
                int rightBracket=reply.IndexOf(")",leftBracket);
                if(leftBracket == -1 || rightBracket == -1)
                    throw new FtpException("Wrong host & port for passive connection");
                Tokenizer tk=new Tokenizer(reply.Substring(leftBracket+1,rightBracket-(leftBracket+1)),",");
                int cnt=tk.Count;
                if(cnt<6)
                    throw new FtpException("Wrong host & port for passive connection");
                string[] hostPort=new string [cnt];
                for(int i=0;i<hostPort.Length;i++)
                    hostPort[i]=tk.NextToken();
                return hostPort;
            }
        } // End of ParsePortNums(String reply)

        /// <summary>
        /// Deletes the directory and the files and directories underneath it
        /// </summary>
        /// <param name="dir">directory to delete</param>
        private void recursive_delete(string dir)
        {
            lock(this)
            {
                // The listing is taken in full before deleting. Nested directories recurse with
                // their own save and return, and the directory itself is removed only after the
                // return, once it is empty.
                string fd= PWD();       // save the cwd
                CWD(dir);
                ArrayList files=GetDirListingArray("");
                for (int i=0;i<files.Count;i++)
                {
                    FtpFile file=(FtpFile)files[i];
                    string name= file.Filename;
                    if(file.IsDirectory)
                    {
                        if (!name.Equals(CURDIR) && !name.Equals(PARENTDIR))
                            DeleteDir(name,true);
                    }
                    else
                        DeleteFile(name);
                }
                // PWD returned an absolute path, so this returns to the exact start directory.
                CWD(fd);          // return to the start cwd
                // "." and ".." are emptied but never removed themselves.
                if (!dir.Equals(CURDIR) && !dir.Equals(PARENTDIR)) // this dir is not /. or /..
                        DeleteDir(dir,false);
            }
        } // End of recursive_delete(String dir)

        /// <summary>
        /// Return true if we have an error
        /// 4** & 5** reply codes indicate errors
        /// </summary>
        /// <returns>true, if the server returned error</returns>
        private bool IsReturnError() 
        {
            // 1xx, 2xx and 3xx all pass. Only 4xx and 5xx are errors.
            return (response.StartsWith("4") || response.StartsWith("5"));
        } // End of IsReturnError()

        /// <summary>
        /// Checks whether the file is a directory . or ..
        /// </summary>
        /// <param name="entry">directory to check</param>
        /// <returns>true if the directory is a special . or .. </returns>
        private static bool IsSpecialDir(FtpFile entry)
        {
            string file=entry.Filename;
            return (file.Equals(CURDIR) || file.Equals(PARENTDIR));
        } // End of IsSpecialDir(FtpFile entry)
        /// <summary>
        /// Checks whether the file is a directory . or ..
        /// </summary>
        /// <param name="entry">directory to check</param>
        /// <returns>true if the directory is a special . or .. </returns>
        private static bool IsSpecialDir(FileInfo entry)
        {
            string file=entry.Name;
            return (file.Equals(CURDIR) || file.Equals(PARENTDIR));
        } // End of IsSpecialDir(FileInfo entry)

        /// <summary>
        /// checks that a local directory exists creating it if necessary
        /// </summary>
        /// <param name="file">directory to check in the form /dir/dir/.../file</param>
        private void CheckTree(FileInfo file)
        {
            lock(this)
            {
                string parent=file.DirectoryName;                    // get the parent
                FileInfo fd = new FileInfo(parent);
                // Walks up to the first existing ancestor, then creates the missing levels on the
                // way back down.
                if(!(File.Exists(fd.FullName)  || Directory.Exists(fd.FullName)))
                {
                    CheckTree(fd);
                    Directory.CreateDirectory(fd.FullName);
                }
            }
        } // End of CheckTree(FileInfo file)
        
        /// <summary>
        /// strip a trailing '/' or '\\' from the incoming dir path and return its last element
        /// </summary>
        /// <param name="dir">directory path</param>
        /// <returns>last element of the path</returns>
        private static string Slashes(string dir)
        {
            // "a/b/" gives "b", "a\\b" gives "b", and "/" alone stays "/". Forward slashes are
            // checked first.
            dir=dir.Trim();
            if (dir.Equals("/") || dir.Equals("\\"))
                return dir;
            if (dir.EndsWith("/") || dir.EndsWith("\\"))
                dir=dir.Substring(0,dir.Length-1);        // strip the trailing slash
            if (dir.IndexOf("/") != -1)
                return dir.Substring(dir.LastIndexOf("/")+1);
            if (dir.IndexOf("\\") != -1)
                return dir.Substring(dir.LastIndexOf("\\")+1);
            return dir;
        } // End of Slashes(String)

        /// <summary>
        /// Creates a local directory and returns it
        /// </summary>
        /// <param name="directoryName">new local directory name</param>
        /// <returns>created dir</returns>
        public FileInfo MakeLocalDir(string directoryName)
        {
            lock(this)
            {
                // Relative to LocalDir. An existing entry is left as it is.
                FileInfo fd=new FileInfo(LocalDirInfo.FullName + Path.DirectorySeparatorChar + directoryName);
                CheckTree(fd);
                if( !(File.Exists(fd.FullName) || Directory.Exists(fd.FullName)))
                    Directory.CreateDirectory(fd.FullName);
                return fd;
            }
        } // End of MakeLocalDir 
        /// <summary>
        /// Creates the local directory info
        /// Since there is no method to get the current dir directly from the
        /// DirectoryInfo
        /// </summary>
        private void CheckLocalDir() 
        {
            lock(this)
            {
            FileInfo fd= new FileInfo(CURDIR);
            string path = CURDIR;
            try 
            {   
                // Backslashes become forward slashes in the stored path.
                path=fd.FullName.Replace('\\','/');
            }   
            catch (IOException){}
            localDir = new FileInfo(path);
            }
        }// End of CheckLocalDir
        /// <summary>
        /// Provides a utility to list all local files and directories and
        /// even recursive listups.
        /// </summary>
        /// <returns>an Enumeration object for the local directory</returns>
        public virtual IEnumerator LocalDirListing()
        {
            lock(this)
            {
                return new DiskIterator(LocalDir.ToString(), "*", false, true, false);
            }
        } // End of LocalDirListing()
        #endregion
    }
}
