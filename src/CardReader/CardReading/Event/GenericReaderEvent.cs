using System;

namespace FensaRix.CardReader.CardReading.Event
{
    public class GenericReaderEvent : EventArgs
    {
        /// <summary>
        /// The card reading manager raises ReadStart, CardIn and CardRemoved; the main window
        /// reads them as CardInserted, CardDetected and CardLost.
        /// </summary>
        public enum GenericReaderEventType
        {
            ReadStart = 1,
            CardInserted = ReadStart,
            CardIn = 2,
            CardDetected = CardIn,
            CardRemoved = 3,
            CardLost = CardRemoved,
            ButtonPressed = 4,
            CardReadDone = 5,
        }

        public readonly GenericReaderEventType EventType;

        public GenericReaderEvent(GenericReaderEventType eventType)
        {
            EventType = eventType;
        }
    }
}
