// Stand-in namespaces: the mod's using lines name these game namespaces but call none of their
// types, and a namespace exists in metadata only with a type in it.
namespace MegaCrit.Sts2.addons.mega_text { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Audio { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Debug { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Exceptions { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Extensions { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.HoverTips { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Localization { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Localization.DynamicVars { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Nodes.Cards { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Nodes.Debug { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Nodes.GodotExtensions { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Nodes.Rewards { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Nodes.Screens.Capstones { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Nodes.Utilities { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Rewards { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Rooms { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Rooms.Events.Builtin { internal static class Placeholder {} }
namespace MegaCrit.Sts2.Core.Rooms.Merchants { internal static class Placeholder {} }
