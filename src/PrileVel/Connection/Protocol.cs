/*
 * Defines the abstract frame protocol. An Encoder wraps a message body into a Packet, whose
 * Bytes() are what get sent. A Decoder is fed received chunks through Process and raises BodyReady
 * for each complete body it recovers.
 */
using System.IO.Ports;
using System.Net.Sockets;


namespace PrileVel.Connection
{
	/// <summary>Frame protocol interface.</summary>
	public abstract class Protocol
	{
		public abstract class Packet
		{
			public abstract byte[] Bytes();
		}

		public abstract class Encoder
		{
			public abstract Packet Encode(byte[] body);
		}

		public abstract class Decoder
		{
			public delegate void BodyHandler(byte[] body);
			public event BodyHandler BodyReady;
			protected void OnBodyReady(byte[] body) { if (BodyReady != null) BodyReady(body); }

			/// <summary>
			/// The handler is subscribed during construction, so bodies decoded by the very first
			/// Process call already reach it.
			/// </summary>
			public Decoder(BodyHandler handler) { BodyReady += handler; }

			public abstract void Process(byte[] chunk);
		}

		public class Exception : System.Exception
		{
			public Exception(string message) : base(message) { }
		}

		public abstract Encoder GetEncoder();

		public abstract Decoder GetDecoder(Decoder.BodyHandler handler);
	}
}
