/*
 * Logs a DbCommand at DebugSQL level, written from inside a using block. At DebugUltra level it
 * writes a begin entry and starts a timer; Dispose then stops the timer and writes a completion
 * entry with the elapsed time. At lower levels only one entry is written. With no channel, or when
 * DebugSQL does not pass, nothing is logged.
 */
using System;
using System.Data.Common;
using System.Runtime.CompilerServices;
using EVRIVIK.Logging;

using EVRIVIK.Instrumentation;
using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
	public class DbCallLog : System.IDisposable
	{

    private LoggingChannel m_Channel;
    private string m_LoggingCategory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static DbCallLog Log(LoggingChannel channel, string category, DbCommand cmd)
    {
      return new DbCallLog(channel, category, cmd, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static DbCallLog Trace(LoggingChannel channel, string category, DbCommand cmd, bool wrapCall = true)
    {
      return new DbCallLog(channel, category, cmd, wrapCall);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public DbCallLog(LoggingChannel channel, string loggingCategory, DbCommand cmd, bool wrapCall)
    {
      m_LoggingCategory = loggingCategory;
      m_Channel = channel;

      if (m_Channel == null)
        return;

      if (!m_Channel.PassLogging(LoggingLevel.DebugSQL))
        return;

      // Below DebugUltra level the command is logged once, with no begin/complete pair and no timer.
      if (!m_Channel.PassLogging(LoggingLevel.DebugUltra))
        wrapCall = false;

      // NoInlining on these members keeps their frames on the stack, so the walk skips them and
      // reaches the caller outside this namespace.
      m_Method = StackTraceAssistant.GetCallerOutsideOfNamespace(this.GetType(), 0).Signature();

      m_Channel.Write(LoggingLevel.DebugSQL, m_LoggingCategory, m_Method + (wrapCall ? " - Begin statement" : ""),
        delegate(LoggingChannel.Buffer buffer)
        {
          buffer.SetEncrypted(false);

          buffer.AppendDbCommand(cmd);
        });

      if (!wrapCall)
      {
        // Clearing the name tells Dispose not to write a completion entry.
        m_Method = "";
        return;
      }

      m_ET = new ElapsedTime(false);
      m_ET.Start();
    }

    public void Dispose()
    {
      if (m_Channel == null)
        return;

      if (m_ET != null)
        m_ET.Stop();

      if (m_Method.IsNotEmpty())
      {
        m_Channel.Write(LoggingLevel.DebugSQL, m_LoggingCategory,
          m_Method + " - Statement completed",
          String.Format("Execution time: {0}", m_ET.Time.AssistedObjectValue().DisplayedAsFloatingTime));

        // Set to null so that a second Dispose writes nothing.
        m_Method = null;
      }
    }

    #region Fields

    ElapsedTime m_ET;
    string m_Method;

    #endregion
	}
}
