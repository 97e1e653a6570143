/*
 * Lists the outcomes reported for a serial port: opening, closing, and finding or losing a reader.
 */
namespace FensaRix.CardReader.CardReading.Reader.GigaTms
{
    public enum GnetPlusComPortEventType
    {
        OpenOk,
        OpenFailed,
        ReaderFound,
        ReaderDisconnected,
        PortClosed,
        NoReaderFound,
    }
}
