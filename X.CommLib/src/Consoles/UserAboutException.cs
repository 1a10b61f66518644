/*
 * ProcessCtrl.SetStep throws this exception when the user presses Enter. It carries a message and
 * an optional inner exception, plus the serialization constructor that [Serializable] needs.
 */
using System;
using System.Runtime.Serialization;

namespace X.CommLib.Consoles
{
    [Serializable]
    public class UserAboutException : Exception
    {
        public UserAboutException()
        {
        }

        public UserAboutException(string message) : base(message)
        {
        }

        public UserAboutException(string message, Exception inner) : base(message, inner)
        {
        }

        protected UserAboutException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
