using System.Reflection;

namespace CyroRix
{
    /// <summary>
    /// Call tracing hook of the archive classes.
    /// </summary>
    internal static class Assert
    {
        public static void WhiteListed(MethodBase method, object[] arguments)
        {
            IronSoftware.Tracer.Trace(method);
        }
    }
}
