using System;

namespace Veltario.Ftp 
{
	/// <summary>
	///	The Veltario.Ftp.FtpTimeoutException class represents an exception that is thrown when 
	///the time-out period elapses before an internet ftp connection has been established.
	///</summary>
	///
	[Serializable]
	public class FtpTimeoutException : ApplicationException 
	{
		///<overload>
		///	Initializes a new instance of the Veltario.Ftp.FtpTimeoutException class.
		///</overload>
		///<summary>
		///	Constructs a FtpTimeoutException with a message text describing a time-out error.
		///</summary>
		///<param name="msg">The message text describing a time-out error.</param>
		///<remarks>Constructs a FtpTimeoutException with a message text describing a time-out 
		///error.</remarks>
		public FtpTimeoutException(string msg) :
			base(msg) {}

		///<summary>
		///	Constructs a FtpTimeoutException with a message text describing a timeout error and 
		///the wrapped exception.
		///</summary>
		///<param name="msg">The message text describing a time-out error.</param>
		///<param name="e">The wrapped exception.</param>
		///<remarks>Constructs a FtpTimeoutException with a message text describing a time-out 
		///error and the wrapped exception.</remarks>
		public FtpTimeoutException(string msg, Exception e) :
			base(msg, e) {}
	}
}
