/*
 * Exception type that passes its message and inner exception straight to Exception.
 */
using System;

namespace Weldera.EPC.Utilities.Validation
{
    public class AssertException : Exception
    {
        /// <summary>
        /// Both parameters default to null, so callers may omit either.
        /// </summary>
        public AssertException(string message = null, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
