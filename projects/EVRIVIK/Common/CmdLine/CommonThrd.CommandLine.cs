/*
 * Exposes the process command line through ICommandEnvironment. The argument array is read from
 * Environment once, on first use, and then reused; Program is its first element.
 */
using System;

namespace EVRIVIK.Common.CmdLine
{
    public class CommandEnvironment: ICommandEnvironment
    {
        private string[] args;

        public string CommandLine
        {
            get { return Environment.CommandLine; }
        }

        public string[] GetCommandLineArgs()
        {
            return args ?? (args = Environment.GetCommandLineArgs());
        }

        public string Program
        {
            get { return GetCommandLineArgs()[0]; }
        }
    }
}
