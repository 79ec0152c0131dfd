using System.Reflection;

namespace IronSoftware
{
    /// <summary>
    /// Call tracing hook: logs each traced method.
    /// </summary>
    internal static class Tracer
    {
        public static void Trace(MethodBase method)
        {
            Logger.Log("[Trace] " + method.DeclaringType?.Name + "." + method.Name);
        }
    }
}
