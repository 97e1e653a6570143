namespace FensaRix.CardReader.CardReading.Event
{
    /// <summary>
    /// Why a read failed. The readers and the card reading manager raise one set of names, the
    /// main window reads another: names of the same meaning share a value.
    /// </summary>
    public enum ReadError
    {
        NoCard = 1,
        ErrorNoCard = NoCard,
        ReadingCancelled = NoCard,
        UnknownCardType = 2,
        ErrorUnknownCard = UnknownCardType,
        Timeout = 3,
        ErrorTimeOut = Timeout,
        UsingBadKey = 4,
        ErrorBadKeys = UsingBadKey,
        UnexpectedError = 5,
        ErrorUnknown = UnexpectedError,
        Other = UnexpectedError,
    }
}
