using System;

namespace MathFunctionPlotter.Engine
{
    /// <summary>
    /// Thrown when a construct cannot be reduced to an elementary closed-form expression;
    /// callers higher up the pipeline escalate to numeric or series-based answers.
    /// </summary>
    public sealed class NotElementaryException : Exception
    {
        /// <summary>
        /// Intended to be caught so a caller can fall back to another method rather than fail.
        /// </summary>
        public NotElementaryException(string message) : base(message) { }
    }
}
