/*
 * Declares events carrying text or exception data, plus methods that take a message or an
 * exception to log.
 */
using System;
using Jaltelio.Common.Utils.Logging.EventArguments;

namespace Jaltelio.Common.Utils.Logging
{
    public interface ILoggable
    {
        event EventHandler<LogEventArgs> Log;
        event EventHandler<ExceptionEventArgs> LogError;
        void WriteToLog(string message);
        void WriteToErrorLog(Exception exception);
    }
}
