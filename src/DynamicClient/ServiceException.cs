/*
 * Carries an error reported by the service side: its message, the server's exception type name and
 * the server stack trace. ToString puts the server and client traces together.
 */
using System;
using System.Collections.Generic;


namespace DynamicClient
{
    /// <summary>
    /// Represents Service Exception
    /// </summary>
    public class ServiceException : Exception
    {
        private string _typename;
        private string _svctrace;

        internal ServiceException(string msg, string type, string trace)
            : base(msg)
        {
            _typename = type;
            _svctrace = trace;
        }

        /// <summary>
        /// Gets Type Name
        /// </summary>
        public string TypeName { get { return _typename; } }

        /// <summary>
        /// Gets Service Stack Trace
        /// </summary>
        public string ServerTrace { get { return _svctrace; } }

        public override string ToString()
        {
            // StackTrace is the client-side trace, which stays null until the exception has been
            // thrown.
            return TypeName + " : " + Message + " . \r\nServer StackTrace:\r\n" + ServerTrace + "\r\n--------------------------------\r\nClient StackTrace:\r\n" + StackTrace;
        }
    }
}
