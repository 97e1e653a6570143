/*
 * Receives what a reader reports: a reader given this listener through IReader.SetListener calls
 * these methods for card selection, block data, card arrival and removal, button presses, progress
 * text and failures, each call naming the reader.
 */
using FensaRix.CardReader.CardReading.CardStandard;

namespace FensaRix.CardReader.CardReading
{
    /// <summary>
    /// Listener of a reader's events.
    /// </summary>
    public interface ICardReadingManager
    {
        void ReaderEvent_CardSelected(IReader reader, ICardHandle cardHandler);
        void ReaderEvent_BlockRead(IReader reader, int sectorId, int blockId, byte[] data);
        void ReaderEvent_CardDetected(IReader reader);
        void ReaderEvent_CardRemoved(IReader reader);
        void ReaderEvent_ButtonPressed(IReader reader);
        void ReaderEvent_AuthenticationError(IReader reader, int sectorId, int blockId);
        void ReaderEvent_ReadProcessing(IReader reader, string processingInfo);
        void ReaderEvent_ReadError(IReader reader, Event.ReadError errorType);
    }
}
