using System;
using System.Globalization;
using System.Text;

namespace FensaRix.CardReader.CardReading.CardType
{
    /// <summary>
    /// Reads the fixed-length fields of a card's data one after the other: text is UTF-8 padded
    /// with zero bytes, a date is 8 ASCII digits yyyyMMdd (zeros or blank for none).
    /// </summary>
    internal class CardFields
    {
        private readonly byte[] Data;
        private int Offset;

        public CardFields(byte[] data)
        {
            this.Data = data;
            this.Offset = 0;
        }

        /// <summary>
        /// The next text field of the given length, without its padding.
        /// </summary>
        public string Text(int length)
        {
            string text = Encoding.UTF8.GetString(this.Data, this.Offset, length);
            this.Offset += length;
            int end = text.IndexOf('\0');
            return (end < 0 ? text : text.Substring(0, end)).Trim();
        }

        /// <summary>
        /// The next date field; DateTime.MinValue when it holds no date.
        /// </summary>
        public DateTime Date()
        {
            string text = this.Text(8);
            if (text.Length == 0 || text == "00000000")
            {
                return DateTime.MinValue;
            }
            return DateTime.ParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The next one-byte number.
        /// </summary>
        public byte Byte()
        {
            return this.Data[this.Offset++];
        }
    }
}
