using System;

namespace FensaRix.CardReader.CardReading.CardType.ID06Card
{
    /// <summary>
    /// Reads ID06 cards (Mifare Classic). MAD application id 0x5106; data sectors read with key A
    /// 494430364B41 ("ID06KA"). Data, 201 bytes in 13 blocks: company name 32, organisation
    /// number 16, given name 32, surname 32, phone number 16, relative's name 32, relative's phone
    /// number 16, card number 16, expiry date 8 (yyyyMMdd), high version 1, low version 1.
    /// </summary>
    public class Id06CardDataReader : ClassicCardDataReader
    {
        public const ushort Id06ApplicationId = 0x5106;
        public static readonly MifareKey Id06Key = new MifareKey(new byte[] { 0x49, 0x44, 0x30, 0x36, 0x4B, 0x41 });

        public Id06CardDataReader()
            : base(Id06ApplicationId, Id06Key, 201)
        {
        }

        internal override ICard CreateCard(CardFields fields, long uid, byte[] rawData)
        {
            return new Id06Card
            {
                CompanyName = fields.Text(32),
                OrganisationNumber = fields.Text(16),
                GivenName = fields.Text(32),
                Surname = fields.Text(32),
                PhoneNumber = fields.Text(16),
                RelativeName = fields.Text(32),
                RelativePhoneNumber = fields.Text(16),
                CardNumber = fields.Text(16),
                ExpireDate = fields.Date(),
                HighVersion = fields.Byte(),
                LowVersion = fields.Byte(),
                MifareId = uid,
                RawData = rawData
            };
        }
    }
}
