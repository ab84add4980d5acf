/*
 * Namespaces that App files import but from which nothing is used yet. Each holds one internal
 * marker type so that the namespace exists for those using directives.
 */
namespace QualeVia.Core.Adblock
{
    internal static class NamespaceMarker;
}

namespace QualeVia.Core.Security
{
    internal static class NamespaceMarker;
}

namespace QualeVia.Core.Translation
{
    internal static class NamespaceMarker;
}

namespace QualeVia.Core.Safety
{
    internal static class NamespaceMarker;
}

namespace QualeVia.Core.Reading
{
    internal static class NamespaceMarker;
}

namespace QualeVia.Core.Extensions
{
    internal static class NamespaceMarker;
}
