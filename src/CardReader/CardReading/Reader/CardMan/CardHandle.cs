/*
 * Holds state for one connected card: the native handle given at construction, the Mifare id, size
 * and type that callers set later, and public fields for the last authenticated sector and Mifare
 * mode.
 */
using FensaRix.CardReader.CardReading.CardStandard;

namespace FensaRix.CardReader.CardReading.Reader.CardMan
{
  class CardHandle : ICardHandle
  {
    public nint    HandleCard;
    /// <summary>
    /// Starts at -1 until a caller stores a sector number.
    /// </summary>
    public int LatestAthenticatedSector = -1;
    public bool    MifareModeIsEnabled;

    long MifareID;
    MifareType Mifaretype;
    MifareSize _MifareSize;

    /// <summary>
    /// Size is not set here, so it keeps its enum default until SetMifareId is called.
    /// </summary>
    public CardHandle(nint handle)
    {
      HandleCard = handle;
      MifareID = 0;
      Mifaretype = MifareType.NA;
    }

    public long GetMifareId()
    {
      return MifareID;
    }

    /// <summary>
    /// Id and size are stored together, because no other method sets the size.
    /// </summary>
    public void SetMifareId(long mifare_id, MifareSize size)
    {
          MifareID = mifare_id;
          _MifareSize = size;
    }

    public MifareType GetMifareType()
    {
      return Mifaretype;
    }

    public void SetMifareType(MifareType mifaretype)
    {
      Mifaretype = mifaretype;
    }

    public MifareSize GetMifareSize()
    {
          return _MifareSize;
    }
  }
}
