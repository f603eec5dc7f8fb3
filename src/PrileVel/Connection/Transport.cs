/*
 * Abstract byte transport: SendAsync writes raw bytes and ReceiveAsync returns whatever bytes
 * arrived, with no frame boundaries, both cancellable; Dispose releases the underlying device or
 * socket.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;


namespace PrileVel.Connection
{
	/// <summary>Transport layer interface.</summary>
	public abstract class Transport
	{
		public class Exception : System.Exception
		{
			public Exception(string message) : base(message) { }
		}

		public abstract Task SendAsync(byte[] data, CancellationToken cancel);

		public abstract Task<byte[]> ReceiveAsync(CancellationToken cancel);

		public abstract void Dispose();
	}
}
