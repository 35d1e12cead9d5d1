/*
 * An Exception that carries a name string alongside its message, with an optional inner exception.
 */
using System;

namespace FssAgent
{
    public class NamedException : Exception
    {
        public string name;
        public NamedException(string name, string message) : base(message)
        {
            this.name = name;
        }
        public NamedException(string name, string message, Exception inner)
            : base(message, inner)
        {
            this.name = name;
        }
    }
}
