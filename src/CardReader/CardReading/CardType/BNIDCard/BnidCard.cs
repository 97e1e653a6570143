using System;

namespace FensaRix.CardReader.CardReading.CardType.BNIDCard
{
    /// <summary>
    /// A BNID card: the holder, the holder's company, the card number and expiry.
    /// </summary>
    public class BnidCard : BasicCard
    {
        public string CompanyName;
        public string OrganisationNumber;
        public DateTime ExpireDate;

        public override string GetTypeString()
        {
            return "BNID";
        }
    }
}
