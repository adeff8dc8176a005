/*
 * Defines an exception with a parameterless constructor and one that passes a message to
 * Exception.
 */
using System;

namespace obleTor.Util
{
    public class ShellContextMenuException : Exception
    {
        public ShellContextMenuException()
        {

        }

        public ShellContextMenuException(string message)
            : base(message)
        {

        }
    }
}
