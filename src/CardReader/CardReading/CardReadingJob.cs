/*
 * Describes one card reading request as an immutable record whose fields are fixed at
 * construction. Each constructor fills the fields its kind of job needs: sector, block and Mifare
 * key for block reads, or application, DesFire key bytes and key id for DesFire work. Fields a job
 * does not use get placeholder values.
 */
using System;

namespace FensaRix.CardReader.CardReading
{
    public class CardReadingJob
    {
        public enum JobType
        {
            NoInitiliazed, CardIsRead, ReadBlock, ReadDesFireFile, VerifyAuthentication
        }

        #region Attributes


        /// <summary>
        /// Every constructor sets this; the file constructor always uses ReadDesFireFile.
        /// </summary>
        public readonly JobType Type;
        public readonly int Sector;
        public readonly int Block;
        public readonly MifareKey Key;
        /// <summary>
        /// The first two constructors store 0xff here when no file is involved.
        /// </summary>
        public readonly byte FileId;
        public readonly int ApplicationId;
        public readonly byte[] DesfireKey;
        /// <summary>
        /// Nullable. Only the file constructor can store null; the first two constructors store 0.
        /// </summary>
        public readonly int? BytesToRead;
        public readonly byte KeyId;
        public readonly bool FileEncrypted;
        #endregion

        public CardReadingJob(JobType type, int sector, int block, MifareKey key)
        {
            Type = type;
            Sector = sector;
            Block = block;
            Key = key;
            FileId = 0xff;
            ApplicationId = 0;
            BytesToRead = 0;
            DesfireKey = null;
        }

        public CardReadingJob(JobType type)
        {
            this.Type = type;
            Sector = 0;
            Block = 0;
            FileId = 0xff;
            ApplicationId = 0;
            DesfireKey = null;
            BytesToRead = 0;
            Key = null;
        }

        public CardReadingJob(JobType type, int applicationId, byte[] desfireKey, byte keyId)
        {
            Type = type;
            ApplicationId = applicationId;
            DesfireKey = desfireKey;
            this.KeyId = keyId;
        }

        public CardReadingJob(int applicationId, byte fileId, byte[] desfireKey, byte keyId, int? bytesToRead, bool fileEncrypted)
        {
            Type = JobType.ReadDesFireFile;
            // A value of -1 marks sector and block as unused for a DesFire file read.
            Sector = -1;
            Block = -1;
            FileId = fileId;
            ApplicationId = applicationId;
            DesfireKey = desfireKey;
            BytesToRead = bytesToRead;
            this.KeyId = keyId;
            Key = null;
            this.FileEncrypted = fileEncrypted;
        }
    }
}
