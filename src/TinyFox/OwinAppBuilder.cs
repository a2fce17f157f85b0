namespace TinyFox
{
    using global::Transport;

    using System.Threading.Tasks;

    using TinyFox.OwinEngine;


    public static class OwinAppBuilder
    {
        /// <summary>
        /// Both engines call this on their accept thread for every new connection, so it only
        /// starts the connection's work and returns.
        /// </summary>
        public static void Accept(ITransport transport)
        {
            Task.Run(() => new HttpConnection(transport).RunAsync());
        }
    }
}
