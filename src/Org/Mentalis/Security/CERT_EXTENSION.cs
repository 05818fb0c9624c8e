/*
 * Holds one certificate extension as raw pointers and 32-bit integers.
 */
using System;

namespace Org.Mentalis.Security
{
	internal struct CERT_EXTENSION
	{
		public IntPtr pszObjId;
		public Int32 fCritical;
		public Int32 ValuecbData;
		public IntPtr ValuepbData;
	}
}
