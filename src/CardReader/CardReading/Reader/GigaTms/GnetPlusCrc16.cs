namespace FensaRix.CardReader.CardReading.Reader.GigaTms
{
    /// <summary>
    /// The GNetPlus frame check: CRC-16 with preset 0xFFFF and the reflected polynomial 0xA001,
    /// no final XOR.
    /// </summary>
    public static class GnetPlusCrc16
    {
        public static ushort GNetPlus_CRC16(byte[] buf, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= buf[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
