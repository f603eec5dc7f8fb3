/*
 * Implements byte-stuffed framing: each frame is the body plus one checksum byte, escaped so that
 * no inner byte equals the delimiter, then enclosed between two delimiters. Packet builds the
 * whole frame in a single pass. Decoder is a state machine whose buffer, flags and running sum
 * persist across Process calls, so a frame may arrive split over any number of chunks.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;


// Frame protocols:
//
// - ProtocolCS: Includes start and end delimiter,  with a checksum, and escaping of delimiters within body.


namespace PrileVel.Connection
{
	/// <summary>Delimited frame protocol with checksum and escaping.</summary>
	public class ProtocolCS : Protocol
	{
		/// <summary>
		/// Cap on bytes the decoder buffers per frame, checksum included, so bodies longer than 263
		/// bytes end up discarded as corrupted.
		/// </summary>
		private const uint MaxBodyLength = 264;

		private const byte FrameEnd   = 0x7e;	// '~'.
		private const byte Escape     = 0x7d;	// '}'.
		private const byte EscapeFrameEnd = 0x3e;	// '~' xor 0x40.
		private const byte EscapeEscape   = 0x3d;	// '}' xor 0x40.

		public class Packet : Protocol.Packet
		{
			public byte Checksum { get; private set; }
			private MemoryStream Buffer = new MemoryStream();

			public Packet(byte[] body)
			{
				Buffer.WriteByte(ProtocolCS.FrameEnd);
				Checksum = 0;
				foreach (byte b in body)
				{
					EmitData(b);
					// The checksum is the negated byte sum modulo 256, so body plus checksum sums
					// to zero. For example, body 01 02 gives 0 - 1 - 2 = 0xFD, and the decoder's 1
					// + 2 + 0xFD = 0x100 wraps to 0.
					Checksum = (byte)(Checksum - b);
				}
				// The checksum goes through EmitData as well, because it can itself equal the
				// delimiter or escape byte.
				EmitData(Checksum);
				Buffer.WriteByte(ProtocolCS.FrameEnd);
			}

			private void EmitData(byte b)
			{
				switch (b)
				{
					// A delimiter inside the data becomes Escape followed by the delimiter xor
					// 0x40, so 0x7e is sent as 0x7d 0x3e.
					case ProtocolCS.FrameEnd:
						Buffer.WriteByte(ProtocolCS.Escape);
						Buffer.WriteByte(ProtocolCS.EscapeFrameEnd);
						break;
					case ProtocolCS.Escape:
						Buffer.WriteByte(ProtocolCS.Escape);
						Buffer.WriteByte(ProtocolCS.EscapeEscape);
						break;
					default:
						Buffer.WriteByte(b);
						break;
				}
			}

			public override byte[] Bytes() { return Buffer.ToArray(); }
		}

		public class Encoder : Protocol.Encoder
		{
			public override Protocol.Packet Encode(byte[] body) { return new Packet(body); }
		}

		public class Decoder : Protocol.Decoder
		{
			private MemoryStream Buffer = new MemoryStream();
			private bool Corrupted;
			private bool EscapeMode;
			private byte Checksum;

			public Decoder(BodyHandler handler) : base(handler) { Restart(); }

			public override void Process(byte[] chunk)
			{
				foreach (byte b in chunk)
					if (b == ProtocolCS.FrameEnd)
					{
						// Buffer holds the body followed by the checksum, so at least one byte is
						// required, and a zero running sum validates the frame. Back-to-back
						// delimiters leave the buffer empty and are just skipped, and a frame
						// ending mid-escape is dropped.
						if (Buffer.Length >= 1 && !Corrupted && !EscapeMode && Checksum == 0)
						{
							byte[] body = new byte[Buffer.Length-1];  // Body without checksum.
							Array.Copy(Buffer.GetBuffer(), body, body.Length);
							OnBodyReady(body);
						}
						Restart();
					}
					else
					{
						if (!Corrupted)
						{
							if (EscapeMode)
							{
								switch (b)
								{
									case ProtocolCS.EscapeFrameEnd:
										EmitBody(ProtocolCS.FrameEnd);
										EscapeMode = false;
										break;
									case ProtocolCS.EscapeEscape:
										EmitBody(ProtocolCS.Escape);
										EscapeMode = false;
										break;
									default:
										// An unknown byte after Escape poisons the rest of the
										// frame: input is ignored until the next delimiter resets
										// the state.
										Corrupted = true;
										break;
								}
							}
							else
								if (b == ProtocolCS.Escape)
									EscapeMode = true;
								else
									EmitBody(b);
						}
					}
			}

			/// <summary>Get prepared to read next packet.</summary>
			private void Restart()
			{
				Buffer.SetLength(0);
				Corrupted = false;
				EscapeMode = false;
				Checksum = 0;
			}

			private void EmitBody(byte b)
			{
				if (Buffer.Length >= ProtocolCS.MaxBodyLength) Corrupted = true; else
				{
					Buffer.WriteByte(b);
					Checksum = (byte)(Checksum + b);
				}
			}
		}

		public override Protocol.Encoder GetEncoder() { return new Encoder(); }

		public override Protocol.Decoder GetDecoder(Decoder.BodyHandler handler) { return new Decoder(handler); }
	}
}
