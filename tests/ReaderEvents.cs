using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FensaRix.CardReader.CardReading;
using FensaRix.CardReader.CardReading.CardStandard;
using FensaRix.CardReader.CardReading.Event;
using Xunit;

namespace FensaRix.Selvovan.Reader.Tests
{
    /// <summary>
    /// Stands as a reader's listener in the tests and records what the reader reports, one line
    /// of text per event, in one queue with the test's other events; the selected card's handle
    /// is kept.
    /// </summary>
    internal class ReaderEvents : ICardReadingManager
    {
        private readonly BlockingCollection<string> Events = new BlockingCollection<string>();
        public ICardHandle Selected;

        /// <summary>
        /// Records an event of another source beside the reader's, such as a GnetPlus port event.
        /// </summary>
        public void Add(string text)
        {
            this.Events.Add(text);
        }

        /// <summary>
        /// Waits for the expected event, dropping the ones before it; returns it, or all events
        /// seen instead.
        /// </summary>
        public string Await(string expected, int timeout = 5000)
        {
            List<string> seen = new List<string>();
            string e;
            while (this.Events.TryTake(out e, timeout))
            {
                if (e == expected)
                {
                    return e;
                }
                seen.Add(e);
            }
            return "not seen; got: " + string.Join(", ", seen);
        }

        public void Expect(string expected, int timeout = 5000)
        {
            Assert.Equal(expected, this.Await(expected, timeout));
        }

        /// <summary>
        /// The events recorded so far, in order.
        /// </summary>
        public string[] Take()
        {
            List<string> events = new List<string>();
            string e;
            while (this.Events.TryTake(out e))
            {
                events.Add(e);
            }
            return events.ToArray();
        }

        public void ReaderEvent_CardSelected(IReader reader, ICardHandle cardHandler)
        {
            this.Selected = cardHandler;
            this.Add("CardSelected " + cardHandler.GetMifareId().ToString("X8"));
        }

        public void ReaderEvent_BlockRead(IReader reader, int sectorId, int blockId, byte[] data) => this.Add("BlockRead " + sectorId + ":" + blockId + " " + BitConverter.ToString(data));
        public void ReaderEvent_CardDetected(IReader reader) => this.Add("CardDetected");
        public void ReaderEvent_CardRemoved(IReader reader) => this.Add("CardRemoved");
        public void ReaderEvent_ButtonPressed(IReader reader) => this.Add("ButtonPressed");
        public void ReaderEvent_AuthenticationError(IReader reader, int sectorId, int blockId) => this.Add("AuthenticationError " + sectorId + ":" + blockId);
        public void ReaderEvent_ReadProcessing(IReader reader, string processingInfo) { }
        public void ReaderEvent_ReadError(IReader reader, ReadError errorType) => this.Add("ReadError " + errorType);
    }
}
