/*
 * Builds the byte frame for one reader command and formats a packet for logging. The frame is a
 * start byte, address, command, data length, the data, then a two-byte checksum.
 */
namespace FensaRix.CardReader.CardReading.Reader.GigaTms {
    internal class Packet {
        public byte Address;
        public byte Command;

        public byte[] Data = new byte[0];

        public Packet() {
        }

        private int DataLength {
            get {
                if (Data == null) {
                    return 0;
                }
                return Data.Length;
            }
        }

        public byte[] RawPacketData {
            get {
                // The frame is four header bytes, then the data, then two checksum bytes; for
                // example, two data bytes give an eight-byte frame.
                byte[] arr = new byte[4 + DataLength + 2];
                arr[0] = PacketReader.StartOfHeader;
                arr[1] = Address;
                arr[2] = Command;
                arr[3] = (byte) DataLength;

                if (Data != null) {
                    System.Array.Copy(Data, 0, arr, 4, DataLength);
                }

                // The checksum starts at index 1, so it skips the start byte, and it covers
                // arr.Length - 3 bytes. That is the address through the last data byte.
                ushort crc = GnetPlusCrc16.GNetPlus_CRC16(arr, 1, arr.Length - 3);

                // The checksum is stored low byte first.
                arr[arr.Length - 2] = (byte) crc;
                arr[arr.Length - 1] = (byte) (crc >> 8);

                return arr;
            }
        }

        public override string ToString() {
            return ToString(false);
        }

        /// <summary>
        /// Only the extended form lists the data bytes, in hex.
        /// </summary>
        public string ToString(bool extended) {
            string temp = "Packet Command: " + Command.ToString("x2");
            if (extended) {
                if (Data != null && Data.Length > 0) {
                    temp += " Data:";
                    foreach (byte b in Data) {
                        temp += " " + b.ToString("x2");
                    }
                }
            }
            return temp;
        }
    }
}
