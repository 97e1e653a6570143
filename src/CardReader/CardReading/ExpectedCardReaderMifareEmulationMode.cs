namespace FensaRix.CardReader.CardReading
{
    /// <summary>
    /// Mifare emulation mode asked of the reader. The card reading manager names the modes by
    /// where the emulation runs, the Omnikey reader by its preferred mode; each pair is one value
    /// (Next preferred sends ONCARD_MIFARE_EMULATION_ENABLED, Plus preferred DISABLED).
    /// </summary>
    public enum ExpectedCardReaderMifareEmulationMode
    {
        MifareNextPrefered = 0,
        OnCardMifareEmulation = MifareNextPrefered,
        MifarePlusPrefered = 1,
        HostSideMifareEmulation = MifarePlusPrefered,
    }
}
