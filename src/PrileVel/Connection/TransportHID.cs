/*
 * Carries raw bytes over a HID device through two overlapped file handles, one for reading and one
 * for writing. Every transfer is a fixed 65-byte report: byte 0 is the report id, 0 here; byte 1
 * is the payload length; up to 63 payload bytes follow.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;


namespace PrileVel.Connection
{
	/// <summary>USB Raw HID transport layer, without frame delimitation.</summary>
	public class TransportHID : Transport
	{
		const int FrameSize = 65;
		byte[] TransmissionFrame = new byte[FrameSize];
		byte[] ReceptionFrame = new byte[FrameSize];
		FileStream ReadStream, WriteStream;

		public TransportHID(string path)
		{
			SafeFileHandle r = PInvoke.Kernel32API.OpenDevice(path);
			SafeFileHandle w = PInvoke.Kernel32API.OpenDevice(path);
			ReadStream  = new FileStream(r, System.IO.FileAccess.Read,  1, true);
			WriteStream = new FileStream(w, System.IO.FileAccess.Write, 1, true);
		}

		~TransportHID() { Dispose(); }

		public override void Dispose()
		{
			if (ReadStream  != null) ReadStream.Close();
			if (WriteStream != null) WriteStream.Close();
			ReadStream  = null;
			WriteStream = null;
		}

		public override async Task SendAsync(byte[] data, CancellationToken cancel)
		{
			Logger.Write("TRANSP", Logger.LogLevel.Trace, ">>> [{0}]", BitConverter.ToString(data));
			// Data is split into 63-byte pieces, one report each. For example, 100 bytes go out as
			// two reports with lengths 63 and 37; all 65 bytes are written every time, and the
			// length byte tells the receiver how many are payload.
			int n = FrameSize-2;
			int sent = 0;
			while (sent < data.Length)
			{
				int m = ( data.Length-sent < n ? data.Length-sent : n );
				TransmissionFrame[0] = 0;
				TransmissionFrame[1] = (byte)m;
				Array.Copy(data, sent, TransmissionFrame, 2, m);
				await WriteStream.WriteAsync(TransmissionFrame, 0, FrameSize, cancel);
				sent += n;
			}
		}

		public override async Task<byte[]> ReceiveAsync(CancellationToken cancel)
		{
			int n = await ReadStream.ReadAsync(ReceptionFrame, 0, FrameSize, cancel);
			if (ReceptionFrame[0] != 0) throw new Transport.Exception("Wrong report id received.");
			int m = ReceptionFrame[1];
			// The declared length must fit within the bytes actually read minus the two header
			// bytes, otherwise the report is rejected.
			if (m > n-2) throw new Transport.Exception("Specified length exceeds frame.");
			byte[] packet = new byte[m];
			Array.Copy(ReceptionFrame, 2, packet, 0, m);
			Logger.Write("TRANSP", Logger.LogLevel.Trace, "<<< [{0}]", BitConverter.ToString(packet));
			return packet;
		}
	}
}
