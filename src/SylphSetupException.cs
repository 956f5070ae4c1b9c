/*
 * A sealed exception carrying a message and optional inner cause.
 */
using System;

namespace SylphSetup.Core
{
    public sealed class SylphSetupException : Exception
    {
        /// <summary>
        /// Omitting inner leaves InnerException null.
        /// </summary>
        public SylphSetupException(string message, Exception inner = null) : base(message, inner) { }
    }
}
