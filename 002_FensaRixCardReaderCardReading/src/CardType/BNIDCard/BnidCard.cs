using System;

namespace FensaRix.CardReader.CardReading.CardType.BNIDCard
{
    /// <summary>
    /// A BNID card: the holder, the holder's company, the card number and expiry.
    /// </summary>
    public class BnidCard : ICard
    {
        public string CompanyName;
        public string OrganisationNumber;
        public string GivenName;
        public string Surname;
        public string CardNumber;
        public DateTime ExpireDate;
        public long MifareId;
        public byte[] RawData;

        public string GetSurName()
        {
            return this.Surname;
        }

        public string GetGivenName()
        {
            return this.GivenName;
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
            return "BNID";
        }
    }
}
