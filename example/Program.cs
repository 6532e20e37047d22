using System;
using DynamicClient;

/// <summary>
/// Sample service
/// </summary>
public class Greeter
{
    /// <summary>
    /// Greets a name on behalf of the calling client, and tells the client whom it greeted
    /// </summary>
    public string Greet(string greeting, string name)
    {
        ServiceHost.ResponseData["Greeted"] = name;
        return greeting + ", " + name + "! (asked by " + ServiceHost.RequestData["Client"] + ")";
    }

    /// <summary>
    /// Shouts a text, which must not be empty
    /// </summary>
    public string Shout(string text)
    {
        if (text == "") throw new ApplicationException("Nothing to shout");
        return text.ToUpper() + "!";
    }
}

/// <summary>
/// Service Manager that hands each call to a ServiceHost
/// </summary>
public class HostServiceManager : ServiceManager
{
    private ServiceHost _host;

    /// <summary>
    /// Constructor
    /// </summary>
    public HostServiceManager(ServiceHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Execute Service on the host
    /// </summary>
    public override byte[] ExecuteService(string command, byte[] data)
    {
        return _host.Execute(command, data);
    }
}

static class Program
{
    /// <summary>
    /// Usage: Example.exe SERVICE MEMBER [ARGUMENT...]
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: Example.exe SERVICE MEMBER [ARGUMENT...]");
            return 2;
        }
        ServiceHost host = new ServiceHost();
        host.Register("Greeter", new Greeter());
        try
        {
            ServiceObject svc = new HostServiceManager(host).CreateService(args[0]);
            svc.ClientData["Client"] = "example";
            object[] rest = new object[args.Length - 2];
            Array.Copy(args, 2, rest, 0, rest.Length);
            Console.WriteLine("ReturnValue: " + svc.InvokeMember(args[1], rest));
            foreach (var kv in svc.ServerData) Console.WriteLine("ServerData: " + kv.Key + " = " + kv.Value);
            return 0;
        }
        catch (ServiceException x)
        {
            Console.WriteLine("ServiceException: " + x.TypeName + " : " + x.Message);
        }
        catch (Exception x)
        {
            Console.WriteLine("Error: " + x.Message);
        }
        return 1;
    }
}
