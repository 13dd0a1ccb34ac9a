/*
 * Wraps an exception as event data that handlers read through the public Ex field.
 */
using System;

namespace Jaltelio.Common.Utils.Logging.EventArguments
{
    [Serializable]
    public class ExceptionEventArgs : EventArgs
    {
        public Exception Ex;

        public ExceptionEventArgs(Exception ex)
        {
            Ex = ex;
        }
    }
}
