// Stand-in for the ACT! SDK, written from the project's calls: namespaces that the callers import but use nothing from.
namespace Act.Framework.ACTObject { internal static class Namespace { } }
namespace Act.Framework.Activities.Calendar { internal static class Namespace { } }
namespace Act.Framework.Audits { internal static class Namespace { } }
namespace Act.Framework.Composers { internal static class Namespace { } }
namespace Act.Framework.CustomTables { internal static class Namespace { } }
namespace Act.Framework.Emails { internal static class Namespace { } }
namespace Act.Framework.Events { internal static class Namespace { } }
namespace Act.Framework.Faxes { internal static class Namespace { } }
namespace Act.Framework.Generics { internal static class Namespace { } }
namespace Act.Framework.GlobalData { internal static class Namespace { } }
namespace Act.Framework.Investments { internal static class Namespace { } }
namespace Act.Framework.Shared.Collections { internal static class Namespace { } }
namespace Act.Framework.Support { internal static class Namespace { } }
namespace Act.Shared { internal static class Namespace { } }
// The callers name this type in an alias only.
namespace Act.Shared.Buffer { public sealed class Buffer { private Buffer() { } } }
