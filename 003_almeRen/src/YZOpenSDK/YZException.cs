/*
 * Exception raised with a message string, also kept in a private field.
 */
using System;

namespace YZOpenSDK
{
    public class YZException : Exception
    {
        public YZException(string message) : base(message)
        {
            this.message = message;
        }

        private string message = null;
    }

}
