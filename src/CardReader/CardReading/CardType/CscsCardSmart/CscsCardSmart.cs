/*
 * Holds what the CSCS smart card reader decodes from the card's three files: text fields, expiry,
 * two images, uid and raw bytes. The getters return the fields unchanged, and the fields are
 * public and set by object initializer, so nothing here checks them.
 */
using System;
using System.Drawing;

namespace FensaRix.CardReader.CardReading.CardType.CscsCardSmart
{
    /// <summary>
    /// A CSCS smart card: the holder with photo, the card's scheme with its logo, and what the
    /// card shows (colour, foil, type).
    /// </summary>
    public class CscsCardSmart : ICard
    {
        public string Title;
        public string GivenName;
        public string Surname;
        public string CscsNumber;
        /// <summary>
        /// DateTime.MinValue means the card holds no date, as CardFields.Date returns for a blank
        /// or all-zero field.
        /// </summary>
        public DateTime ExpireDate;
        public string CardColour;
        public string Foil;
        public string SchemeName;
        public string CardType;
        /// <summary>
        /// Null when the matching card file is empty; otherwise the image is built over a stream of
        /// that file's bytes.
        /// </summary>
        public Image PersonImage;
        public Image LogoImage;
        public long MifareId;
        /// <summary>
        /// Files 01, 02 and 03 joined in that order, as the DESFire reader builds them.
        /// </summary>
        public byte[] RawData;

        /// <summary>
        /// The expiry date as shown, empty when the card has none.
        /// </summary>
        public string ExpireDateString
        {
            get
            {
                // A real date prints in the current culture's short format, so the shown text
                // changes with the machine's culture.
                return this.ExpireDate == DateTime.MinValue ? "" : this.ExpireDate.ToShortDateString();
            }
        }

        public string GetTitle()
        {
            return this.Title;
        }

        public string GetCscsNumber()
        {
            return this.CscsNumber;
        }

        public string GetCardColour()
        {
            return this.CardColour;
        }

        public string GetFoil()
        {
            return this.Foil;
        }

        public string GetSchemeName()
        {
            return this.SchemeName;
        }

        public string GetCardType()
        {
            return this.CardType;
        }

        public string GetSurName()
        {
            return this.Surname;
        }

        public string GetGivenName()
        {
            return this.GivenName;
        }

        /// <summary>
        /// Returns the same value as GetCscsNumber.
        /// </summary>
        public string GetCardNumber()
        {
            return this.CscsNumber;
        }

        public long GetMifareId()
        {
            return this.MifareId;
        }

        public byte[] GetRawData()
        {
            return this.RawData;
        }

        public string GetTypeString()
        {
            return "CSCS smart";
        }
    }
}
