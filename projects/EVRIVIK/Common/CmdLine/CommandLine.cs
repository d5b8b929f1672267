using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace EVRIVIK.Common.CmdLine
{
    /// <summary>
    /// Marks an options property as a command-line switch, given as /Command, /Command:value or
    /// -Command=value; the property name works as the switch too.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CommandLineParameterAttribute : Attribute
    {
        public string Command { get; set; }
        public string Description { get; set; }
        public object Default { get; set; }
        public bool IsHelp { get; set; }
    }

    /// <summary>
    /// Parses the arguments of the command environment into an options object.
    /// </summary>
    public static class CommandLine
    {
        public static ICommandEnvironment Environment = new CommandEnvironment();

        private static HashSet<string> s_Supplied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True when the last Parse found a switch for the property of that name.
        /// </summary>
        public static bool IsArgumentSupplied(string property)
        {
            return s_Supplied.Contains(property);
        }

        internal static IEnumerable<PropertyInfo> Parameters(Type tp)
        {
            return tp.GetProperties().Where(pi => pi.GetAttribute<CommandLineParameterAttribute>(true) != null);
        }

        /// <summary>
        /// Defaults are applied first; a switch without a value sets a bool property to true.
        /// </summary>
        public static T Parse<T>() where T : new()
        {
            T options = new T();
            var parameters = Parameters(typeof(T)).ToList();
            foreach (var pi in parameters)
            {
                object def = pi.GetAttribute<CommandLineParameterAttribute>(true).Default;
                if (def != null)
                    pi.SetValue(options, def.AssistedObjectValue().ToType(pi.PropertyType), null);
            }

            var supplied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string arg in Environment.GetCommandLineArgs().Skip(1))
            {
                if (arg.Length < 2 || (arg[0] != '/' && arg[0] != '-'))
                    throw new CommandLineException(new CommandArgumentHelp(typeof(T), "Unexpected argument: " + arg));
                string[] parts = arg.Substring(1).Split(new[] { ':', '=' }, 2);
                var pi = parameters.FirstOrDefault(p =>
                    parts[0].Equals(p.GetAttribute<CommandLineParameterAttribute>(true).Command ?? p.Name, StringComparison.OrdinalIgnoreCase)
                    || parts[0].Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                if (pi == null)
                    throw new CommandLineException(new CommandArgumentHelp(typeof(T), "Unknown argument: " + arg));
                if (pi.GetAttribute<CommandLineParameterAttribute>(true).IsHelp)
                    throw new CommandLineHelpException(new CommandArgumentHelp(typeof(T)));
                if (parts.Length == 1 && pi.PropertyType != typeof(bool))
                    throw new CommandLineException(new CommandArgumentHelp(pi, "A value is required: " + arg));
                try
                {
                    string value = parts.Length > 1 ? parts[1] : "true";
                    pi.SetValue(options, value.AssistedStringValue().ToType(pi.PropertyType), null);
                }
                catch (Exception ex)
                {
                    throw new CommandLineException(new CommandArgumentHelp(pi, "Invalid value: " + arg + " (" + ex.Message + ")"));
                }
                supplied.Add(pi.Name);
            }
            s_Supplied = supplied;
            return options;
        }
    }

    public class CommandLineException : Exception
    {
        public CommandLineException(CommandArgumentHelp help) : base(help.Message)
        {
            ArgumentHelp = help;
        }

        public CommandArgumentHelp ArgumentHelp { get; private set; }
    }

    /// <summary>
    /// Raised when the help switch is given; carries the usage of the options type.
    /// </summary>
    public class CommandLineHelpException : CommandLineException
    {
        public CommandLineHelpException(CommandArgumentHelp help) : base(help) { }
    }

    /// <summary>
    /// A message about the arguments and the usage text of the options type.
    /// </summary>
    public class CommandArgumentHelp
    {
        private Type m_Type;

        public CommandArgumentHelp(PropertyInfo pi, string message) : this(pi.ReflectedType, message) { }

        public CommandArgumentHelp(Type options, string message = null)
        {
            m_Type = options;
            CommandLineArgumentsAttribute info = CommandLineArgumentsAttribute.Get(options);
            Message = message ?? info?.Title ?? options.Name;
        }

        public string Message { get; private set; }

        /// <summary>
        /// One line per switch, with its description wrapped to width and indented by indent.
        /// </summary>
        public string GetHelpText(int width, int indent)
        {
            CommandLineArgumentsAttribute info = CommandLineArgumentsAttribute.Get(m_Type);
            StringBuilder sb = new StringBuilder();
            if (info != null && info.Description.IsNotEmpty())
                sb.AppendLine(info.Description);
            string program = (info != null && info.Program.IsNotEmpty()) ? info.Program : Path.GetFileName(CommandLine.Environment.Program);
            sb.AppendLine("Usage: " + program + " [options]");
            foreach (var pi in CommandLine.Parameters(m_Type))
            {
                var attr = pi.GetAttribute<CommandLineParameterAttribute>(true);
                string line = "/" + (attr.Command ?? pi.Name);
                if (pi.PropertyType != typeof(bool))
                    line += ":<" + ((info != null && info.ExpandEnums && pi.PropertyType.IsEnum)
                        ? string.Join("|", Enum.GetNames(pi.PropertyType)) : pi.Name) + ">";
                sb.AppendLine(line);
                string text = attr.Description + (attr.Default != null ? " (default: " + attr.Default + ")" : "");
                var wrapped = WordWrap.Split(new WordWrap.Request
                {
                    InputText = text,
                    Options = new WordWrap.Options { Mode = WordWrap.Mode.NotToExceed, Unit = WordWrap.Unit.Character, Limit = Math.Max(10, width - indent - 1) }
                });
                foreach (var sub in wrapped.Sublines)
                    sb.AppendLine(new string(' ', indent) + sub.Fragment);
            }
            return sb.ToString();
        }
    }
}
