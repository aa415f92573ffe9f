// Stand-in for the socket library ZENRETIX.Conciliator.NetLib: namespaces that the Conciliator imports
// without using a type of them.
namespace ZENRETIX.Conciliator.NetLib { internal static class NamespaceMarker { } }
namespace ZENRETIX.Conciliator.NetLib.SSL { internal static class NamespaceMarker { } }
namespace ZENRETIX.Conciliator.NetLib.Targets { internal static class NamespaceMarker { } }
namespace ZENRETIX.Conciliator.NetLib.TCP.WCF { internal static class NamespaceMarker { } }
