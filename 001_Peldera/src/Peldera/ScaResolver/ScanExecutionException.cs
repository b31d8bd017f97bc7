/*
 * Carries an ErrorCodes value with the message so Program can exit with that code instead of the
 * generic internal-error code.
 */
using System;
using System.Runtime.Serialization;

namespace Peldera.ScaResolver
{
    [Serializable]
    public class ScanExecutionException : Exception
    {
        /// <summary>
        /// Left at the enum's zero value by the constructors that take no code.
        /// </summary>
        public ErrorCodes ErrorCode { get; }
        public ScanExecutionException()
        {
        }

        public ScanExecutionException(string message, ErrorCodes errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ScanExecutionException(string message, ErrorCodes errorCode, Exception inner) : base(message, inner)
        {
            ErrorCode = errorCode;
        }

        protected ScanExecutionException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
