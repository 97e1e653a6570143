/*
 * Event data reporting read progress as blocks read out of blocks to read, for example 4 of 9.
 */
using System;

namespace FensaRix.CardReader.CardReading.Event
{
    public class EventReadStep2 : EventArgs
    {
        public readonly int BlocksRead;
        public readonly int BlocksToRead;

        public EventReadStep2(int blocksRead, int blocksToRead)
        {
            BlocksRead = blocksRead;
            BlocksToRead = blocksToRead;
        }
    }
}
