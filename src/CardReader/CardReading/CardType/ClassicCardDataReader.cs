using System;
using System.Collections.Generic;
using FensaRix.CardReader.CardReading.CardStandard;

namespace FensaRix.CardReader.CardReading.CardType
{
    /// <summary>
    /// What the Mifare Classic data readers share. A reader knows its card by its 2-byte
    /// application id in the MAD (MAD1: sector 0 read with the public MAD key A0A1A2A3A4A5; block 1
    /// bytes 2-15 and block 2 bytes 0-15 hold the ids of sectors 1 to 15, low byte first; the CRC in
    /// block 1 byte 0 is not checked). Its data fills blocks 0-2 of the sectors carrying that id,
    /// in sector order, read with its own key A.
    /// </summary>
    public abstract class ClassicCardDataReader : ICardDataReader
    {
        /// <summary>
        /// Key A of the MAD sector.
        /// </summary>
        public static readonly MifareKey MadKey = new MifareKey(new byte[] { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5 });

        private readonly ushort ApplicationId;
        private readonly MifareKey Key;
        private readonly int BlockCount;
        private readonly List<int> Sectors = new List<int>();
        private byte[] Data;
        private int BlocksRead;
        private long Uid;

        protected ClassicCardDataReader(ushort applicationId, MifareKey key, int dataLength)
        {
            this.ApplicationId = applicationId;
            this.Key = key;
            this.BlockCount = (dataLength + 15) / 16;
        }

        /// <summary>
        /// Makes the card from its data.
        /// </summary>
        internal abstract ICard CreateCard(CardFields fields, long uid, byte[] rawData);

        public MifareType GetMifareType()
        {
            return MifareType.Mifare;
        }

        public MifareKey GetMasterBlockKey()
        {
            return MadKey;
        }

        public ReadRandomUidData GetRandomUidAuthenticationKey()
        {
            return null;
        }

        /// <summary>
        /// True when the MAD read so far (block 0 first) names enough sectors with this reader's
        /// application id to hold its data.
        /// </summary>
        public bool InitCardReading(byte[] mad, ICardHandle cardHandle)
        {
            this.Sectors.Clear();
            for (int sector = 1; sector < 16 && 17 + 2 * sector < mad.Length; sector++)
            {
                if ((mad[16 + 2 * sector] | (mad[17 + 2 * sector] << 8)) == this.ApplicationId)
                {
                    this.Sectors.Add(sector);
                }
            }
            if (this.Sectors.Count * 3 < this.BlockCount)
            {
                return false;
            }

            this.Uid = cardHandle.GetMifareId();
            this.Data = new byte[this.BlockCount * 16];
            this.BlocksRead = 0;
            return true;
        }

        public bool DoSpecialReading(IReader reader, ICardHandle cardHandle)
        {
            return false;
        }

        public void InitDesfireReading(long uid, bool randomUidRead)
        {
        }

        /// <summary>
        /// Reads the data blocks in order, then reports the card as read.
        /// </summary>
        public CardReadingJob GetNextJob()
        {
            if (this.BlocksRead < this.BlockCount)
            {
                return new CardReadingJob(CardReadingJob.JobType.ReadBlock, this.Sectors[this.BlocksRead / 3], this.BlocksRead % 3, this.Key);
            }
            return new CardReadingJob(CardReadingJob.JobType.CardIsRead);
        }

        public bool OnAuthenticationResult(SelectApplicationAndAuthenticateResult result, int applicationId)
        {
            return false;
        }

        public bool OnReadFileError(byte fileId, ReadFileErrorType errorType)
        {
            return false;
        }

        public void AddCardData(byte[] data, int sector, int block)
        {
            int index = this.Sectors.IndexOf(sector) * 3 + block;
            if (index >= 0 && index < this.BlockCount)
            {
                Array.Copy(data, 0, this.Data, index * 16, 16);
                this.BlocksRead++;
            }
        }

        public void AddCardData(byte[] data, int applicationId, byte fileId, int offset, int count)
        {
        }

        public ICard GetCard()
        {
            return this.CreateCard(new CardFields(this.Data), this.Uid, this.Data);
        }
    }
}
