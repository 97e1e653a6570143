using FensaRix.CardReader.CardReading.CardStandard;

namespace FensaRix.CardReader.CardReading
{
    /// <summary>
    /// Knows one card type: recognises it (by MAD or by DESFire application), hands out the jobs
    /// that read it, collects the data and builds the card.
    /// </summary>
    public interface ICardDataReader
    {
        MifareType GetMifareType();
        MifareKey GetMasterBlockKey();
        ReadRandomUidData GetRandomUidAuthenticationKey();
        bool InitCardReading(byte[] mad, ICardHandle cardHandle);
        bool DoSpecialReading(IReader reader, ICardHandle cardHandle);
        void InitDesfireReading(long uid, bool randomUidRead);
        CardReadingJob GetNextJob();
        bool OnAuthenticationResult(SelectApplicationAndAuthenticateResult result, int applicationId);
        bool OnReadFileError(byte fileId, ReadFileErrorType errorType);
        void AddCardData(byte[] data, int sector, int block);
        void AddCardData(byte[] data, int applicationId, byte fileId, int offset, int count);
        ICard GetCard();
    }
}
