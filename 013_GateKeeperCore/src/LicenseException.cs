/*
 * Exception that carries a numeric license error code and no message.
 */
using System;

namespace GateKeeper.Core
{
	public class LicenseException : Exception
	{
		public int Code { get; set; }
		public LicenseException(int code)
		{
			Code = code;
		}
	}
}
