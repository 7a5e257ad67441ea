/*
 * Declares an exception type that optionally forwards a message to Exception.
 */
using System;

namespace ZennoRix.Flashers
{
    public class FlasherException : Exception
    {
        public FlasherException() { }
        public FlasherException(string message) : base(message) { }
    }
}
