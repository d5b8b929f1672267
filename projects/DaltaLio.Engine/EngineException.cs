/*
 * Application exception carrying a message and, optionally, the exception that caused it.
 */
using System;

namespace DaltaLio.Engine
{
    public class EngineException : ApplicationException
    {
        public EngineException(string message, Exception e) : base(message, e)
        {
        }

        public EngineException(string message) : base(message)
        {
        }
    }

}
