using System.Collections.Generic;
using PrileVel.Connection;
using Xunit;

namespace Megatester.Tests
{
    /// <summary>The device link's frames (ProtocolCS).</summary>
    public class ProtocolTests
    {
        // 0x7e and 0x7d in the body are escaped; the checksum 0x7e (0x100 - (0x7e + 0x7d + 0x87) % 0x100) is escaped too.
        private static readonly byte[] Body = { 0x7e, 0x7d, 0x87 };
        /// <summary>
        /// An escape is 0x7d followed by the byte XOR 0x40: 0x7e becomes 0x7d 0x3e and 0x7d becomes
        /// 0x7d 0x3d. The frame opens and closes with a bare 0x7e.
        /// </summary>
        private static readonly byte[] Frame = { 0x7e, 0x7d, 0x3e, 0x7d, 0x3d, 0x87, 0x7d, 0x3e, 0x7e };

        [Fact]
        public void BodyEncodesToTheFrameAndDecodesBackAlsoInPieces()
        {
            var protocol = new ProtocolCS();
            Assert.Equal(Frame, protocol.GetEncoder().Encode(Body).Bytes());

            var bodies = new List<byte[]>();
            Protocol.Decoder decoder = protocol.GetDecoder(bodies.Add);
            decoder.Process(Frame);
            // Feeding one byte per call checks that the decoder keeps its state between calls.
            foreach (byte b in Frame)
                decoder.Process(new[] { b });
            Assert.Equal(new[] { Body, Body }, bodies);
        }

        [Fact]
        public void WrongChecksumOrBadEscapeDeliversNothingAndTheNextFrameStillDoes()
        {
            var bodies = new List<byte[]>();
            Protocol.Decoder decoder = new ProtocolCS().GetDecoder(bodies.Add);
            // The bytes sum to 0x03, not zero, so the checksum fails.
            decoder.Process(new byte[] { 0x7e, 0x01, 0x02, 0x00, 0x7e });
            decoder.Process(new byte[] { 0x01, 0x7d, 0x55, 0xea, 0x7e }); // 0x7d 0x55 would be 0x15, which sums to zero
            Assert.Empty(bodies);

            // After both bad frames the decoder still delivers a good one.
            decoder.Process(Frame);
            Assert.Equal(new[] { Body }, bodies);
        }
    }
}
