/*
 * Event data naming a COM port, a speed and what happened on that port, as a
 * GnetPlusComPortEventType.
 */
using System;
using FensaRix.CardReader.CardReading.Reader.GigaTms;

namespace FensaRix.CardReader.CardReading.Event
{
    public class EventComPort : EventArgs
    {
        public readonly GnetPlusComPortEventType Type;
        public readonly string ComPort;
        public readonly int Speed;

        public EventComPort(GnetPlusComPortEventType type, string comPort, int speed)
        {
            Type = type;
            ComPort = comPort;
            Speed = speed;
        }
    }
}
