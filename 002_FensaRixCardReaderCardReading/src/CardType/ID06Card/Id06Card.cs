using System;

namespace FensaRix.CardReader.CardReading.CardType.ID06Card
{
    /// <summary>
    /// An ID06 card: the holder, the holder's company and next of kin, the card number, expiry
    /// and the version of the card's layout.
    /// </summary>
    public class Id06Card : ICard
    {
        public string CompanyName;
        public string OrganisationNumber;
        public string GivenName;
        public string Surname;
        public string PhoneNumber;
        public string RelativeName;
        public string RelativePhoneNumber;
        public string CardNumber;
        public DateTime ExpireDate;
        public byte HighVersion;
        public byte LowVersion;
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
            return "ID06";
        }
    }
}
