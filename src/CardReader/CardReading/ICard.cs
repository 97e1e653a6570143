namespace FensaRix.CardReader.CardReading
{
    /// <summary>
    /// A card that has been read.
    /// </summary>
    public interface ICard
    {
        string GetSurName();
        string GetGivenName();
        string GetCardNumber();
        long GetMifareId();
        byte[] GetRawData();
        string GetTypeString();
    }
}
