/*
 * Exposes the command line, its arguments and a program name through an interface.
 */
namespace EVRIVIK.Common.CmdLine
{
    public interface ICommandEnvironment
    {
        string CommandLine { get; }
        string[] GetCommandLineArgs();
        string Program { get; }
    }
}
