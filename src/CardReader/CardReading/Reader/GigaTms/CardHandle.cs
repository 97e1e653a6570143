using FensaRix.CardReader.CardReading.CardStandard;

namespace FensaRix.CardReader.CardReading.Reader.GigaTms
{
    /// <summary>
    /// A card selected through the GnetPlus reader: its uid, and the sector last authenticated
    /// with this handle (-1 for none). The reader reads Mifare Classic cards only.
    /// </summary>
    public class CardHandle : ICardHandle
    {
        private readonly long MifareId;
        private readonly MifareSize Size;
        public int LatestAuthenticatedSector = -1;

        public CardHandle(long mifareId, MifareSize size)
        {
            MifareId = mifareId;
            Size = size;
        }

        public long GetMifareId()
        {
            return MifareId;
        }

        public MifareType GetMifareType()
        {
            return MifareType.Mifare;
        }

        public MifareSize GetMifareSize()
        {
            return Size;
        }
    }
}
