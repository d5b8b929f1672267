using System;

namespace EVRIVIK.Logging.Output
{
	/// <summary>
	/// Output Log that writes any log messages to a string buffer.
	/// </summary>
	public class StringLog : Log
	{
		readonly StringBufferWriter m_sw;

		public StringLog(): base(new StringBufferWriter(), true)
		{
			m_sw = (StringBufferWriter)(m_OutputWriter);

			m_Type = LogType.SingleThreadedStringLog;
		}
				
		public string Buffer
		{
			get
			{
                // Flushes first, so the buffer includes messages still held by the base Log.
                Flush(true);
                return m_sw.Buffer;
			}
		}
	}
}
