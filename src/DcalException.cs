using System;

namespace Torderel.Cloud.Authentication
{
    /// <summary>
    /// Exception that carries the <see cref="Authentication.ErrorCode"/> of the failure
    /// </summary>
    public class DcalException : Exception
    {
        public DcalException(string message, ErrorCode errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ErrorCode ErrorCode { get; }
    }
}
