using System;

namespace FensaRix.CardReader.CardReading.CardType.IPafCard.CardData
{
    /// <summary>
    /// The status of an IPAF card: its number and how long it is valid.
    /// </summary>
    public class CardStatus
    {
        public string CardNumber;
        public DateTime ValidUntilDate;
    }
}
