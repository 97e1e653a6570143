using System;

namespace FensaRix.CardReader.CardReading.CardType.CscsCard
{
    /// <summary>
    /// A CSCS card of the older kind. No data reader makes one; it holds what the main window
    /// shows of it.
    /// </summary>
    public class CscsCard : BasicCard
    {
        public DateTime ExpireDate;
        public int CscsSchemeID;
        public int CscsCardType;
        public int CscsOccupation1;
        public int CscsOccupation2;
        public int CscsOccupation3;

        public override string GetTypeString()
        {
            return "CSCS";
        }
    }
}
