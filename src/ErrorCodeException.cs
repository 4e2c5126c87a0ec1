/*
 * Carries a one-byte error code alongside the usual message and inner exception, defaulting to
 * 0xFF when no code is given, and keeps the code across serialization.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace Frontend {
    [Serializable]
    public class ErrorCodeException : Exception {
        public byte ErrorCode { get; }
        /// <summary>
        /// Used by every constructor that takes no code.
        /// </summary>
        public const byte DefaultErrorCode = 0xFF;

        public ErrorCodeException()
            : base("An unspecified error has occurred.") => ErrorCode = DefaultErrorCode;

        public ErrorCodeException(string message)
            : base(message) => ErrorCode = DefaultErrorCode;

        public ErrorCodeException(string message, Exception inner)
            : base(message, inner) => ErrorCode = DefaultErrorCode;

        public ErrorCodeException(string message, byte errorCode)
            : base(message) => ErrorCode = errorCode;

        public ErrorCodeException(string message, byte errorCode, Exception inner)
            : base(message, inner) => ErrorCode = errorCode;

        /// <summary>
        /// GetObjectData writes the code under the name ErrorCode and this constructor reads it
        /// back under the same name, so the two must stay in step.
        /// </summary>
        protected ErrorCodeException(SerializationInfo info, StreamingContext context)
            : base(info, context) => ErrorCode = info.GetByte(nameof(ErrorCode));

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
            info.AddValue(nameof(ErrorCode), ErrorCode);
        }
    }
}
