using System;
using System.Collections.Generic;
using FensaRix.CardReader.CardReading.CardStandard;

namespace FensaRix.CardReader.CardReading.CardType
{
    /// <summary>
    /// What the DESFire data readers share: select the reader's application and authenticate
    /// with its AES key number 0, read its standard data files whole (length from the file
    /// settings), then report the card as read. A card without the application, or refusing the
    /// key, makes the reader step aside.
    /// </summary>
    public abstract class DesfireCardDataReader : ICardDataReader
    {
        protected readonly int ApplicationId;
        protected readonly byte[] Key;
        private readonly byte[] FileIds;
        private readonly bool Encrypted;
        private byte[][] Files;
        private int NextJob;
        private long Uid;

        protected DesfireCardDataReader(int applicationId, byte[] key, byte[] fileIds, bool encrypted)
        {
            this.ApplicationId = applicationId;
            this.Key = key;
            this.FileIds = fileIds;
            this.Encrypted = encrypted;
        }

        /// <summary>
        /// Makes the card from its files, in the order of the file ids.
        /// </summary>
        internal abstract ICard CreateCard(byte[][] files, long uid, byte[] rawData);

        public MifareType GetMifareType()
        {
            return MifareType.Desfire;
        }

        public MifareKey GetMasterBlockKey()
        {
            return null;
        }

        public virtual ReadRandomUidData GetRandomUidAuthenticationKey()
        {
            return null;
        }

        public bool InitCardReading(byte[] mad, ICardHandle cardHandle)
        {
            return false;
        }

        public bool DoSpecialReading(IReader reader, ICardHandle cardHandle)
        {
            return false;
        }

        public void InitDesfireReading(long uid, bool randomUidRead)
        {
            this.Uid = uid;
            this.Files = new byte[this.FileIds.Length][];
            this.NextJob = 0;
        }

        /// <summary>
        /// Authentication first, then one job per file, then the card is read.
        /// </summary>
        public CardReadingJob GetNextJob()
        {
            int job = this.NextJob++;
            if (job == 0)
            {
                return new CardReadingJob(CardReadingJob.JobType.VerifyAuthentication, this.ApplicationId, this.Key, 0);
            }
            if (job <= this.FileIds.Length)
            {
                return new CardReadingJob(this.ApplicationId, this.FileIds[job - 1], this.Key, 0, null, this.Encrypted);
            }
            return new CardReadingJob(CardReadingJob.JobType.CardIsRead);
        }

        public bool OnAuthenticationResult(SelectApplicationAndAuthenticateResult result, int applicationId)
        {
            return result == SelectApplicationAndAuthenticateResult.Success;
        }

        public bool OnReadFileError(byte fileId, ReadFileErrorType errorType)
        {
            return false;
        }

        public void AddCardData(byte[] data, int sector, int block)
        {
        }

        public void AddCardData(byte[] data, int applicationId, byte fileId, int offset, int count)
        {
            int index = Array.IndexOf(this.FileIds, fileId);
            if (index >= 0)
            {
                this.Files[index] = data;
            }
        }

        public ICard GetCard()
        {
            List<byte> rawData = new List<byte>();
            foreach (byte[] file in this.Files)
            {
                rawData.AddRange(file);
            }
            return this.CreateCard(this.Files, this.Uid, rawData.ToArray());
        }
    }
}
