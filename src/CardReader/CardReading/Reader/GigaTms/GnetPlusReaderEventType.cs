/*
 * Outcomes of reader requests, each paired with its failure: reader info, alive test, card
 * detection and key deletion.
 */
namespace FensaRix.CardReader.CardReading.Reader.GigaTms
{
    public enum GnetPlusReaderEventType
    {
        ReaderInfo,
        GetReaderInfoFailed,

        ReaderAlive,
        ReaderAliveTestFailed,

        CardDetectionOn,
        CardDetectionFailed,

        KeysDeleted,
        KeysDeletedFailed,
    }
}
