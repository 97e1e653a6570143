using System;

namespace FensaRix.CardReader.CardReading.CardType.BNIDCard
{
    /// <summary>
    /// Reads BNID cards (Mifare Classic). MAD application id 0x5142; data sectors read with key A
    /// 424E49444B41 ("BNIDKA"). Data, 136 bytes in 9 blocks: company name 32, organisation
    /// number 16, given name 32, surname 32, card number 16, expiry date 8 (yyyyMMdd).
    /// </summary>
    public class BnidCardDataReader : ClassicCardDataReader
    {
        public const ushort BnidApplicationId = 0x5142;
        public static readonly MifareKey BnidKey = new MifareKey(new byte[] { 0x42, 0x4E, 0x49, 0x44, 0x4B, 0x41 });

        public BnidCardDataReader()
            : base(BnidApplicationId, BnidKey, 136)
        {
        }

        internal override ICard CreateCard(CardFields fields, long uid, byte[] rawData)
        {
            return new BnidCard
            {
                CompanyName = fields.Text(32),
                OrganisationNumber = fields.Text(16),
                GivenName = fields.Text(32),
                Surname = fields.Text(32),
                CardNumber = fields.Text(16),
                ExpireDate = fields.Date(),
                MifareId = uid,
                RawData = rawData
            };
        }
    }
}
