/*
 * Appends each exception to error.log in the application's base directory, with a local timestamp
 * in front of the exception's full text.
 */
using System;
using System.IO;

class Logger
{
    public static void ProcessThreadException(Exception x)
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + x.ToString() + Environment.NewLine);
    }
}
