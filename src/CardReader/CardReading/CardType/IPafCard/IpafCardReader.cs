using System;
using System.Text;
using FensaRix.CardReader.CardReading.CardType.IPafCard.CardData;

namespace FensaRix.CardReader.CardReading.CardType.IPafCard
{
    /// <summary>
    /// Reads IPAF cards (DESFire), also those sending a random UID: the real UID is read after
    /// authenticating to this application. Application 0xF50200, AES key 0 = ASCII
    /// "IPAF AES KEY 001" (4950414620414553 204B455920303031). Files enciphered: 01, 64 bytes:
    /// forenames 32, surnames 32; 02, 24 bytes: card number 16, valid until 8 (yyyyMMdd).
    /// </summary>
    public class IpafCardReader : DesfireCardDataReader
    {
        public const int IpafApplicationId = 0xF50200;
        public static readonly byte[] IpafKey = Encoding.ASCII.GetBytes("IPAF AES KEY 001");

        public IpafCardReader()
            : base(IpafApplicationId, IpafKey, new byte[] { 0x01, 0x02 }, true)
        {
        }

        public override ReadRandomUidData GetRandomUidAuthenticationKey()
        {
            return new ReadRandomUidData(this.Key, 0, (uint)this.ApplicationId);
        }

        internal override ICard CreateCard(byte[][] files, long uid, byte[] rawData)
        {
            CardFields person = new CardFields(files[0]);
            CardFields status = new CardFields(files[1]);
            return new IpafCard
            {
                PersonObject = new PersonObject { Forenames = person.Text(32), Surnames = person.Text(32) },
                CardStatus = new CardStatus { CardNumber = status.Text(16), ValidUntilDate = status.Date() },
                MifareId = uid,
                RawData = rawData
            };
        }
    }
}
