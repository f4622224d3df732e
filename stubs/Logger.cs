// Stand-in for the programmer host's SDK: the log, written to the console.
using System;

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        public void Info(string message, params object[] args)
        {
            Console.WriteLine(args.Length == 0 ? message : string.Format(message, args));
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger();
        }
    }
}
