using System;

namespace EVRIVIK.IO
{
    /// <summary>
    /// Console prompts of the console-program framework.
    /// </summary>
    public static class ConsoleIO
    {
        public static void PauseStatement()
        {
            Console.Write("Press any key to continue . . . ");
            Console.ReadKey(true);
            Console.WriteLine();
        }

        public static string ReadSingleLineInput()
        {
            return Console.ReadLine() ?? "";
        }

        /// <summary>
        /// Reads until end of input (Ctrl-Z on Windows, Ctrl-D elsewhere).
        /// </summary>
        public static string ReadMultiLineInput()
        {
            return Console.In.ReadToEnd();
        }
    }
}
