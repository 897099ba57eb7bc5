/*
 * Defines the exception type that every error path here raises through Utils. It carries a numeric
 * error code, so callers can check an int rather than message text.
 */
using System;

namespace AsposeBindings
{
	/// <summary>
	/// The values are set explicitly because callers receive them as plain ints through ErrorCode.
	/// Renumbering them would change what callers see.
	/// </summary>
	public enum AsposeErrorCode : int
	{
		DigitalSignatureInBinaryDocument = 0,
		UnsupportedFormat = 1,
		UnexpectedCodeBranch = 2,
		SlideIndexOutOfRange = 3,
		OutputBufferTooSmall = 4,
		AssertionFailure = 5,
		TargetInvocationError = 6,
		UnknownError = 7
	}

	public class AsposeException : Exception
	{
		AsposeErrorCode _errorCode;

		/// <summary>
		/// Every constructor that takes no code defaults to UnknownError.
		/// </summary>
		public AsposeException()
			: base()
		{
			_errorCode = AsposeErrorCode.UnknownError;
		}

		public AsposeException(string message)
			: base(message)
		{
			_errorCode = AsposeErrorCode.UnknownError;
		}

		public AsposeException(string message, Exception inner)
			: base(message, inner)
		{
			_errorCode = AsposeErrorCode.UnknownError;
		}

		public AsposeException(string message, AsposeErrorCode code)
			: base(message)
		{
			_errorCode = code;
		}

		public int ErrorCode
		{
			get { return (int)_errorCode; }
		}
	}
}
