using System;

namespace FensaRix.CardReader.CardReading.CardType.TemporaryCard
{
    /// <summary>
    /// A temporary card: a card number and its expiry, no holder.
    /// </summary>
    public class TemporaryCard : ICard
    {
        public string CardNumber;
        public DateTime ExpireDate;
        public long MifareId;
        public byte[] RawData;

        public string GetSurName()
        {
            return "";
        }

        public string GetGivenName()
        {
            return "";
        }

        public string GetCardNumber()
        {
            return this.CardNumber;
        }

        public long GetMifareId()
        {
            return this.MifareId;
        }

        public byte[] GetRawData()
        {
            return this.RawData;
        }

        public string GetTypeString()
        {
            return "Temporary";
        }
    }
}
