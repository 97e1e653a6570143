namespace FensaRix.CardReader.CardReading.CardType.IevoFingerPrintCard
{
    /// <summary>
    /// A fingerprint read on an iEvo reader, identified by its number. No data reader makes one;
    /// the main window only tests for it.
    /// </summary>
    public class IevoFingerPrintCard : ICard
    {
        public string CardNumber;
        public long MifareId;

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
            return this.CardNumber;
        }

        public long GetMifareId()
        {
            return this.MifareId;
        }

        public byte[] GetRawData()
        {
            return new byte[0];
        }

        public string GetTypeString()
        {
            return "iEvo fingerprint";
        }
    }
}
