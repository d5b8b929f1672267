using System;
using System.IO;
using log4net;
using log4net.Core;
using log4net.Layout.Pattern;
using log4net.Util;

namespace EVRIVIK.log4netEx
{
    /// <summary>
    /// Converter for the thread name in hexadecimal format 
    /// </summary>
    public sealed class HexPatternConverter : PatternLayoutConverter
    {
        /// <summary>
        /// Converts the thread name into a hexadecimal format
        /// </summary>
        /// <param name="writer">the writer object</param>
        /// <param name="loggingEvent">the event being logged</param>
        protected override void Convert(TextWriter writer, LoggingEvent loggingEvent)
        {
            long i;

            // log4net reports a managed thread id as a decimal string. Named threads fail the
            // parse and are written unchanged. 4660 becomes "0x00001234".
            if (long.TryParse(loggingEvent.ThreadName, out i))
            {
                writer.Write("0x" + i.ToString("X8"));
            }
            else
            {
                writer.Write(loggingEvent.ThreadName);
            }
        }
    }
}
