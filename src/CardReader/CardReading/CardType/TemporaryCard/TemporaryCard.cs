using System;

namespace FensaRix.CardReader.CardReading.CardType.TemporaryCard
{
    /// <summary>
    /// A temporary card: a card number and its expiry, no holder.
    /// </summary>
    public class TemporaryCard : BasicCard
    {
        public DateTime ExpireDate;

        public override string GetTypeString()
        {
            return "Temporary";
        }
    }
}
