namespace FensaRix.CardReader.CardReading.CardType.Valtti
{
    /// <summary>
    /// A Valtti card: the holder's name and the card number.
    /// </summary>
    public class ValttiCard : ICard
    {
        public string CardNumber;
        public string GivenName;
        public string Surname;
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
            return "Valtti";
        }
    }
}
