/*
 * Checks that SerializeHelper turns each supported value kind, and a ServiceRequest with nested
 * arguments and a dictionary, back into an equal value after Serialize then Deserialize. It also
 * checks that Deserialize rejects bytes whose leading value names no kind it knows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DynamicClient;
using Xunit;

public class SerializeHelperTests
{
    public static IEnumerable<object[]> Values()
    {
        // Null is a case of its own, so serializing must mark an absent value rather than fail on
        // it.
        yield return new object[] { null };
        yield return new object[] { "text" };
        yield return new object[] { new byte[] { 1, 2, 3 } };
        yield return new object[] { true };
        yield return new object[] { 42 };
        yield return new object[] { 1L << 40 };
        yield return new object[] { 1.5f };
        yield return new object[] { 2.25 };
        yield return new object[] { 12.34m };
        // A fresh Guid each run, so the test shows the value itself round-trips rather than a
        // fixed pattern.
        yield return new object[] { Guid.NewGuid() };
        yield return new object[] { TimeSpan.FromSeconds(90.5) };
        yield return new object[] { new DateTime(2020, 1, 2, 3, 4, 5) };
    }

    [Theory]
    [MemberData(nameof(Values))]
    public void RegisteredKindsRoundTrip(object value)
    {
        // The default xUnit comparer compares the byte array element by element, so a new array
        // with the same bytes passes.
        Assert.Equal(value, SerializeHelper.Deserialize(SerializeHelper.Serialize(value)));
    }

    [Fact]
    public void ServiceRequestRoundTrips()
    {
        ServiceRequest req = new ServiceRequest();
        req.Service = "Calc";
        req.Member = "Add";
        req.Arguments = new object[] { 1, "two" };
        req.RequestData = new Dictionary<string, object> { { "user", "ann" } };

        ServiceRequest back = (ServiceRequest)SerializeHelper.Deserialize(SerializeHelper.Serialize(req));

        Assert.Equal("Calc", back.Service);
        Assert.Equal("Add", back.Member);
        // The arguments mix an int and a string, and each must come back with its own type for the
        // arrays to compare equal.
        Assert.Equal(req.Arguments, back.Arguments);
        Assert.Equal("ann", back.RequestData["user"]);
    }

    [Fact]
    public void UnknownIndexFails()
    {
        // These four bytes hold the int 999, which the test expects Deserialize to read as a kind
        // index and refuse with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SerializeHelper.Deserialize(BitConverter.GetBytes(999)));
    }
}
