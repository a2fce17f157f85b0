namespace Connections
{
    using System.Threading;

    /// <summary>
    /// Hands out a new int id on every call, from any thread.
    /// </summary>
    internal static class IdGenerator
    {
        private static int lastId;

        public static int Next()
        {
            return Interlocked.Increment(ref lastId);
        }
    }
}
