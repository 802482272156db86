// Stand-in for Jotunn.Extensions: the project imports the namespace but calls none of its members.
namespace Jotunn.Extensions;

internal static class ExtensionsNamespace { }
