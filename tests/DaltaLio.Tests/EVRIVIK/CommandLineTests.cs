using System;
using EVRIVIK.Common;
using EVRIVIK.Common.CmdLine;
using Xunit;

namespace DaltaLio.Tests.EVRIVIK
{
    public class CommandLineTests : IDisposable
    {
        private class FixedArgs : ICommandEnvironment
        {
            public string[] Args;
            public string CommandLine { get { return string.Join(" ", Args); } }
            public string[] GetCommandLineArgs() { return Args; }
            public string Program { get { return Args[0]; } }
        }

        public class Options : ConsoleApplication.BaseOptions<Options>
        {
            [CommandLineParameter(Description = "Profile to run", Command = "P")]
            public string Profile { get; set; }
        }

        private readonly ICommandEnvironment m_Saved = CommandLine.Environment;

        public void Dispose()
        {
            CommandLine.Environment = m_Saved;
        }

        private static void SetArgs(params string[] args)
        {
            CommandLine.Environment = new FixedArgs { Args = args };
        }

        [Fact]
        public void ParseCommandLine_FillsSwitchesAndDefaults()
        {
            SetArgs("loader.exe", "/P:weekly.xml", "-X");
            Options options = ConsoleApplication.BaseOptions.ParseCommandLine<Options>();

            Assert.Equal("weekly.xml", options.Profile);
            Assert.True(options.DebugMode);
            Assert.True(options.StopOnException);
            Assert.True(options.IsSupplied(o => o.Profile));
            Assert.False(options.IsSupplied(o => o.StopOnException));
            Assert.Same(options, Options.Current);
        }

        [Fact]
        public void ParseCommandLine_HelpAndUnknownSwitchesThrowWithUsage()
        {
            SetArgs("loader.exe", "/H");
            var help = Assert.Throws<CommandLineHelpException>(() => ConsoleApplication.BaseOptions.ParseCommandLine<Options>());
            Assert.Contains("/P:<Profile>", help.ArgumentHelp.GetHelpText(80, 4));

            SetArgs("loader.exe", "/Q");
            var ex = Assert.Throws<CommandLineException>(() => ConsoleApplication.BaseOptions.ParseCommandLine<Options>());
            Assert.Equal("Unknown argument: /Q", ex.ArgumentHelp.Message);
        }
    }
}
