using System;

namespace FensaRix.CardReader.CardReading.CardType.CscsCard
{
    /// <summary>
    /// A CSCS card of the older kind. No data reader makes one; it holds what the main window
    /// shows of it.
    /// </summary>
    public class CscsCard : ICard
    {
        public string GivenName;
        public string Surname;
        public string CardNumber;
        public DateTime ExpireDate;
        public int CscsSchemeID;
        public int CscsCardType;
        public int CscsOccupation1;
        public int CscsOccupation2;
        public int CscsOccupation3;
        public long MifareId;
        public byte[] RawData = new byte[0];

        public string GetSurName()
        {
            return this.Surname;
        }

        public string GetGivenName()
        {
            return this.GivenName;
        }

        public string GetCardNumber()
        {
            return this.CardNumber;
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
            return "CSCS";
        }
    }
}
