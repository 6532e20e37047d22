/*
 * Base class for a client-side service transport. A subclass carries raw byte commands in
 * ExecuteService, and CreateService uses it once to fetch and cache the metadata for all services.
 * It then hands out ServiceObject instances that route their calls back through the same manager.
 */
using System;
using System.Collections.Generic;


namespace DynamicClient
{
    /// <summary>
    /// Represents Service Manager
    /// </summary>
    public abstract class ServiceManager
    {
        /// <summary>
        /// Null until the first CreateService call succeeds, and then shared by every ServiceObject
        /// this manager creates.
        /// </summary>
        private Dictionary<string, ServiceObjectMeta> _meta;

        /// <summary>
        /// Execute Service
        /// </summary>
        /// <param name="command"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public abstract byte[] ExecuteService(string command, byte[] data);

        /// <summary>
        /// Convert Service Argument
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object ConvertArgument(object obj)
        {
            return obj;
        }

        /// <summary>
        /// Convert Return Value
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object ConvertReturnValue(object obj)
        {
            return obj;
        }

        /// <summary>
        /// Create Service Interface
        /// </summary>
        public ServiceObject CreateService(string name)
        {
            if (_meta == null)
            {
                Dictionary<string, ServiceObjectMeta> meta = new Dictionary<string, ServiceObjectMeta>();
                // The reply is expected to map each service name to a dictionary of its members,
                // such as "Orders" to "Get" to ArgCount 1.
                foreach (var obj in (IDictionary<string, object>)SerializeHelper.Deserialize(ExecuteService("GenerateMetaData", null)))
                {
                    meta.Add(obj.Key, new ServiceObjectMeta(obj.Key, (IDictionary<string, object>)obj.Value));
                }
                // Assigned only after every entry is built, so if the fetch or a cast throws,
                // _meta stays null and the next call tries again.
                _meta = meta;
            }

            ServiceObjectMeta svcmeta;
            // A name that is not in the metadata throws here, so every ServiceObject refers to a
            // known service.
            if (!_meta.TryGetValue(name, out svcmeta)) throw new Exception("Invalid service : " + name);
            return new ServiceObject(this, name, svcmeta);
        }
    }
}
