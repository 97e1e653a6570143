namespace FensaRix.CardReader.CardReading.CardType
{
    /// <summary>
    /// What most card types hold alike: the holder's name, the card number, the uid and the bytes
    /// read. Each type names itself.
    /// </summary>
    public abstract class BasicCard : ICard
    {
        public string GivenName = "";
        public string Surname = "";
        public string CardNumber;
        public long MifareId;
        public byte[] RawData = new byte[0];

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

        public abstract string GetTypeString();
    }
}
