// Namespaces that plugins import but that hold nothing they use; metadata keeps a namespace only
// when a type lives in it, so each holds one internal type.
namespace DevicePluginInterface.Features { internal static class NamespaceHolder { } }
namespace DevicePluginInterface.Utility { internal static class NamespaceHolder { } }
namespace DevicePluginInterface.FeatureInterface.PermissionProvider { internal static class NamespaceHolder { } }
namespace DevicePluginInterface.Settings.Usb502Values { internal static class NamespaceHolder { } }
namespace DevicePluginInterface.HelperClasses { internal static class NamespaceHolder { } }
