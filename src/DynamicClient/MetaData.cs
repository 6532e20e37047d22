/*
 * Holds the service descriptions the client gets from the server, and the request object it sends
 * back. Each service has a ServiceObjectMeta, which holds a ServiceMemberMeta for each member,
 * built from nested string-keyed dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections;


namespace DynamicClient
{
    /// <summary>
    /// Represents Service Object Meta Data
    /// </summary>
    internal class ServiceObjectMeta
    {
        private Dictionary<string, ServiceMemberMeta> _members = new Dictionary<string, ServiceMemberMeta>();

        /// <summary>
        /// Constructor
        /// </summary>
        public ServiceObjectMeta(string name, IDictionary<string, object> meta)
        {
            foreach (var kv in meta)
            {
                // Each value must itself be an IDictionary<string, object>, or the cast throws
                // InvalidCastException.
                _members.Add(kv.Key, new ServiceMemberMeta(kv.Key, (IDictionary<string, object>)kv.Value));
            }
        }

        /// <summary>
        /// Find Member
        /// </summary>
        public ServiceMemberMeta FindMember(string name)
        {
            ServiceMemberMeta r;
            // Returns null for an unknown member name instead of throwing.
            if (_members.TryGetValue(name, out r)) return r;
            return null;
        }
    }

    /// <summary>
    /// Represents Service Member Meta Data
    /// </summary>
    internal class ServiceMemberMeta
    {
        private int _argcnt;

        /// <summary>
        /// Constructor 
        /// </summary>
        public ServiceMemberMeta(string name, IDictionary<string, object> meta)
        {
            // The value must be a boxed int, since unboxing to a different numeric type throws. A
            // missing "ArgCount" key throws KeyNotFoundException.
            _argcnt = (int)meta["ArgCount"];
        }

        /// <summary>
        /// Gets ArgCount
        /// </summary>
        public int ArgCount { get { return _argcnt; } }
    }

    /// <summary>
    /// Represents Service Request
    /// </summary>
    [Serializable]
    internal class ServiceRequest
    {
        public string Service;
        public string Member;
        public object[] Arguments;
        /// <summary>
        /// Left null by InvokeMember when the client has no data to send.
        /// </summary>
        public IDictionary<string, object> RequestData;
    }
}
