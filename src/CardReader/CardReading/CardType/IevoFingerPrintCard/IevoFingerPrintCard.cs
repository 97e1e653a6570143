namespace FensaRix.CardReader.CardReading.CardType.IevoFingerPrintCard
{
    /// <summary>
    /// A fingerprint read on an iEvo reader, identified by its number. No data reader makes one;
    /// the main window only tests for it.
    /// </summary>
    public class IevoFingerPrintCard : BasicCard
    {
        public override string GetTypeString()
        {
            return "iEvo fingerprint";
        }
    }
}
