/*
 * Round-trips a GnetPlus packet through its own encoder and PacketReader, and pins the wire layout
 * of the poll command with its CRC. ReadAll feeds bytes one at a time between StartReadBytes and
 * StopReadBytes and keeps the last packet the reader completed, so null means no packet passed.
 */
using FensaRix.CardReader.CardReading.Reader.GigaTms;
using Xunit;

namespace FensaRix.Selvovan.Reader.Tests
{
    public class GnetPlusPacketTests
    {
        private static Packet ReadAll(PacketReader reader, byte[] bytes)
        {
            Packet result = null;
            reader.StartReadBytes();
            foreach (byte b in bytes)
            {
                Packet p = reader.ReadByte(b);
                // The reader returns null for every byte until a frame is complete.
                if (p != null)
                {
                    result = p;
                }
            }
            reader.StopReadBytes();
            return result;
        }

        [Fact]
        public void PacketIsReadBackAndCorruptedPacketIsDropped()
        {
            Packet sent = new Packet { Address = 0, Command = 0x24, Data = new byte[] { 1, 2, 3 } };
            byte[] raw = sent.RawPacketData;

            Packet read = ReadAll(new PacketReader(), raw);
            Assert.NotNull(read);
            Assert.Equal(0x24, read.Command);
            Assert.Equal(new byte[] { 1, 2, 3 }, read.Data);

            // With the four-byte head seen in the poll frame below, index 5 is the second data
            // byte; flipping it makes the CRC check fail, so no packet comes out.
            raw[5] ^= 0xFF;
            Assert.Null(ReadAll(new PacketReader(), raw));
        }

        [Fact]
        public void CrcIsTheGnetPlusCrc16SentLowByteFirst()
        {
            // The poll command (address 0, command 0, no data) has the CRC 0xC071.
            byte[] raw = new Packet { Address = 0, Command = 0 }.RawPacketData;
            // Four bytes precede the CRC, and its low byte 0x71 is sent before 0xC0.
            Assert.Equal(new byte[] { 0x01, 0x00, 0x00, 0x00, 0x71, 0xC0 }, raw);
        }
    }
}
