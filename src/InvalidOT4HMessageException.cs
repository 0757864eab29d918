/*
 * Exception type for invalid OT4H messages, with three constructors that pass their arguments to
 * the Exception base class.
 */
using System;

namespace Pelsarix.HART
{
    public class InvalidOT4HMessageException : Exception
    {
        public InvalidOT4HMessageException() { }

        public InvalidOT4HMessageException(string message) : base(message) { }

        public InvalidOT4HMessageException(string message, Exception inner) : base(message, inner) { }
    }
}
