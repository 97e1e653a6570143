/*
 * Event data for a reader: what happened, as a GnetPlusReaderEventType, and a text describing the
 * reader.
 */
using System;
using FensaRix.CardReader.CardReading.Reader.GigaTms;

namespace FensaRix.CardReader.CardReading.Event
{
    public class EventReader : EventArgs
    {
        public readonly GnetPlusReaderEventType EventType;
        public readonly string ReaderInfo;

        public EventReader(GnetPlusReaderEventType eventType, string readerInfo)
        {
            EventType = eventType;
            ReaderInfo = readerInfo;
        }
    }
}
