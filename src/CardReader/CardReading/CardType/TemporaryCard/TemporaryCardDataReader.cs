using System;

namespace FensaRix.CardReader.CardReading.CardType.TemporaryCard
{
    /// <summary>
    /// Reads temporary cards (Mifare Classic). MAD application id 0x5154; data sector read with
    /// key A 54454D504B41 ("TEMPKA"). Data, 24 bytes in 2 blocks: card number 16, expiry date 8
    /// (yyyyMMdd).
    /// </summary>
    public class TemporaryCardDataReader : ClassicCardDataReader
    {
        public const ushort TemporaryApplicationId = 0x5154;
        public static readonly MifareKey TemporaryKey = new MifareKey(new byte[] { 0x54, 0x45, 0x4D, 0x50, 0x4B, 0x41 });

        public TemporaryCardDataReader()
            : base(TemporaryApplicationId, TemporaryKey, 24)
        {
        }

        internal override ICard CreateCard(CardFields fields, long uid, byte[] rawData)
        {
            return new TemporaryCard
            {
                CardNumber = fields.Text(16),
                ExpireDate = fields.Date(),
                MifareId = uid,
                RawData = rawData
            };
        }
    }
}
