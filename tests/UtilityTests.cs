/*
 * Checks Utility's non-UI helpers. These are dictionary string reads, loose boolean parsing,
 * symmetric encryption of text and bytes under a key string, SHA-1 hashing with byte comparison,
 * and RSA encryption with an XML public key. The last test checks that Logger appends a dated
 * entry for a thread exception to error.log beside the binaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class UtilityTests
{
    [Fact]
    public void GetStringReadsValuesAndNulls()
    {
        Dictionary<string, object> dict = new Dictionary<string, object> { { "n", 5 }, { "none", null } };

        Assert.Equal("5", dict.GetString("n"));
        Assert.Null(dict.GetString("none"));
        // A missing key gives null like a null value does, rather than throwing.
        Assert.Null(dict.GetString("missing"));
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData("1", true)]
    [InlineData("On", true)]
    [InlineData("ok", true)]
    [InlineData("YES", true)]
    [InlineData("True", true)]
    [InlineData("no", false)]
    [InlineData(null, false)]
    public void ConvertToBooleanAcceptsBoolsAndWords(object value, bool expected)
    {
        Assert.Equal(expected, Utility.ConvertToBoolean(value));
    }

    [Fact]
    public void EncryptRoundTripsOnlyWithItsKey()
    {
        // The text has non-ASCII characters and spans several cipher blocks, so encoding and
        // padding are both exercised.
        string text = "Grüße, a text longer than one cipher block, " + new string('x', 100);
        byte[] data = { 0, 1, 2, 250, 251, 252, 9, 8, 7 };

        byte[] sealedText = Utility.Encrypt(text, "secret key");
        string other;
        try
        {
            // A wrong key may fail on padding or may decrypt to other text, and the test accepts
            // either.
            other = Utility.Decrypt(sealedText, "other key");
        }
        catch (CryptographicException)
        {
            other = null;
        }

        Assert.Equal(text, Utility.Decrypt(sealedText, "secret key"));
        Assert.NotEqual(text, other);
        // The byte overloads must carry values above 127 unchanged.
        Assert.Equal(data, Utility.DecryptData(Utility.Encrypt(data, "secret key"), "secret key"));
    }

    [Fact]
    public void SHA1HashesAndBytesEqualsCompares()
    {
        byte[] hash = Utility.SHA1("abc");

        Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", BitConverter.ToString(hash).Replace("-", "").ToLower());
        Assert.True(Utility.BytesEquals(hash, Utility.SHA1("abc")));
        Assert.False(Utility.BytesEquals(hash, Utility.SHA1("abd")));
        // Arrays of different lengths compare unequal.
        Assert.False(Utility.BytesEquals(hash, new byte[3]));
    }

    [Fact]
    public void RSAEncryptUsesThePublicKey()
    {
        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024);
        byte[] data = Encoding.UTF8.GetBytes("for the key's owner");

        // Only the public half of the key is passed, as XML.
        byte[] sealedData = Utility.RSAEncrypt(data, rsa.ToXmlString(false));

        // The false argument selects PKCS#1 v1.5 padding rather than OAEP, so RSAEncrypt must use
        // the same.
        Assert.Equal(data, rsa.Decrypt(sealedData, false));
    }

    [Fact]
    public void ProcessThreadExceptionAppendsToErrorLog()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log");
        bool existed = File.Exists(path);
        // The length before the call marks where the new entry starts, so older log content is
        // skipped.
        long before = existed ? new FileInfo(path).Length : 0;
        Exception x = new InvalidOperationException("thread failed");

        Logger.ProcessThreadException(x);

        string entry = File.ReadAllText(path).Substring((int)before);
        // The log is deleted only if this test created it, so an existing log is left in place.
        if (!existed) File.Delete(path);
        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), entry);
        Assert.Contains(x.ToString(), entry);
    }
}
