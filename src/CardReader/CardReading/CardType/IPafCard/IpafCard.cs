/*
 * Wraps an IPAF card as its reader builds it, with holder and status objects carrying the decoded
 * fields.
 */
using FensaRix.CardReader.CardReading.CardType.IPafCard.CardData;

namespace FensaRix.CardReader.CardReading.CardType.IPafCard
{
    /// <summary>
    /// An IPAF card: the holder and the card's status.
    /// </summary>
    public class IpafCard : ICard
    {
        public PersonObject PersonObject;
        public CardStatus CardStatus;
        public long MifareId;
        public byte[] RawData;

        /// <summary>
        /// Needs PersonObject set, as IpafCardReader does, or this throws a null reference.
        /// </summary>
        public string GetSurName()
        {
            return this.PersonObject.Surnames;
        }

        public string GetGivenName()
        {
            return this.PersonObject.Forenames;
        }

        public string GetCardNumber()
        {
            return this.CardStatus.CardNumber;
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
            return "IPAF";
        }
    }
}
