using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace FensaRix.CardReader.CardReading.CardType.CscsCardSmart
{
    /// <summary>
    /// Reads CSCS smart cards (DESFire). Application 0xF50400, AES key 0 = ASCII
    /// "CSCS AES KEY 001" (4353435320414553 204B455920303031). Files MAC'd: 01, 200 bytes: title
    /// 16, given name 32, surname 32, CSCS number 16, expiry date 8 (yyyyMMdd), card colour 16,
    /// foil 16, scheme name 32, card type 32; 02: the holder's photo and 03: the scheme's logo, each
    /// an image file (PNG, JPEG...), empty for none.
    /// </summary>
    public class CscsCardSmartReader : DesfireCardDataReader
    {
        public const int CscsApplicationId = 0xF50400;
        public static readonly byte[] CscsKey = Encoding.ASCII.GetBytes("CSCS AES KEY 001");

        /// <summary>
        /// The card is read through the reader's own DESFire commands, so there is no separate
        /// smart card interface to start: autoInitSmartCardApi changes nothing.
        /// </summary>
        public CscsCardSmartReader(bool autoInitSmartCardApi)
            : base(CscsApplicationId, CscsKey, new byte[] { 0x01, 0x02, 0x03 }, false)
        {
        }

        internal override ICard CreateCard(byte[][] files, long uid, byte[] rawData)
        {
            CardFields fields = new CardFields(files[0]);
            return new CscsCardSmart
            {
                Title = fields.Text(16),
                GivenName = fields.Text(32),
                Surname = fields.Text(32),
                CscsNumber = fields.Text(16),
                ExpireDate = fields.Date(),
                CardColour = fields.Text(16),
                Foil = fields.Text(16),
                SchemeName = fields.Text(32),
                CardType = fields.Text(32),
                PersonImage = ToImage(files[1]),
                LogoImage = ToImage(files[2]),
                MifareId = uid,
                RawData = rawData
            };
        }

        /// <summary>
        /// The image held in a file; the stream stays open for the image's lifetime.
        /// </summary>
        private static Image ToImage(byte[] file)
        {
            return file.Length == 0 ? null : Image.FromStream(new MemoryStream(file));
        }
    }
}
