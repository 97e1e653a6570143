using FensaRix.CardReader.CardReading.CardStandard;

namespace FensaRix.CardReader.CardReading
{
    /// <summary>
    /// A card reader as the card reading manager drives it. Results come back through the
    /// listener's ReaderEvent_ methods.
    /// </summary>
    public interface IReader
    {
        bool IsMultipleEmulationModesSupported { get; }
        void SetListener(ICardReadingManager listener);
        int ReleaseReader();
        void SelectCard();
        void ReadBlock(ICardHandle cardHandler, int sectorId, int blockId, MifareKey key);
        void ResetReading(ICardHandle cardHandle);
        bool IsReaderConnected();
        bool IsRequestingExtraTimeout();
        bool DoSpecialReading(ICardDataReader reader, ICardHandle cardHandle);
        IDesfireReader CreateDesfireReader(ICardHandle cardHandle);
        ICardHandle SetMifareEmulationMode(ExpectedCardReaderMifareEmulationMode mode);
    }
}
