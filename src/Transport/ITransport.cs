/*
 * Declares a transport contract that exposes connection state and endpoint settings, with
 * asynchronous read, write and send operations and a disconnect.
 */
using System.Threading.Tasks;
namespace Transport
{
	public interface ITransport
	{
		bool IsOpen
		{
			get;
		}

		string Address
		{
			get;
		}

		int Port
		{
			get;
		}

		string Host
		{
			get;
		}

		int Timeout
		{
			get;
		}

		bool Enabled
		{
			get;
		}

		Task<int> ReadAsync(byte[] buffer, int offset, int count);
		Task<bool> WriteAsync(byte[] buffer, int offset, int count);
		/// <summary>
		/// Unlike WriteAsync, each call names its own destination host, port and timeout.
		/// </summary>
		Task<bool> SendToAsync(byte[] buffer, int offset, int count, string host, int port, int timeout);
		void Disconnect();
	}
}
