/*
 * Event data that hands one read card, as an ICard, to handlers.
 */
using System;

namespace FensaRix.CardReader.CardReading.Event
{
    public class EventCardRead : EventArgs
    {
        public readonly ICard Card;

        public EventCardRead(ICard card)
        {
            Card = card;
        }
    }
}
