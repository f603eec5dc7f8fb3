/*
 * Carries raw bytes over a serial port opened at 115200 baud, 8 data bits, no parity and one stop
 * bit. The port is opened by the constructor and closed by Dispose or the finalizer.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;


namespace PrileVel.Connection
{
	/// <summary>COM transport layer, without frame delimitation.</summary>
	public class TransportCOM : Transport
	{
		const int ReceptionBufferSize = 1024;
		private byte[] ReceptionBuffer = new byte[ReceptionBufferSize];
		private SerialPort Port;

		public TransportCOM(string name)
		{
			Port = new SerialPort(name, 115200, Parity.None, 8, StopBits.One);
			Port.Open();
		}

		~TransportCOM() { Dispose(); }

		public override void Dispose() { if (Port != null) Port.Close(); Port = null; }

		public override async Task SendAsync(byte[] data, CancellationToken cancel)
		{
			Logger.Write("TRANSP", Logger.LogLevel.Trace, ">>> [{0}]", BitConverter.ToString(data));
			await Port.BaseStream.WriteAsync(data, 0, data.Length, cancel);
		}

		public override async Task<byte[]> ReceiveAsync(CancellationToken cancel)
		{
			// A read returns at most 1024 bytes and may return fewer. Only the n bytes read are
			// copied into a fresh array, so the shared buffer can be reused on the next call.
			int n = ReceptionBufferSize;
			n = await Port.BaseStream.ReadAsync(ReceptionBuffer, 0, n, cancel);
			byte[] result = new byte[n];
			Array.Copy(ReceptionBuffer, result, n);
			Logger.Write("TRANSP", Logger.LogLevel.Trace, "<<< [{0}]", BitConverter.ToString(result));
			return result;
		}
	}
}
