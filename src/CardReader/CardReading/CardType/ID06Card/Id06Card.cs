using System;

namespace FensaRix.CardReader.CardReading.CardType.ID06Card
{
    /// <summary>
    /// An ID06 card: the holder, the holder's company and next of kin, the card number, expiry
    /// and the version of the card's layout.
    /// </summary>
    public class Id06Card : BasicCard
    {
        public string CompanyName;
        public string OrganisationNumber;
        public string PhoneNumber;
        public string RelativeName;
        public string RelativePhoneNumber;
        public DateTime ExpireDate;
        public byte HighVersion;
        public byte LowVersion;

        public override string GetTypeString()
        {
            return "ID06";
        }
    }
}
