/*
 * Event data pairing a read error with a card's uid.
 */
using System;

namespace FensaRix.CardReader.CardReading.Event
{
    public class EventReadError : EventArgs
    {
        public readonly ReadError Error;
        /// <summary>
        /// Unsigned, unlike the long uids of ICard.
        /// </summary>
        public readonly ulong Uid;

        public EventReadError(ReadError error, ulong uid)
        {
            Error = error;
            Uid = uid;
        }
    }
}
