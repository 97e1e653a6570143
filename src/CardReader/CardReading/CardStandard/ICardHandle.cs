namespace FensaRix.CardReader.CardReading.CardStandard
{
    /// <summary>
    /// A selected card as a reader hands it to the card reading manager.
    /// </summary>
    public interface ICardHandle
    {
        long GetMifareId();
        MifareType GetMifareType();
        MifareSize GetMifareSize();
    }
}
