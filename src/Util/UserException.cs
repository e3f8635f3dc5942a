/*
 * Exception type with the three standard constructors and no members of its own.
 */
using System;

namespace ObnoRo.Util
{
    public class UserException : Exception
    {
        public UserException()
        {
        }

        public UserException(string message) : base(message)
        {
        }

        public UserException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
