/*
 * Drives ServiceObject through HostServiceManager against an in-process ServiceHost that registers
 * one Greeter service. The tests check several things: metadata is fetched once per manager,
 * unknown names are refused, client and server data travel with a call, and argument and return
 * converters are applied. They also check that remote failures come back as ServiceException and
 * that the Begin/End pair hands its callback to a synchronizer.
 */
using System;
using System.ComponentModel;
using System.Threading;
using DynamicClient;
using Xunit;

public class ServiceTests
{
    /// <summary>
    /// Counts each GenerateMetaData command that passes through ExecuteService, so a test can see
    /// how often the manager asks the host for metadata.
    /// </summary>
    private class TestManager : HostServiceManager
    {
        public int MetaDataCalls;

        public TestManager() : base(NewHost()) { }

        public override byte[] ExecuteService(string command, byte[] data)
        {
            if (command == "GenerateMetaData") MetaDataCalls++;
            return base.ExecuteService(command, data);
        }
    }

    private class ConvertingManager : TestManager
    {
        /// <summary>
        /// "  hi  " becomes "hi" before the call, and a result of "HI!" comes back as "[HI!]".
        /// </summary>
        public override object ConvertArgument(object obj) { return obj.ToString().Trim(); }
        public override object ConvertReturnValue(object obj) { return "[" + obj + "]"; }
    }

    /// <summary>
    /// Synchronizer that records the callbacks handed to it and runs them
    /// </summary>
    private class RecordingSynchronizer : ISynchronizeInvoke
    {
        /// <summary>
        /// Holds the last callback so a test can check that the exact delegate passed to
        /// BeginInvoke reached the synchronizer.
        /// </summary>
        public Delegate Handed;

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            Handed = method;
            // Runs the callback at once on the calling thread and returns no async result.
            method.DynamicInvoke(args);
            return null;
        }

        /// <summary>
        /// EndInvoke and Invoke throw, so the test fails if ServiceObject uses anything but
        /// BeginInvoke on the synchronizer.
        /// </summary>
        public object EndInvoke(IAsyncResult result) { throw new NotSupportedException(); }
        public object Invoke(Delegate method, object[] args) { throw new NotSupportedException(); }
        /// <summary>
        /// Always reporting true means the callback is always marshalled rather than called
        /// directly.
        /// </summary>
        public bool InvokeRequired { get { return true; } }
    }

    private static ServiceHost NewHost()
    {
        ServiceHost host = new ServiceHost();
        host.Register("Greeter", new Greeter());
        return host;
    }

    private static ServiceObject NewGreeter()
    {
        ServiceObject svc = new TestManager().CreateService("Greeter");
        // The greeting tests expect this client value to reach the server with every call.
        svc.ClientData["Client"] = "test";
        return svc;
    }

    [Fact]
    public void CreateServiceFetchesMetaDataOnceAndRejectsUnknownNames()
    {
        TestManager mgr = new TestManager();
        mgr.CreateService("Greeter");
        mgr.CreateService("Greeter");

        // The metadata count is checked after this, so asking for an unknown name must not fetch
        // metadata again.
        Exception x = Assert.Throws<Exception>(() => mgr.CreateService("Nope"));

        Assert.Equal("Invalid service : Nope", x.Message);
        Assert.Equal(1, mgr.MetaDataCalls);
    }

    [Fact]
    public void InvokeMemberCarriesClientDataAndServerData()
    {
        ServiceObject svc = NewGreeter();

        Assert.Equal("Hello, Ann! (asked by test)", svc.InvokeMember("Greet", "Hello", "Ann"));
        // ServerData is only filled in from the reply, so it is read after InvokeMember returns.
        Assert.Equal("Ann", svc.ServerData["Greeted"]);
        Assert.Equal("Ann", svc.GetServerData("Greeted"));
    }

    [Fact]
    public void InvokeMemberAppliesConverters()
    {
        ServiceObject svc = new ConvertingManager().CreateService("Greeter");

        Assert.Equal("[HI!]", svc.InvokeMember("Shout", "  hi  "));
    }

    [Fact]
    public void FailingMemberThrowsServiceException()
    {
        ServiceException x = Assert.Throws<ServiceException>(() => NewGreeter().InvokeMember("Shout", ""));

        Assert.Equal("System.ApplicationException", x.TypeName);
        Assert.Equal("Nothing to shout", x.Message);
        // The trace is the server's stack, so it names the member that threw.
        Assert.Contains("Greeter.Shout", x.ServerTrace);
    }

    [Fact]
    public void BeginInvokeCallsBackWithStateAndEndInvokeGivesResult()
    {
        ServiceObject svc = NewGreeter();
        ManualResetEvent done = new ManualResetEvent(false);
        object state = null;

        IAsyncResult ar = svc.BeginInvoke("Shout", new object[] { "hi" }, r => { state = r.AsyncState; done.Set(); }, "my state");

        // The callback may run after EndInvoke has returned, so the wait for it comes afterwards.
        Assert.Equal("HI!", svc.EndInvoke(ar));
        Assert.True(done.WaitOne(5000));
        Assert.Equal("my state", state);
    }

    [Fact]
    public void FailedBeginInvokeThrowsAtEndInvoke()
    {
        ServiceObject svc = NewGreeter();

        IAsyncResult ar = svc.BeginInvoke("Shout", new object[] { "" }, null, null);

        // EndInvoke throws a plain Exception that has the same message and carries the
        // ServiceException as InnerException.
        Exception x = Assert.Throws<Exception>(() => svc.EndInvoke(ar));
        Assert.IsType<ServiceException>(x.InnerException);
        Assert.Equal("Nothing to shout", x.Message);
    }

    [Fact]
    public void BeginInvokeHandsCallbackToSynchronizer()
    {
        ServiceObject svc = NewGreeter();
        RecordingSynchronizer sync = new RecordingSynchronizer();
        ManualResetEvent done = new ManualResetEvent(false);
        AsyncCallback callback = r => done.Set();

        IAsyncResult ar = svc.BeginInvoke(sync, "Shout", new object[] { "hi" }, callback);

        Assert.True(done.WaitOne(5000));
        Assert.Same(callback, sync.Handed);
        Assert.Equal("HI!", svc.EndInvoke(ar));
    }
}
