/*
 * Wraps a text message as event data that handlers read through the public Text field.
 */
using System;

namespace Jaltelio.Common.Utils.Logging.EventArguments
{
    [Serializable]
    public class LogEventArgs : EventArgs
    {
        public string Text;

        public LogEventArgs(string text)
        {
            Text = text;
        }
    }
}
