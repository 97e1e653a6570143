namespace FensaRix.CardReader.CardReading.CardType.UnknownCard
{
    /// <summary>
    /// A card no data reader knows, or one reported by its UID only: the UID and the kind of UID
    /// (the card's MifareType, or the reading path's UID type).
    /// </summary>
    public class UnknownCard : ICard
    {
        public long Uid { get; set; }
        public byte UidType { get; set; }

        public string GetSurName()
        {
            return "";
        }

        public string GetGivenName()
        {
            return "";
        }

        public string GetCardNumber()
        {
            return this.Uid.ToString();
        }

        public long GetMifareId()
        {
            return this.Uid;
        }

        public byte[] GetRawData()
        {
            return new byte[0];
        }

        public string GetTypeString()
        {
            return "Unknown";
        }
    }
}
