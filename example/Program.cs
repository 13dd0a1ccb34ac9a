using System;
using System.Linq;
using Jaltelio.Common.Utils.Logging.EventArguments;
using NLog;

namespace Jaltelio.Common.Utils.Logging.Example
{
    /// <summary>
    /// A component that reports through events and leaves the logging to its subscribers.
    /// </summary>
    public class Reporter : ILoggable
    {
        public event EventHandler<LogEventArgs> Log;
        public event EventHandler<ExceptionEventArgs> LogError;

        public void WriteToLog(string message)
        {
            Log?.Invoke(this, new LogEventArgs(message));
        }

        public void WriteToErrorLog(Exception exception)
        {
            LogError?.Invoke(this, new ExceptionEventArgs(exception));
        }
    }

    public static class Program
    {
        /// <summary>
        /// Writes the message to the slot logger of each ident and prints where it landed.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Jaltelio.Common.Utils.Logging.Example <message> <ident> [<ident> ...]");
                return 1;
            }

            foreach (string ident in args.Skip(1))
            {
                ILogger logger = NLogHelper.CreateOrGetMultiLogger(ident);
                Reporter reporter = new Reporter();
                reporter.Log += (sender, e) => logger.Info(e.Text);
                reporter.LogError += (sender, e) => logger.Error(e.Ex);
                reporter.WriteToLog(args[0]);
                Console.WriteLine(ident + " " + NLogHelper.GetPath(logger));
            }
            return 0;
        }
    }
}
