namespace FensaRix.CardReader.CardReading.CardType.Valtti
{
    /// <summary>
    /// A Valtti card: the holder's name and the card number.
    /// </summary>
    public class ValttiCard : BasicCard
    {
        public override string GetTypeString()
        {
            return "Valtti";
        }
    }
}
