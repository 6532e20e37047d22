/*
 * Helper routines for a Windows Forms client. They include extension methods that run work on the
 * UI thread, one-shot timers, message boxes and child dialogs, and a lenient boolean parse. There
 * are also crypto helpers: TripleDES with a key and IV built from a text key by Override, SHA1,
 * byte comparison and RSA encryption. Encrypt and Decrypt pair up as long as both sides pass the
 * same text key to CreateTDES.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Xml.Serialization;

static class Utility
{
    /// <summary>
    /// Gets Value as String From Dictionary
    /// </summary>
    public static string GetString(this Dictionary<string, object> dict, string key)
    {
        object val;
        if (dict.TryGetValue(key, out val))
        {
            // A missing key and a stored null both give null. Other values give their ToString
            // text.
            return (val != null) ? val.ToString() : null;
        }
        return null;
    }

    /// <summary>
    /// Invoke on Window Thread
    /// </summary>
    public static void SafeInvoke(this Control owner, System.Threading.ThreadStart action)
    {
        if (owner.IsDisposed) return;
        // Control.Invoke blocks the calling thread until the action has run on the control's
        // thread.
        owner.Invoke((System.Threading.ThreadStart)delegate ()
        {
            try
            {
                action();
            }
            catch (Exception x)
            {
                // Any exception from the action is shown in a message box on the UI thread and is
                // not passed back to the caller.
                MessageBox.Show(x.Message);
            }
        });
    }

    /// <summary>
    /// Set Time out for run function
    /// </summary>
    public static void SetTimeout(this Control owner, int ms, System.Threading.ThreadStart func)
    {
        Timer timer = new Timer();
        // A Windows Forms timer ticks on the UI thread. Disposing it in the first tick makes it
        // fire only once.
        timer.Tick += delegate (object sender, EventArgs e)
        {
            timer.Dispose();
            if (owner.IsDisposed) return;
            func();
        };
        timer.Interval = ms;
        timer.Start();
    }

    /// <summary>
    /// Shows Yield State
    /// </summary>
    public static void SetYield(this Control owner, System.Threading.ThreadStart func)
    {
        // A 1 ms one-shot timer runs func after the current message handling returns, not inline.
        SetTimeout(owner, 1, func);
    }

    /// <summary>
    /// Show Message
    /// </summary>
    public static void Alert(this Control owner, object message)
    {
        Control dialog = owner.FindForm();
        if (dialog == null) dialog = owner;
        // The message box is owned by the containing form when there is one, and uses that form's
        // caption as its title.
        MessageBox.Show(dialog, Convert.ToString(message), dialog.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }

    /// <summary>
    /// Show Message
    /// </summary>
    public static void Alert(this Control owner, object message, string title)
    {
        Control dialog = owner.FindForm();
        if (dialog == null) dialog = owner;
        MessageBox.Show(dialog, Convert.ToString(message), title, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }

    /// <summary>
    /// Show Confirm Dialog
    /// </summary>
    public static bool Confirm(this Control owner, string message)
    {
        Control dialog = owner.FindForm();
        if (dialog == null) dialog = owner;
        // The second button (Cancel) is the default, so pressing Enter declines. Only an explicit
        // OK returns true.
        return MessageBox.Show(dialog, message, dialog.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.OK;
    }

    /// <summary>
    /// Shows Child Dialog
    /// </summary>
    public static DialogResult ShowChildDialog(this Form dialog, Control owner)
    {
        // The dialog takes the owner form's icon and centers on it. Without a form, the icon is
        // left as it is.
        var form = owner.FindForm();
        dialog.ShowInTaskbar = false;
        dialog.StartPosition = FormStartPosition.CenterParent;
        if (form != null) dialog.Icon = form.Icon;
        return dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Set Time out for run handler
    /// </summary>
    public static void SetTimeout(int ms, EventHandler handler)
    {
        Timer timer = new Timer();
        timer.Tick += delegate (object sender, EventArgs e)
        {
            timer.Dispose();
            // The handler is called with null sender and null event args.
            handler(null, null);
        };
        timer.Interval = ms;
        timer.Start();
    }

    /// <summary>
    /// Convert to Boolean Value
    /// </summary>
    public static bool ConvertToBoolean(object obj)
    {
        if (obj == null) return false;
        if (obj is bool) return (bool)obj;
        string valstr = obj.ToString().ToLower();
        // Case is ignored after ToString. For example, "Yes" and the integer 1 give true, while
        // "no", 2 and "" give false.
        if (valstr == "1" || valstr == "on" || valstr == "ok" || valstr == "yes" || valstr == "true") return true;
        return false;
    }

    /// <summary>
    /// Show Exception
    /// </summary>
    public static void ShowException(Control ctrl, Exception error)
    {
        ShowException(ctrl, error, "Error");
    }
    /// <summary>
    /// Show Exception
    /// </summary>
    public static void ShowException(Control ctrl, Exception error, string title)
    {
        String errmsg = error.ToString();
        DynamicClient.ServiceException svcex = error as DynamicClient.ServiceException;
        // Application errors from the server show only their message. Every other exception shows
        // its full ToString, including server and client traces.
        if (svcex != null && svcex.TypeName == "System.ApplicationException") errmsg = svcex.Message;
        MessageBox.Show(ctrl, errmsg, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Encrypt Text
    /// </summary>
    public static byte[] Encrypt(string strdat, string strkey)
    {
        return Encrypt(Encoding.UTF8.GetBytes(strdat), strkey);
    }

    /// <summary>
    /// Encrypt Data
    /// </summary>
    public static byte[] Encrypt(byte[] bsdat, string strkey)
    {
        // The MemoryStream is kept outside the using blocks so ToArray can read it after the
        // CryptoStream is disposed.
        MemoryStream ms = new MemoryStream();
        using (var des = CreateTDES(strkey))
        using (var enc = des.CreateEncryptor())
        using (CryptoStream cs = new CryptoStream(ms, enc, CryptoStreamMode.Write))
        {
            cs.Write(bsdat, 0, bsdat.Length);
            // FlushFinalBlock writes the final padded block. Without it, the last partial block
            // would be lost.
            cs.FlushFinalBlock();
        }
        return ms.ToArray();
    }
    /// <summary>
    /// Decrypt Data
    /// </summary>
    public static string Decrypt(byte[] srcdat, string strkey)
    {
        // Ciphertext is at least as long as the padded plaintext, so a buffer of twice its length
        // has room for all of the output.
        byte[] buf = new byte[srcdat.Length * 2];
        int cnt;

        using (var des = CreateTDES(strkey))
        using (var enc = des.CreateDecryptor())
        using (CryptoStream cs = new CryptoStream(new MemoryStream(srcdat), enc, CryptoStreamMode.Read))
        {
            // cnt is the number of decrypted bytes that this read returned, and only those bytes
            // are decoded.
            cnt = cs.Read(buf, 0, buf.Length);
        }
        return Encoding.UTF8.GetString(buf, 0, cnt);
    }
    /// <summary>
    /// Decrypt Data
    /// </summary>
    public static byte[] DecryptData(byte[] srcdat, string strkey)
    {
        byte[] buf = new byte[srcdat.Length * 2];
        int cnt;

        using (var des = CreateTDES(strkey))
        using (var enc = des.CreateDecryptor())
        using (CryptoStream cs = new CryptoStream(new MemoryStream(srcdat), enc, CryptoStreamMode.Read))
        {
            cnt = cs.Read(buf, 0, buf.Length);
        }
        // Copies exactly cnt bytes, so the result has no unused tail from the oversized buffer.
        byte[] destdat = new byte[cnt];
        Buffer.BlockCopy(buf, 0, destdat, 0, cnt);
        return destdat;
    }

    /// <summary>
    /// Create TDES Algorithm 
    /// </summary>
    public static TripleDES CreateTDES(string strkey)
    {
        byte[] keybuf = Encoding.UTF8.GetBytes(strkey);

        // The provider's generated Key and IV are read only for their lengths, because Override
        // replaces every byte. The same strkey therefore always gives the same key and IV.
        var des = new TripleDESCryptoServiceProvider();
        var key = des.Key;
        var iv = des.IV;
        // Key and IV are both derived from the same text, each with its own XOR mask.
        Override(keybuf, key, 0xF0);
        Override(keybuf, iv, 0x0F);
        des.Key = key;
        des.IV = iv;
        return des;
    }

    /// <summary>
    /// Override data
    /// </summary>
    public static void Override(byte[] src, byte[] dst, byte mask)
    {
        // Loops over the longer of the two arrays, so every src byte is used and every dst byte is
        // written.
        int i, cnt = Math.Max(src.Length, dst.Length);
        for (i = 0; i < cnt; i++)
        {
            // src repeats when it is shorter than dst. For example, with 2 source bytes and 4
            // destination bytes, index 2 reuses src[0].
            byte sdat = src[i % src.Length];
            sdat ^= mask;
            if (i < dst.Length)
            {
                // The first pass writes each dst byte as the masked source byte minus its index,
                // so the earlier contents of dst are never used.
                dst[i] = (byte)(sdat - i);
            }
            else
            {
                // Extra source bytes are folded back into dst. For example, with src of 3 bytes
                // and dst of 2, at index 2 dst[0] becomes (dst[0] - 2) XOR (src[2] ^ mask).
                byte val = (byte)(dst[i % dst.Length] - i);
                val ^= sdat;
                dst[i % dst.Length] = val;
            }
        }
    }

    /// <summary>
    /// Calc SHA1 Hash
    /// </summary>
    public static byte[] SHA1(string data)
    {
        using (SHA1CryptoServiceProvider x = new SHA1CryptoServiceProvider())
        {
            // Hashes the UTF-8 bytes of the text, and SHA-1 always gives 20 bytes.
            return x.ComputeHash(Encoding.UTF8.GetBytes(data));
        }
    }

    /// <summary>
    /// Bytes Equals
    /// </summary>
    public static bool BytesEquals(byte[] d1, byte[] d2)
    {
        // Arrays of different lengths are unequal right away. Otherwise the loop returns false at
        // the first differing byte.
        if (d1.Length != d2.Length) return false;
        for (int i = 0; i < d1.Length; i++)
        {
            if (d1[i] != d2[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// RSA Encrypt
    /// </summary>
    public static byte[] RSAEncrypt(byte[] data, string rsakey)
    {
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(rsakey);
            // rsakey is an XML key string. Passing false selects PKCS#1 v1.5 padding rather than
            // OAEP.
            return rsa.Encrypt(data, false);
        }
    }
}
