/*
 * Client-side proxy for one named service. InvokeMember converts the arguments, sends a
 * ServiceRequest through the manager's "InvokeServiceMember" command, and unpacks the reply
 * dictionary. Key/value data flows both ways: ClientData goes out with each request, and
 * ResponseData from each reply is merged into ServerData. AsyncInvoker runs InvokeMember on the
 * thread pool and follows the IAsyncResult Begin/End pattern.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;


namespace DynamicClient
{
    /// <summary>
    /// Represents Service Object
    /// </summary>
    public class ServiceObject
    {
        private ServiceManager _mgr;
        private string _name;
        private ServiceObjectMeta _meta;
        /// <summary>
        /// Created on first access, so a proxy that never uses client or server data keeps these
        /// null.
        /// </summary>
        private IDictionary<string, object> _clientdata;
        private IDictionary<string, object> _serverdata;

        internal ServiceObject(ServiceManager mgr, string name, ServiceObjectMeta meta)
        {
            _mgr = mgr;
            _name = name;
            _meta = meta;
        }

        /// <summary>
        /// Invoke Service Object
        /// </summary>
        public object InvokeMember(string member, params object[] args)
        {
            // A null params array is treated as a call with no arguments.
            if (args == null) args = new object[0];

            ServiceRequest req = new ServiceRequest();
            req.Service = _name;
            req.Member = member;
            req.Arguments = new object[args.Length];

            // Arguments go through ConvertArgument one by one into a new array, so the caller's
            // array is left as it is.
            for (int i = 0; i < args.Length; i++) req.Arguments[i] = _mgr.ConvertArgument(args[i]);
            // The live dictionary is attached, not a copy, and it is skipped when empty so the
            // request carries null.
            if (_clientdata != null && _clientdata.Count > 0) req.RequestData = _clientdata;
            // The reply must be a dictionary holding "ReturnValue", or "Exception" with
            // "ExceptionType" and "ExceptionTrace".
            IDictionary<string, object> r = (IDictionary<string, object>)SerializeHelper.Deserialize(_mgr.ExecuteService("InvokeServiceMember", SerializeHelper.Serialize(req)));

            object xdat;
            r.TryGetValue("ResponseData", out xdat);
            IDictionary<string, object> svrdat = xdat as IDictionary<string, object>;
            // Server data is merged before the exception check, so data from a failed call still
            // reaches ServerData. Later values overwrite earlier ones with the same key.
            if (svrdat != null && svrdat.Count > 0)
            {
                if (_serverdata == null) _serverdata = new Dictionary<string, object>();
                foreach (var kv in svrdat) _serverdata[kv.Key] = kv.Value;
            }
            // A server-side error comes back as a ServiceException built from the three exception
            // fields.
            if (r.ContainsKey("Exception")) throw new ServiceException((string)r["Exception"], (string)r["ExceptionType"], (string)r["ExceptionTrace"]);
            // Reached only when there was no exception entry. The return value passes through the
            // manager's ConvertReturnValue hook.
            return _mgr.ConvertReturnValue(r["ReturnValue"]);
        }

        /// <summary>
        /// Gets Client Data
        /// </summary>
        public IDictionary<string, object> ClientData
        {
            get
            {
                if (_clientdata == null) _clientdata = new Dictionary<string, object>();
                return _clientdata;
            }
        }

        /// <summary>
        /// Gets Server Data
        /// </summary>
        public IDictionary<string, object> ServerData
        {
            get
            {
                if (_serverdata == null) _serverdata = new Dictionary<string, object>();
                return _serverdata;
            }
        }

        /// <summary>
        /// Get Client Data With Key
        /// </summary>
        public object GetClientData(string name)
        {
            // Returns null both for a missing key and for a key whose stored value is null.
            if (_clientdata == null) return null;

            object o;
            if (_clientdata.TryGetValue(name, out o)) return o;

            return null;
        }

        /// <summary>
        /// Get Server Data With Key
        /// </summary>
        public object GetServerData(string name)
        {
            if (_serverdata == null) return null;

            object o;
            if (_serverdata.TryGetValue(name, out o)) return o;

            return null;
        }

        #region [ Asynchronous Invoker ]

        /// <summary>
        /// Begin Invoke
        /// </summary>
        public IAsyncResult BeginInvoke(ISynchronizeInvoke ctrl, string member, object[] args, AsyncCallback callback)
        {
            // The control is passed as the async state, so the callback is marshalled to its
            // thread and AsyncState returns the control.
            AsyncInvoker r = new AsyncInvoker();
            r.AsyncInvoke(this, member, args, callback, ctrl);
            return r;
        }

        /// <summary>
        /// Begin Invoke
        /// </summary>
        public IAsyncResult BeginInvoke(string member, object[] args, AsyncCallback callback, object state)
        {
            // Any state object that is not an ISynchronizeInvoke is only passed along, and the
            // callback runs on the pool thread.
            AsyncInvoker r = new AsyncInvoker();
            r.AsyncInvoke(this, member, args, callback, state);
            return r;
        }

        /// <summary>
        /// End Invoke
        /// </summary>
        public object EndInvoke(IAsyncResult ar)
        {
            // Blocks until the call finishes. A failure comes back as a new Exception that holds
            // the original as InnerException.
            return ((AsyncInvoker)ar).GetResult();
        }

        /// <summary>
        /// Tracks one queued call. Completion is written under lock(this), so the wait handle and
        /// the completion flag cannot get out of step.
        /// </summary>
        private class AsyncInvoker : IAsyncResult
        {
            private object _state;
            private ManualResetEvent _mre;
            private bool _complete;
            private object _result;
            private Exception _err;

            public object AsyncState
            {
                get { return _state; }
            }

            public WaitHandle AsyncWaitHandle
            {
                get
                {
                    // Fast path once the event exists. Otherwise it is created under the lock the
                    // worker uses to mark completion.
                    if (_mre != null) return _mre;
                    lock (this)
                    {
                        // Starting the event in the current _complete state means a handle first
                        // requested after the call finished is already signalled, so waiting on it
                        // cannot block forever.
                        if (_mre == null) _mre = new ManualResetEvent(_complete);
                        return _mre;
                    }
                }
            }

            public bool CompletedSynchronously
            {
                get { return false; }
            }

            public bool IsCompleted
            {
                get { return _complete; }
            }

            public void AsyncInvoke(ServiceObject svc, string member, object[] args, AsyncCallback callback, object state)
            {
                _state = state;
                // The work item ignores its argument. Everything it needs is captured from the
                // enclosing call.
                ThreadPool.QueueUserWorkItem(delegate (object cmd)
                {
                    try
                    {
                        _result = svc.InvokeMember(member, args);
                    }
                    catch (Exception x)
                    {
                        _err = x;
                    }
                    finally
                    {
                        // Setting the flag and signalling the event under one lock means that if
                        // the event is created by AsyncWaitHandle, the worker sees it and sets it,
                        // or it is created already signalled.
                        lock (this)
                        {
                            _complete = true;
                            if (_mre != null) _mre.Set();
                        }
                    }

                    if (callback != null)
                    {
                        ISynchronizeInvoke ctrl = _state as ISynchronizeInvoke;
                        // With an ISynchronizeInvoke as state, the callback is posted
                        // asynchronously to that object's thread. Otherwise it runs on the pool
                        // thread.
                        if (ctrl == null) callback(this); else ctrl.BeginInvoke(callback, new object[] { this });
                    }
                });
            }

            public object GetResult()
            {
                // If the call has already finished, GetResult skips creating a wait handle.
                if (!_complete) AsyncWaitHandle.WaitOne();
                lock (this)
                {
                    // Closes the event once the result is collected, under the lock that guards
                    // its creation.
                    if (_mre != null) _mre.Close();
                }
                // Wrapping keeps the original exception, including a ServiceException, in
                // InnerException.
                if (_err != null) throw new Exception(_err.Message, _err);
                return _result;
            }
        }

        #endregion
    }
}
