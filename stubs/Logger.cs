// Stand-in for the host program's logger (DataIO.Logger): writes each line to the console.
using System;

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        public void Info(string format, params object[] args)
        {
            Console.WriteLine(args.Length == 0 ? format : string.Format(format, args));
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
