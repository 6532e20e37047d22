using System;

class Logger
{
    public static void ProcessThreadException(Exception x)
    {
    }
}
