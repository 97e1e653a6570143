using System;

namespace FensaRix.CardReader.CardReading
{
    /// <summary>
    /// Needed to read random uids / foreign uids. First those keys are needed to read the
    /// card's "true" uid from a specific application and a specific file.
    /// </summary>
    public class ReadRandomUidData
    {
        /// <summary>
        /// Key, key number and application used to authenticate before the card's real uid can be
        /// read.
        /// </summary>
        public ReadRandomUidData(byte[] key, byte keynumber, uint applicationId)
        {
            this.Key = key;
            this.KeyNumber = keynumber;
            this.ApplicationId = applicationId;
        }

        public readonly byte[] Key;
        public readonly byte KeyNumber;
        public readonly UInt32 ApplicationId;
    }
}
