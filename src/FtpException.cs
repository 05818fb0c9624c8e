using System;

namespace Veltario.Ftp 
{
	/// <summary> 
	///	The Veltario.Ftp.FtpException class represents an exception that indicates a problem has 
	///occurred in an Ftp operation.
	///</summary>
	///
	[Serializable]
	public class FtpException : ApplicationException 
	{
		///<overload>
		///	Initializes a new instance of the Veltario.Ftp.FtpException class.
		///</overload>
		///<summary>
		///Constructs a FtpException with a message text describing a transfer error.
		///</summary>
		///<param name="msg">The message text describing a transfer error.</param>
		///<remarks>Constructs a FtpException with a message text describing a transfer error.
		///</remarks>
		public FtpException(string msg) :
			base(msg) {}

		///<summary>
		///Constructs a FtpException with a message text describing a transfer error and 
		///the wrapped exception.
		///</summary>
		///<param name="msg">The message text describing a transfer error.</param>
		///<param name="e">The wrapped exception.</param>
		///<remarks>Constructs a FtpException with a message text describing a transfer error 
		///and the wrapped exception.</remarks>
		public FtpException(string msg, Exception e) :
			base(msg, e) {}
	}
}
