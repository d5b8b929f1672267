/*
 * Runs a console program around a parsed options object. Run builds the options through
 * BaseOptions.ParseCommandLine and invokes the caller's code; on failure it prints either
 * command-line help or the exception, then pauses according to the DebugMode, StopOnException and
 * Unattended flags. Parsing hands the object to Initialize, which applies the attributes declared
 * here in a fixed order: ConfigurationMapping fills values from configuration, Encrypted decrypts
 * them, FilePathOption normalizes paths, UnattendedApplication sets the unattended flag and
 * ConsoleInput prompts the user, with virtual hooks between the steps. The finished object is
 * stored in the static BaseOptions.This, which BaseOptions<TOptions>.Current reads back.
 */
namespace EVRIVIK.Common
{
    using CmdLine;
    using IO;
    using EVRIVIK.Configuration;
    using EVRIVIK.Security.Crypt;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ConsoleApplication
    {
        protected static void Run<TOptions>(Action<TOptions> code, Action<Exception>? exceptionHandler = null) where TOptions : BaseOptions, new()
        {
            // A fresh object is created first so the catch blocks have flags to read even when
            // parsing throws; in that case they read the flags of an unparsed TOptions.
            TOptions options = new TOptions();

            try
            {
                options = BaseOptions.ParseCommandLine<TOptions>();
                code(options);
            }
            catch (CommandLineException ex)
            {
                // The caller's handler runs before anything is printed; if it throws, the help
                // text and the pause are skipped.
                if (exceptionHandler != null)
                    exceptionHandler(ex);
                Console.WriteLine(ex.ArgumentHelp.Message);
                Console.WriteLine();
                // Help text is wrapped to the console buffer width, and DebugMode is forced on so
                // the user can read it before the program ends.
                Console.WriteLine(ex.ArgumentHelp.GetHelpText(Console.BufferWidth, 5));
                options.DebugMode = true;
            }
            catch (Exception ex)
            {
                if (exceptionHandler != null)
                    exceptionHandler(ex);
                Console.WriteLine(ex.ToString());
                // If neither DebugMode nor Unattended is set, StopOnException decides whether to
                // pause; an unattended run keeps DebugMode as it was.
                if (!options.DebugMode && !options.Unattended)
                    options.DebugMode = options.StopOnException;
            }

            if (options.DebugMode)
                ConsoleIO.PauseStatement();
        }

        /// <summary>
        /// Same flow for programs that need no custom options: the command line is still parsed
        /// into a plain BaseOptions so its switches and Initialize steps apply, but code receives
        /// nothing.
        /// </summary>
        protected static void Run(Action code, Action<Exception>? exceptionHandler = null)
        {
            BaseOptions options = new BaseOptions();

            try
            {
                options = BaseOptions.ParseCommandLine<BaseOptions>();
                code();
            }
            catch (CommandLineException ex)
            {
                if (exceptionHandler != null)
                    exceptionHandler(ex);
                Console.WriteLine(ex.ArgumentHelp.Message);
                Console.WriteLine();
                Console.WriteLine(ex.ArgumentHelp.GetHelpText(Console.BufferWidth, 5));
                options.DebugMode = true;
            }
            catch (Exception ex)
            {
                if (exceptionHandler != null)
                    exceptionHandler(ex);
                Console.WriteLine(ex.ToString());
                // Only DebugMode is checked before StopOnException decides the pause; if parsing
                // itself threw, the fresh BaseOptions has StopOnException false, so there is no
                // pause.
                if (!options.DebugMode)
                    options.DebugMode = options.StopOnException;
            }

            if (options.DebugMode)
                ConsoleIO.PauseStatement();
        }

        protected static void ExecutionLoop()
        {
            ConsoleIO.PauseStatement();
        }

        /// <summary>
        /// Marks an options property as a file path; RootFolderProperty optionally names another
        /// property of the options object whose value is the root used to normalize this path.
        /// </summary>
        public class FilePathOptionAttribute : Attribute
        {
            private string? m_RootFolderProperty;

            public FilePathOptionAttribute() { }

            public FilePathOptionAttribute(string rootFolderProperty)
            {
                m_RootFolderProperty = rootFolderProperty;
            }

#nullable disable
            public string RootFolderProperty { get { return m_RootFolderProperty; } }
#nullable restore
        }

        public class UnattendedApplicationAttribute : BooleanAttribute
        {
            public UnattendedApplicationAttribute() : base(true) { }
        }

        public class EncryptedAttribute : BooleanAttribute
        {
            private string? m_Profile;
            public EncryptedAttribute() : base(true) { }
            public EncryptedAttribute(string profile) : base(true)
            {
                m_Profile = profile;
            }

#nullable disable
            public string Profile { get { return m_Profile; } }
#nullable restore

            /// <summary>
            /// Returns null when no profile is set, which the caller takes to mean
            /// Symmetric.Decrypt. If the profile text matches a property name of this attribute
            /// type and that property's value is not blank, the value replaces the name; the result
            /// then indexes the SymmetricImplementationProvider singleton.
            /// </summary>
            public EncryptionImplementation Resolve()
            {
                if (m_Profile.IsNullOrEmpty())
                    return null;
                string strName = m_Profile;
                var pi = this.GetType().GetProperty(strName);
                if (pi != null)
                {
                    ValueAssistant av = pi.GetValue(this, null).AssistedObjectValue();
                    if (av.IsNotBlank)
                        strName = av;
                }
                return Singleton<SymmetricImplementationProvider>.Instance[strName];
            }
        }

        /// <summary>
        /// Requests interactive input for a property; optional boolean trigger properties on the
        /// options object decide whether the prompt is shown.
        /// </summary>
        public class ConsoleInputAttribute : Attribute
        {
#nullable disable
            private string[] m_BooleanProperties;
            private string m_Prompt;
            private bool m_SingleLine;
#nullable restore

            public ConsoleInputAttribute(string Prompt = "", string PropertyToTrigger = "", bool SingleLine = true)
            {
                if (PropertyToTrigger.IsNotEmpty())
                    m_BooleanProperties = new string[] { PropertyToTrigger };
                m_Prompt = Prompt;
                m_SingleLine = SingleLine;
            }

            public ConsoleInputAttribute(string Prompt, string[] PropertiesToTrigger, bool SingleLine = true)
            {
                m_BooleanProperties = PropertiesToTrigger;
                m_Prompt = Prompt;
                m_SingleLine = SingleLine;
            }

            /// <summary>
            /// When IsNullOrEmpty reports no triggers, the prompt is always enabled. Otherwise any
            /// one named property that exists, is declared bool and is true enables it, and missing
            /// or non-bool names count as false. Example: triggers Interactive and AskAll, with
            /// Interactive false and AskAll true, give true.
            /// </summary>
            public bool IsEnabled(object objToTest)
            {
                if (m_BooleanProperties.IsNullOrEmpty(false))
                    return true;

                if (objToTest == null)
                    return false;

                bool Trigger(string booleanProperty)
                {
                    var p = objToTest.GetType().GetProperty(booleanProperty);
                    if (p == null)
                        return false;
                    if (!p.PropertyType.Equals(typeof(bool)))
                        return false;
                    return (bool)p.GetValue(objToTest, null);
                }

                foreach (string booleanProperty in m_BooleanProperties)
                    if (Trigger(booleanProperty))
                        return true;
                return false;
            }

#nullable disable
            /// <summary>
            /// A blank prompt falls back to the property name. Single-line prompts get one trailing
            /// colon and a space, so both Name and Name: become "Name: "; multi-line prompts
            /// instead tell the user to end input with Ctrl-Z and then break the line.
            /// </summary>
            public string Prompt(string propertyName)
            {
                string result = m_Prompt.Trim();
                if (result.IsNullOrEmpty())
                    result = propertyName;
                if (m_SingleLine)
                {
                    if (!result.EndsWith(":"))
                        result += ":";
                    return result + " ";
                }
                else
                    return result + " (use Ctrl-Z when finished):\n";
            }

            public bool SingleLine { get { return m_SingleLine; } }
#nullable restore
        }

        /// <summary>
        /// Fills an options property from configuration, either from one AppSettings entry or from
        /// a category, group and key with a default; priority lets the configured value override
        /// the command line.
        /// </summary>
        public class ConfigurationMappingAttribute : Attribute
        {
            private bool m_Priority;
            private string? m_Entry;
            private string? m_Category;
            private string? m_Group;
            private string? m_Key;
            private object? m_Default;
            public ConfigurationMappingAttribute(string configEntry, bool priority = false)
            {
                m_Entry = configEntry;
                m_Priority = priority;
            }

            public ConfigurationMappingAttribute(string category, string group, string key, object? defaultValue = null, bool priority = false)
            {
                m_Category = category;
                m_Group = group;
                m_Key = key;
                m_Priority = priority;
                m_Default = defaultValue;
            }

            /// <summary>
            /// As in EncryptedAttribute, an entry text matching a property name of this attribute
            /// type is replaced by that property's non-blank value. An empty entry switches to the
            /// category, group and key lookup.
            /// </summary>
            public ValueAssistant Resolve()
            {
                string strEntry = m_Entry;
                if (strEntry.IsNotEmpty())
                {
                    var pi = this.GetType().GetProperty(strEntry);
                    if (pi != null)
                    {
                        ValueAssistant av = pi.GetValue(this, null).AssistedObjectValue();
                        if (av.IsNotBlank)
                            strEntry = av;
                    }

                    return ConfigurationFactory.AppSettings[strEntry];
                }

                return ConfigurationFactory.Value(m_Category, m_Group, m_Key, m_Default);
            }

            /// <summary>
            /// Nothing happens when the configured value is blank. Without priority, the configured
            /// value is written unless the argument was supplied on the command line with a
            /// non-blank value, so explicit arguments win; with priority it is written whenever
            /// IsNotNullValue holds. The value is converted to the property's type before
            /// assignment.
            /// </summary>
            public void Apply(System.Reflection.PropertyInfo pi, object options)
            {
                ValueAssistant av = pi.GetValue(options, null).AssistedObjectValue();
                ValueAssistant configValue = Resolve();
                if (configValue.IsNotBlank)
                {
                    bool mustApply = false;
                    if (m_Priority)
                        mustApply = configValue.IsNotNullValue();
                    else
                        mustApply = !(CommandLine.IsArgumentSupplied(pi.Name) && av.IsNotBlank);
                    if (mustApply)
                        pi.SetValue(options, configValue.ToType(pi.PropertyType), null);
                }
            }
        }

        public class BaseOptions
        {
            /// <summary>
            /// These constants only feed the attributes' Default values for parsing; a BaseOptions
            /// built with new keeps both flags false.
            /// </summary>
            private const bool _StopOnException = true;
            private const bool _DebugMode = false;

            /// <summary>
            /// Set by ParseCommandLine only after Initialize finishes, so hooks running during
            /// Initialize still see the previous value.
            /// </summary>
            public static BaseOptions This { get; internal set; }

            [CommandLineParameter(Description = "Displays usage", Command = "H", IsHelp = true)]
            public bool Help { get; set; }

            [CommandLineParameter(Description = "If specified, the output is paused at the end", Command = "X", Default = _DebugMode)]
            public bool DebugMode { get; set; }

            [CommandLineParameter(Description = "If specified (or assigned), the application stops at the end while displaying exception; this setting is ignored in debug mode", Command = "XE", Default = _StopOnException)]
            public bool StopOnException { get; set; }

            /// <summary>
            /// Raw text of the XU switch; HandleUnattendedApplications turns it into the Unattended
            /// flag, and IsUnattendedExplicit reports whether a value was given.
            /// </summary>
            [CommandLineParameter(Description = "If specified (or assigned), the application runs in unattended mode; this setting takes priority over XE switches", Command = "XU")]
            public string? _Unattended { get; set; }
#nullable disable
            public bool Unattended { get; private set; }
            public bool IsUnattendedExplicit { get { return _Unattended.IsNotEmpty(); } }
#nullable restore

            /// <summary>
            /// Walks the public properties of the runtime type and calls processor for each one
            /// carrying TAttribute; by default only properties that are also command-line
            /// parameters are considered.
            /// </summary>
            protected void _HandlePropertyAttributes<TAttribute>(Action<TAttribute, System.Reflection.PropertyInfo> processor, bool requireCLAttribute = true)
            {
                foreach (var pi in this.GetType().GetProperties())
                    if (!requireCLAttribute || pi.GetAttribute<CommandLineParameterAttribute>() != null)
                    {
                        TAttribute? attr = pi.GetAttribute<TAttribute>();
                        if (attr != null)
                            processor(attr, pi);
                    }
            }

            internal void HandleConfigurationMappingAttributes()
            {
                this._HandlePropertyAttributes<ConfigurationMappingAttribute>((attr, prop) =>
                {
                    attr.Apply(prop, this);
                });
            }

            /// <summary>
            /// Decrypts each non-null Encrypted property in place; the property is set to a string,
            /// and an empty decryption result leaves the original value untouched.
            /// </summary>
            internal void HandleEncryptionAttributes()
            {
                this._HandlePropertyAttributes<EncryptedAttribute>((EncryptedAttribute attr, System.Reflection.PropertyInfo prop) =>
                {
                    object value = prop.GetValue(this, null);
                    if (value != null)
                    {
                        EncryptionImplementation? ei = attr.Resolve();
                        string encryptedValue = value.ToString();
                        string? plainValue = null;
                        if (ei == null)
                            plainValue = Symmetric.Decrypt(encryptedValue);
                        else
                            plainValue = ei.Decrypt(encryptedValue);
                        if (plainValue.IsNotEmpty())
                            prop.SetValue(this, plainValue, null);
                    }
                });
            }

            /// <summary>
            /// Paths are normalized in an order where a root folder property comes before the
            /// properties that use it, so each path is resolved against an already normalized root.
            /// </summary>
            internal void HandleFilePathAttributes()
            {
                void ProcessFilePathProperty(System.Reflection.PropertyInfo prop)
                {
                    var attr = prop.GetAttribute<FilePathOptionAttribute>(false);
                    string strRootFolder = null;
                    if (attr.RootFolderProperty.IsNotEmpty())
                    {
                        var pi = this.GetType().GetProperty(attr.RootFolderProperty);
                        if (pi != null)
                        {
                            object val = pi.GetValue(this, null);
                            if (val != null)
                                strRootFolder = val.ToString();
                        }
                    }
                    object? origValue = prop.GetValue(this, null);
                    if (origValue != null)
                    {
                        string path = FileUtils.NormalizePath(origValue.ToString(), strRootFolder);
                        prop.SetValue(this, path, null);
                    }
                }
                List<System.Reflection.PropertyInfo> lstFilePathProperties = new List<System.Reflection.PropertyInfo>();
                // Adds a property once by name, first recursing into its root folder property when
                // that one is also marked as a file path. Example: LogFile with root OutputDir,
                // both marked, yields the list OutputDir, LogFile whichever is found first.
                void AddFilePathProperty(System.Reflection.PropertyInfo prop)
                {
                    if (prop.Name.In(lstFilePathProperties.Select(p => p.Name)))
                        return;

                    FilePathOptionAttribute? attr = prop.GetAttribute<FilePathOptionAttribute>(false);

                    if (attr.RootFolderProperty.IsNotEmpty())
                    {
                        var prp = this.GetType().GetProperty(attr.RootFolderProperty);
                        if (prp != null && prp.GetAttribute<FilePathOptionAttribute>(false) != null)
                            AddFilePathProperty(prp);
                    }

                    lstFilePathProperties.Add(prop);
                }

                this._HandlePropertyAttributes<FilePathOptionAttribute>(
                    (attr, prop) => AddFilePathProperty(prop));

                foreach (var prop in lstFilePathProperties)
                    ProcessFilePathProperty(prop);
            }

            /// <summary>
            /// Runs for every property with ConsoleInputAttribute, whether or not it is a
            /// command-line parameter; when the prompt is enabled, the typed text is converted to
            /// the property's type and overwrites any value it had.
            /// </summary>
            internal void HandleConsoleInput()
            {
                this._HandlePropertyAttributes<ConsoleInputAttribute>((attr, prop) =>
                {
                    if (attr.IsEnabled(this))
                    {
                        Console.Write(attr.Prompt(prop.Name));
                        string input = "";
                        if (attr.SingleLine)
                            input = ConsoleIO.ReadSingleLineInput();
                        else
                            input = ConsoleIO.ReadMultiLineInput();
                        object conValue = input.AssistedStringValue().ToType(prop.PropertyType);
                        prop.SetValue(this, conValue, null);
                    }
                },
                requireCLAttribute: false);
            }

            /// <summary>
            /// An explicit XU value is converted to the flag and wins; otherwise a class-level
            /// UnattendedApplication attribute supplies its Flag (its constructor passes true), and
            /// without either the flag keeps its current value.
            /// </summary>
            internal void HandleUnattendedApplications()
            {
                if (_Unattended.IsNullOrEmpty())
                {
                    var attr = this.GetType().GetAttribute<UnattendedApplicationAttribute>(false);
                    if (attr != null)
                        Unattended = attr.Flag;
                }
                else
                    Unattended = _Unattended.AssistedStringValue();
            }

            public void ForceUnattended(bool flag)
            {
                this.Unattended = flag;
            }

            /// <summary>
            /// Always throws a CommandLineException carrying help for the named property, which Run
            /// reports as help text; an unknown name falls back to DebugMode so the help still has
            /// a property to point at.
            /// </summary>
            public void ThrowPropertyException(string property, string message)
            {
                var pi = this.GetType().GetProperty(property);
                if (pi == null)
                    pi = this.GetType().GetProperty(nameof(DebugMode));

                throw new CommandLineException(new CommandArgumentHelp(pi, message));
            }

            protected internal virtual void BeforeProcessingOfAnyArguments()
            { }

            protected internal virtual void HandleAdditionalAttributes()
            { }

            protected internal virtual void HandleCustomDependencies()
            { }

            protected internal virtual void HandleInputArgumentsBeforeConsoleInput()
            { }

            protected internal virtual void FinalizeInputArguments()
            { }

            /// <summary>
            /// Order matters: configuration values are mapped before decryption so configured
            /// values can be decrypted too, paths are normalized after decryption, and the hooks
            /// before HandleConsoleInput can set the boolean triggers its prompts depend on.
            /// </summary>
            protected virtual void Initialize()
            {
                BeforeProcessingOfAnyArguments();
                HandleConfigurationMappingAttributes();
                HandleEncryptionAttributes();
                HandleFilePathAttributes();
                HandleUnattendedApplications();
                HandleAdditionalAttributes();
                HandleCustomDependencies();
                HandleInputArgumentsBeforeConsoleInput();
                HandleConsoleInput();
                FinalizeInputArguments();
            }

            /// <summary>
            /// Parse, Initialize, then publish: a throw from either step leaves This unchanged.
            /// </summary>
            public static TOptions ParseCommandLine<TOptions>() where TOptions : BaseOptions, new()
            {
                var options = CommandLine.Parse<TOptions>();
                options.Initialize();
                This = options;
                return options;
            }

            /// <summary>
            /// Never returns normally: it throws a CommandLineHelpException describing TOptions.
            /// </summary>
            public static void DisplayHelp<TOptions>() where TOptions : BaseOptions
            {
                throw new CommandLineHelpException(new CommandArgumentHelp(typeof(TOptions)));
            }
        }

        public class BaseOptions<TOptions> : BaseOptions where TOptions : BaseOptions<TOptions>, new()
        {
            /// <summary>
            /// Current casts the shared This to TOptions; CurrentOrDefault returns a new TOptions,
            /// with no parsing or Initialize steps run, when nothing has been parsed yet.
            /// </summary>
            public static TOptions Current { get { return (TOptions)This; } }
            public static TOptions CurrentOrDefault { get { return Current ?? new TOptions(); } }
            /// <summary>
            /// Takes the property name from the lambda and asks CommandLine whether that argument
            /// was supplied.
            /// </summary>
            public bool IsSupplied(System.Linq.Expressions.Expression<Func<TOptions, object>> property)
            {
                return CommandLine.IsArgumentSupplied(ExpressionAssistant.GetPropertyName<TOptions>(property));
            }

            public void DisplayHelp()
            {
                ConsoleApplication.BaseOptions.DisplayHelp<TOptions>();
            }
        }
    }
}
