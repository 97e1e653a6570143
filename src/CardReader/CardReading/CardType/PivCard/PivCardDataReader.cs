using System;
using System.Text;

namespace FensaRix.CardReader.CardReading.CardType.PivCard
{
    /// <summary>
    /// Reads PIV cards (DESFire). Application 0xF50100, AES key 0 = ASCII "PIV AES KEY 0001"
    /// (5049562041455320 4B45592030303031). File 01, MAC'd, 80 bytes: card number 16, given name
    /// 32, surname 32.
    /// </summary>
    public class PivCardDataReader : DesfireCardDataReader
    {
        public const int PivApplicationId = 0xF50100;
        public static readonly byte[] PivKey = Encoding.ASCII.GetBytes("PIV AES KEY 0001");

        public PivCardDataReader()
            : base(PivApplicationId, PivKey, new byte[] { 0x01 }, false)
        {
        }

        internal override ICard CreateCard(byte[][] files, long uid, byte[] rawData)
        {
            CardFields fields = new CardFields(files[0]);
            return new PivCard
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
