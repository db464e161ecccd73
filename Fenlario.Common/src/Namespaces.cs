// Namespaces that plugins import but that hold nothing they use; metadata keeps a namespace only
// when a type lives in it, so each holds one internal type.
namespace Fenlario.Common.UpdateTool { internal static class NamespaceHolder { } }
namespace Fenlario.Common.StringHelper { internal static class NamespaceHolder { } }
namespace Fenlario.Common.ResourceStringHelper { internal static class NamespaceHolder { } }
namespace DebugLog { internal static class NamespaceHolder { } }
namespace DevicePlugin { internal static class NamespaceHolder { } }
namespace Device { internal static class NamespaceHolder { } }
namespace GN.DeviceInterface { internal static class NamespaceHolder { } }
