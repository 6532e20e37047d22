// Stand-in for the service server, which is not part of this code. Objects are registered under a
// service name, and Execute answers the client's commands the way the server does, by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;
using DynamicClient;

/// <summary>
/// Represents Service Host
/// </summary>
public class ServiceHost
{
    [ThreadStatic]
    private static IDictionary<string, object> _requestdata;
    [ThreadStatic]
    private static IDictionary<string, object> _responsedata;

    private Dictionary<string, object> _services = new Dictionary<string, object>();

    /// <summary>
    /// Gets the calling client's data, during a call
    /// </summary>
    public static IDictionary<string, object> RequestData { get { return _requestdata; } }

    /// <summary>
    /// Gets the data sent back to the calling client, during a call
    /// </summary>
    public static IDictionary<string, object> ResponseData { get { return _responsedata; } }

    /// <summary>
    /// Register Service Object
    /// </summary>
    public void Register(string name, object service)
    {
        _services[name] = service;
    }

    /// <summary>
    /// Execute Command
    /// </summary>
    public byte[] Execute(string command, byte[] data)
    {
        if (command == "GenerateMetaData") return SerializeHelper.Serialize(GenerateMetaData());
        if (command == "InvokeServiceMember") return SerializeHelper.Serialize(InvokeServiceMember((ServiceRequest)SerializeHelper.Deserialize(data)));
        throw new ArgumentException("Unknown command : " + command);
    }

    /// <summary>
    /// Service name -> member name -> ArgCount, for each public instance method that the service's class declares
    /// </summary>
    private Dictionary<string, object> GenerateMetaData()
    {
        Dictionary<string, object> meta = new Dictionary<string, object>();
        foreach (var svc in _services)
        {
            Dictionary<string, object> members = new Dictionary<string, object>();
            foreach (MethodInfo method in svc.Value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                members[method.Name] = new Dictionary<string, object> { { "ArgCount", method.GetParameters().Length } };
            }
            meta[svc.Key] = members;
        }
        return meta;
    }

    /// <summary>
    /// Invoke the requested member, answering its return value or its exception, and the response data
    /// </summary>
    private Dictionary<string, object> InvokeServiceMember(ServiceRequest req)
    {
        Dictionary<string, object> r = new Dictionary<string, object>();
        _requestdata = req.RequestData ?? new Dictionary<string, object>();
        _responsedata = new Dictionary<string, object>();
        try
        {
            object svc;
            if (!_services.TryGetValue(req.Service, out svc)) throw new ArgumentException("Unknown service : " + req.Service);
            MethodInfo method = svc.GetType().GetMethod(req.Member);
            if (method == null) throw new MissingMethodException(req.Service, req.Member);
            r["ReturnValue"] = method.Invoke(svc, req.Arguments);
        }
        catch (Exception x)
        {
            if (x is TargetInvocationException) x = x.InnerException;
            r["Exception"] = x.Message;
            r["ExceptionType"] = x.GetType().FullName;
            r["ExceptionTrace"] = x.StackTrace;
        }
        r["ResponseData"] = _responsedata;
        _requestdata = null;
        _responsedata = null;
        return r;
    }
}
