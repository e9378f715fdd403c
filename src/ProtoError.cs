using System;

namespace RenleTo {
    /// <summary>Protocol error, carries the status code of app.</summary>
    public sealed class ProtoError : Exception {
        public readonly int Code;
        /// <summary>
        /// Code carries the status code for the caller, and msg becomes the exception message.
        /// </summary>
        public ProtoError(int code, string msg) : base(msg) { Code = code; }
    }
}
