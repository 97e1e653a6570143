namespace FensaRix.CardReader.CardReading.CardType.PivCard
{
    /// <summary>
    /// A PIV card: the holder's name and the card number.
    /// </summary>
    public class PivCard : BasicCard
    {
        public override string GetTypeString()
        {
            return "PIV";
        }
    }
}
