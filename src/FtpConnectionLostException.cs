using System;

namespace Veltario.Ftp 
{
	/// <summary> 
	///	The Veltario.Ftp.FtpConnectionLostException class represents an exception that indicates 
	///	that the connection to the server was lost.
	///</summary>
	///
	[Serializable]
	public class FtpConnectionLostException : ApplicationException 
	{
		///<overload>
		///	Initializes a new instance of the Veltario.Ftp.FtpConnectionLostException class.
		///</overload>
		///<summary>
		///Constructs a FtpConnectionLostException with a message text describing a transfer error.
		///</summary>
		///<param name="msg">The message text.</param>
		///<remarks>Constructs a FtpConnectionLostException with a message text describing a 
		/// transfer error.</remarks>
		public FtpConnectionLostException(string msg) :
			base(msg) {}

		///<summary>
		///Constructs a FtpConnectionLostException with a message text describing a transfer error 
		///and the wrapped exception.
		///</summary>
		///<param name="msg">The message text.</param>
		///<param name="e">The wrapped exception.</param>
		///<remarks>Constructs a FtpConnectionLostException with a message text describing 
		///a transfer error and the wrapped exception.</remarks>
		public FtpConnectionLostException(string msg, Exception e) :
			base(msg, e) {}
	}
}
