namespace FensaRix.CardReader.CardReading.CardType.IPafCard.CardData
{
    /// <summary>
    /// The holder of an IPAF card.
    /// </summary>
    public class PersonObject
    {
        public string Forenames;
        public string Surnames;
    }
}
