/*
 * Marks a class with a title, description, program name and ExpandEnums flag for command-line
 * handling. Get returns the first such attribute on a member, or null when it has none.
 */
using System;
using System.Linq;
using System.Reflection;

namespace EVRIVIK.Common.CmdLine
{
    [AttributeUsage(AttributeTargets.Class)]
	public class CommandLineArgumentsAttribute : Attribute
	{
        public string Title { get; set; }
        public string Description { get; set; }
        public string Program { get; set; }
        public bool ExpandEnums { get; set; }

		public static CommandLineArgumentsAttribute Get(MemberInfo member)
		{
			return Attribute
				.GetCustomAttributes(member, typeof(CommandLineArgumentsAttribute))
				.Cast<CommandLineArgumentsAttribute>()
				.FirstOrDefault();
		}
	}
}
