using System;
using System.Text;

namespace FensaRix.CardReader.CardReading.CardType.Valtti
{
    /// <summary>
    /// Reads Valtti cards (DESFire). Application 0xF50300, AES key 0 = ASCII "VALTTI AES KEY01"
    /// (56414C5454492041 4553204B45593031). File 01, MAC'd, 80 bytes: card number 16, given name
    /// 32, surname 32.
    /// </summary>
    public class ValttiCardReader : DesfireCardDataReader
    {
        public const int ValttiApplicationId = 0xF50300;
        public static readonly byte[] ValttiKey = Encoding.ASCII.GetBytes("VALTTI AES KEY01");

        public ValttiCardReader()
            : base(ValttiApplicationId, ValttiKey, new byte[] { 0x01 }, false)
        {
        }

        internal override ICard CreateCard(byte[][] files, long uid, byte[] rawData)
        {
            CardFields fields = new CardFields(files[0]);
            return new ValttiCard
            {
                CardNumber = fields.Text(16),
                GivenName = fields.Text(32),
                Surname = fields.Text(32),
                MifareId = uid,
                RawData = rawData
            };
        }
    }
}
