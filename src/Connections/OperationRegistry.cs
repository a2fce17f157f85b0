/*
 * Keeps pending IOCP operations in a concurrent map keyed by an integer from IdGenerator. Register
 * stores an operation and returns its id, and TryTake or Release removes it, so only one caller
 * can claim it.
 */
namespace Connections
{
    using System.Collections.Concurrent;


    internal static class OperationRegistry
    {
        private static ConcurrentDictionary<int, IocpEngine.PendingOperation> operations = new ConcurrentDictionary<int, IocpEngine.PendingOperation>();

        public static int Register(IocpEngine.PendingOperation operation)
        {
            int id = IdGenerator.Next();
            operations[id] = operation;
            return id;
        }
        public static bool TryTake(int id, out IocpEngine.PendingOperation operation)
        {
            // TryRemove is atomic, so if two threads race for the same id, one gets the operation
            // and the other gets false.
            return operations.TryRemove(id, out operation);
        }
        public static void Release(int id)
        {
            IocpEngine.PendingOperation operation;

            operations.TryRemove(id, out operation);
        }
    }
}
