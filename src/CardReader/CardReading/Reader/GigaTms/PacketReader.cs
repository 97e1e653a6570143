/*
 * Assembles packets from a byte stream fed one byte at a time to ReadByte. A frame is a start
 * byte, then address, command and a length byte, then that many data bytes, then a two-byte CRC
 * sent low byte first. ReaderPos holds the parse state between calls. A timer set by StopReadBytes
 * drops a partial frame after 500 ms, and StartReadBytes switches it off.
 */
namespace FensaRix.CardReader.CardReading.Reader.GigaTms
{

    using System;
    using System.Timers;

    class PacketReader
    {
        public const byte StartOfHeader = 0x01;

        protected byte[] ReadData = new byte[300];
        /// <summary>
        /// -1 means waiting for a start byte; 0 to 2 are header slots in ReadData; higher values
        /// index data or CRC bytes.
        /// </summary>
        protected int ReaderPos = -1;
        protected int CurrentPacketLength;

        protected Timer ReadTimeOutTimer = new Timer();

        public PacketReader()
        {
            ReadTimeOutTimer.Interval = 500;
            ReadTimeOutTimer.Elapsed += ReadTimeOutTimer_Elapsed;
        }

        /// <summary>
        /// Drops any partial frame, so the next packet must begin with a start byte, then disables
        /// itself.
        /// </summary>
        protected void ReadTimeOutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (ReaderPos >= 0)
            {
                ReaderPos = -1;
            }

            ReadTimeOutTimer.Enabled = false;
        }

        public void StartReadBytes()
        {
            this.ReadTimeOutTimer.Enabled = false;
        }

        public void StopReadBytes()
        {
            this.ReadTimeOutTimer.Enabled = true;
        }

        public Packet ReadByte(byte data)
        {
            try
            {
                if (ReaderPos < 0)
                {
                    if (data == StartOfHeader)
                    {
                        ReaderPos = 0;
                    }
                }
                else if (ReaderPos < 3)
                {
                    ReadData[ReaderPos] = data;
                    if (ReaderPos == 2)
                    {
                        // Counts bytes after the start byte: 3 header bytes, the data, and 2 CRC
                        // bytes. A length of 4 gives 9, filling ReadData[0..8].
                        CurrentPacketLength = 3 + data + 2;
                    }
                    ReaderPos++;
                }
                else if (ReaderPos < CurrentPacketLength)
                {
                    ReadData[ReaderPos] = data;
                    ReaderPos++;

                    if (ReaderPos >= CurrentPacketLength)
                    {
                        // we got a full packet - check the CRC
                        ReaderPos = -1;

                        // The CRC covers address, command, length and data, but not the start
                        // byte.
                        ushort utmp = GnetPlusCrc16.GNetPlus_CRC16(ReadData, 0, CurrentPacketLength - 2);

                        if (((utmp & 0xFF) == ReadData[CurrentPacketLength-2]) &&
                            (((utmp >> 8) & 0xFF) == ReadData[CurrentPacketLength-1]))
                        {
                            // we got a good packet - create a packet element and return it
                            Packet p = new Packet
                            {
                                Address = ReadData[0],
                                Command = ReadData[1],
                                Data = new byte[ReadData[2]]
                            };

                            Array.Copy(ReadData, 3, p.Data, 0, ReadData[2]);

                            return p;
                        }
                    }
                }
                else
                {
                    ReaderPos = -1;
                }
                // Null means no packet is complete yet, or the frame just completed failed its CRC
                // and was dropped.
                return null;
            }
            catch (Exception)
            {
                ReaderPos = -1;
                return null;
            }
        }

    }
}
