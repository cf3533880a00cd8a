using System;

namespace YZOpenSDK
{
    public class YZException : Exception
    {
        public YZException(string message)
        {
            this.message = message;
        }

        private string message = null;
    }

}
