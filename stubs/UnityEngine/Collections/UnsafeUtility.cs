// Stand-in for Unity.Collections.LowLevel.Unsafe. The mod only names the namespace in a using, so
// the type here is empty; it exists to make the namespace.
namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility { }
}
