namespace FensaRix.CardReader.CardReading.CardStandard
{
    /// <summary>
    /// Uid size of a card: the readers name a 4-byte uid Classic, FourBytes or Size1K, and a
    /// 7-byte uid Plus or Size2K.
    /// </summary>
    public enum MifareSize
    {
        Unknown = 0,
        Classic = 1,
        FourBytes = Classic,
        Size1K = Classic,
        Plus = 2,
        Size2K = Plus,
    }
}
