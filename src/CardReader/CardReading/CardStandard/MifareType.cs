namespace FensaRix.CardReader.CardReading.CardStandard
{
    /// <summary>
    /// Card family. The card data readers name the families Mifare and Desfire, the Omnikey
    /// reader MifareClassic and MifareDesfire: both names of a family share one value.
    /// </summary>
    public enum MifareType
    {
        NA = 0,
        MifareClassic = 1,
        Mifare = MifareClassic,
        MifareDesfire = 2,
        Desfire = MifareDesfire,
    }
}
