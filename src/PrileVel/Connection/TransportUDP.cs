/*
 * Carries raw bytes as UDP datagrams to the one host and port given at construction. Sends are
 * split into datagrams of at most 1400 bytes, and each receive returns one whole datagram.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;


namespace PrileVel.Connection
{
	/// <summary>UDP transport layer, without frame delimitation.</summary>
	public class TransportUDP : Transport
	{
		const int FrameSize = 1400;
		byte[] TransmissionFrame = new byte[FrameSize];
		UdpClient UDP;

		public TransportUDP(string hostname, int port)
		{
			UDP = new UdpClient(hostname, port);
		}

		~TransportUDP() { Dispose(); }

		public override void Dispose() { if (UDP != null) UDP.Close(); UDP = null; }

		public override async Task SendAsync(byte[] data, CancellationToken cancel)
		{
			Logger.Write("TRANSP", Logger.LogLevel.Trace, ">>> [{0}]", BitConverter.ToString(data));
			int sent = 0;
			while (sent < data.Length)
			{
				int m = ( data.Length-sent < FrameSize ? data.Length-sent : FrameSize );
				Array.Copy(data, sent, TransmissionFrame, 0, m);
				await UDP.SendAsync(TransmissionFrame, m);
				sent += FrameSize;
			}
		}

		public override async Task<byte[]> ReceiveAsync(CancellationToken cancel)
		{
			// UdpClient.ReceiveAsync takes no token. Cancellation is instead observed by racing
			// the receive against a task that the token's callback completes, then throwing if the
			// token fired; otherwise the finished receive is awaited for its datagram.
			var receive = UDP.ReceiveAsync();
			var cancelled = new TaskCompletionSource<bool>();
			using (cancel.Register(() => cancelled.TrySetResult(true)))
				await Task.WhenAny(receive, cancelled.Task);
			cancel.ThrowIfCancellationRequested();
			var result = await receive;
			Logger.Write("TRANSP", Logger.LogLevel.Trace, "<<< [{0}]", BitConverter.ToString(result.Buffer));
			return result.Buffer;
		}
	}
}
