using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FensaRix.CardReader.CardReading;
using FensaRix.CardReader.CardReading.CardStandard;
using FensaRix.CardReader.CardReading.CardType.BNIDCard;
using FensaRix.CardReader.CardReading.CardType.CscsCardSmart;
using FensaRix.CardReader.CardReading.CardType.ID06Card;
using FensaRix.CardReader.CardReading.CardType.IPafCard;
using FensaRix.CardReader.CardReading.CardType.PivCard;
using FensaRix.CardReader.CardReading.CardType.TemporaryCard;
using FensaRix.CardReader.CardReading.CardType.UnknownCard;
using FensaRix.CardReader.CardReading.CardType.Valtti;
using FensaRix.CardReader.CardReading.Event;
using Xunit;

namespace FensaRix.Selvovan.Reader.Tests
{
    /// <summary>
    /// CardReadingManager with its card data readers, reading the card files of stubs/cards.
    /// </summary>
    public class CardReadingTests
    {
        [Theory]
        [InlineData("id06.card", "4D3C2B1A|Bygg och Montage AB|556677-8899|Anna|Svensson|+46701234567|Erik Svensson|+46707654321|ID06-0001234|2028-12-31|1.2")]
        [InlineData("bnid.card", "4D3C2B3A|Stål & Betong AS|987654321|Ola|Nordmann|BN-778899|2027-11-30")]
        [InlineData("temporary.card", "4D3C2B4A|TMP-000042|2027-06-15")]
        [InlineData("ipaf.card", "F6E5D4C3B2A104|John Michael|Smith|IPAF-5551234|2029-03-01")]
        [InlineData("ipaf-random-uid.card", "F7E5D4C3B2A104|John Michael|Smith|IPAF-5551234|2029-03-01")]
        [InlineData("valtti.card", "F6E5D4C3B2B104|Valtti|Matti|Virtanen|VT-1234567")]
        [InlineData("piv.card", "F6E5D4C3B2C104|PIV|Jane|Doe|PIV-0099887")]
        [InlineData("cscs-smart.card", "F6E5D4C3B2D104|Mr|David|Jones|CSCS-246810|2030-01-01|Gold|Hologram|CSCS|Supervisor|20x20|20x20")]
        public void ReadsEachCardTypeWithItsFields(string cardFile, string expected)
        {
            EventCardRead read = Assert.IsType<EventCardRead>(Read(cardFile, true));
            Assert.Equal(expected, Describe(read.Card));
            Assert.NotEmpty(read.Card.GetRawData());
        }

        [Theory]
        [InlineData("unknown.card", 0x4D3C2B5AL, MifareType.Mifare)]
        [InlineData("unknown-desfire.card", 0xF6E5D4C3B2E104L, MifareType.Desfire)]
        public void UnknownCardsComeOutWithTheirUid(string cardFile, long uid, MifareType type)
        {
            UnknownCard card = Assert.IsType<UnknownCard>(Assert.IsType<EventCardRead>(Read(cardFile, true)).Card);
            Assert.Equal(uid, card.Uid);
            Assert.Equal((byte)type, card.UidType);
        }

        [Fact]
        public void CscsSmartCardsAreSkippedWhileCscsSupportIsOff()
        {
            Assert.IsType<UnknownCard>(Assert.IsType<EventCardRead>(Read("cscs-smart.card", false)).Card);
        }

        [Fact]
        public void DataSectorsRefusingTheKeyGiveABadKeyError()
        {
            EventReadError error = Assert.IsType<EventReadError>(Read("wrong-key.card", true));
            Assert.Equal(ReadError.UsingBadKey, error.Error);
            Assert.Equal(0x4D3C2B2AUL, error.Uid);
        }

        /// <summary>
        /// Places the card on a reader as the program has it and returns the first read or error
        /// event.
        /// </summary>
        private static EventArgs Read(string cardFile, bool enableCscs)
        {
            CardReadingManager manager = new CardReadingManager(false) { EnableCscsSupport = enableCscs };
            TaskCompletionSource<EventArgs> result = new TaskCompletionSource<EventArgs>();
            manager.OnCardRead += (sender, e) => result.TrySetResult(e);
            manager.OnReadError += (sender, e) => result.TrySetResult(e);
            CardFileReader reader = new CardFileReader(CardFilePath(cardFile));
            manager.Reader = reader;
            manager.ReaderEvent_CardDetected(reader);
            Assert.True(result.Task.Wait(15000), "no read event");
            return result.Task.Result;
        }

        private static string CardFilePath(string name)
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "cards")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs", "cards", name);
        }

        /// <summary>
        /// The card's UID and the fields the main window shows of it.
        /// </summary>
        private static string Describe(ICard card)
        {
            Func<DateTime, string> day = d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            List<string> fields = new List<string> { card.GetMifareId().ToString("X") };
            if (card is Id06Card i)
            {
                fields.AddRange(new[] { i.CompanyName, i.OrganisationNumber, i.GivenName, i.Surname, i.PhoneNumber, i.RelativeName, i.RelativePhoneNumber, i.CardNumber, day(i.ExpireDate), i.HighVersion + "." + i.LowVersion });
            }
            else if (card is BnidCard b)
            {
                fields.AddRange(new[] { b.CompanyName, b.OrganisationNumber, b.GivenName, b.Surname, b.CardNumber, day(b.ExpireDate) });
            }
            else if (card is TemporaryCard t)
            {
                fields.AddRange(new[] { t.CardNumber, day(t.ExpireDate) });
            }
            else if (card is IpafCard p)
            {
                fields.AddRange(new[] { p.PersonObject.Forenames, p.PersonObject.Surnames, p.GetCardNumber(), day(p.CardStatus.ValidUntilDate) });
            }
            else if (card is CscsCardSmart c)
            {
                fields.AddRange(new[] { c.GetTitle(), c.GetGivenName(), c.GetSurName(), c.GetCscsNumber(), day(c.ExpireDate), c.GetCardColour(), c.GetFoil(), c.GetSchemeName(), c.GetCardType(), c.PersonImage.Width + "x" + c.PersonImage.Height, c.LogoImage.Width + "x" + c.LogoImage.Height });
            }
            else if (card is ValttiCard || card is PivCard)
            {
                fields.AddRange(new[] { card.GetTypeString(), card.GetGivenName(), card.GetSurName(), card.GetCardNumber() });
            }
            return string.Join("|", fields);
        }
    }

    /// <summary>
    /// Test double of a PC/SC reader with one card on it, answering from a card file in the shared
    /// format (stubs/cards): Mifare Classic blocks under their sector's key A, DESFire files under
    /// their application's AES key.
    /// </summary>
    internal class CardFileReader : IReader, IDesfireReader, ICardHandle
    {
        private readonly bool Desfire;
        private readonly byte[] Uid;
        private readonly bool RandomUid;
        private readonly Dictionary<int, string> SectorKeys = new Dictionary<int, string>();
        private readonly Dictionary<string, byte[]> Blocks = new Dictionary<string, byte[]>();
        private readonly Dictionary<uint, string> AppKeys = new Dictionary<uint, string>();
        private readonly Dictionary<string, Tuple<string, byte[]>> Files = new Dictionary<string, Tuple<string, byte[]>>();
        private ICardReadingManager Listener;
        private byte[] SentUid;
        private uint? Application;

        public CardFileReader(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                string[] w = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0)
                {
                    continue;
                }
                switch (w[0].ToLowerInvariant())
                {
                    case "desfire": this.Desfire = true; break;
                    case "uid": this.Uid = Bytes(w[1]); break;
                    case "random-uid": this.RandomUid = true; break;
                    case "sector": this.SectorKeys[int.Parse(w[1])] = w[2].ToUpperInvariant(); break;
                    case "block": this.Blocks[w[1] + ":" + w[2]] = Bytes(w[3]); break;
                    case "app": this.AppKeys[Convert.ToUInt32(w[1], 16)] = w[2].ToUpperInvariant(); break;
                    case "file":
                        byte[] data = w[4].StartsWith("@") ? File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(path), w[4].Substring(1))) : Bytes(w[4]);
                        this.Files[Convert.ToUInt32(w[1], 16) + ":" + Convert.ToByte(w[2], 16)] = Tuple.Create(w[3].ToLowerInvariant(), data);
                        break;
                }
            }
        }

        private static byte[] Bytes(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        private static long ToId(byte[] uid)
        {
            long id = 0;
            for (int i = uid.Length - 1; i >= 0; i--)
            {
                id = (id << 8) | uid[i];
            }
            return id;
        }

        public bool IsMultipleEmulationModesSupported => false;
        public void SetListener(ICardReadingManager listener) => this.Listener = listener;
        public int ReleaseReader() => 0;
        public bool IsReaderConnected() => true;
        public bool IsRequestingExtraTimeout() => false;
        public bool DoSpecialReading(ICardDataReader reader, ICardHandle cardHandle) => false;
        public IDesfireReader CreateDesfireReader(ICardHandle cardHandle) => this;
        public ICardHandle SetMifareEmulationMode(ExpectedCardReaderMifareEmulationMode mode) => null;
        public void ResetReading(ICardHandle cardHandle) => this.Application = null;

        public void SelectCard()
        {
            this.SentUid = this.RandomUid ? new byte[] { 0x08, (byte)DateTime.Now.Ticks, 0x5A, 0xA5 } : this.Uid;
            this.Listener.ReaderEvent_CardSelected(this, this);
        }

        public void ReadBlock(ICardHandle cardHandler, int sectorId, int blockId, MifareKey key)
        {
            if (key != null && this.SectorKeys.TryGetValue(sectorId, out string sectorKey) && sectorKey == BitConverter.ToString(key.Key).Replace("-", ""))
            {
                this.Blocks.TryGetValue(sectorId + ":" + blockId, out byte[] data);
                this.Listener.ReaderEvent_BlockRead(this, sectorId, blockId, data ?? new byte[16]);
            }
            else
            {
                this.Listener.ReaderEvent_AuthenticationError(this, sectorId, blockId);
            }
        }

        public long GetMifareId() => ToId(this.SentUid);
        public MifareType GetMifareType() => this.Desfire ? MifareType.Desfire : MifareType.Mifare;
        public MifareSize GetMifareSize() => this.SentUid.Length == 4 ? MifareSize.FourBytes : MifareSize.Plus;

        public SelectApplicationAndAuthenticateResult SelectApplicationAndAuthenticate(uint application_id, byte key_number, byte[] key)
        {
            this.Application = null;
            if (!this.AppKeys.TryGetValue(application_id, out string appKey))
            {
                return SelectApplicationAndAuthenticateResult.ApplicationNotFound;
            }
            if (key_number != 0 || appKey != BitConverter.ToString(key).Replace("-", ""))
            {
                return SelectApplicationAndAuthenticateResult.AutenticationFailed;
            }
            this.Application = application_id;
            return SelectApplicationAndAuthenticateResult.Success;
        }

        private Tuple<string, byte[]> FindFile(byte fileId)
        {
            this.Files.TryGetValue(this.Application + ":" + fileId, out Tuple<string, byte[]> file);
            return this.Application == null ? null : file;
        }

        public FileSettingsInfo GetFileSettings(byte file_id)
        {
            Tuple<string, byte[]> file = this.FindFile(file_id);
            return file == null ? null : new FileSettingsInfo { Length = file.Item2.Length };
        }

        public List<byte> ReadFile(byte file_id, int file_length, bool encrypted)
        {
            Tuple<string, byte[]> file = this.FindFile(file_id);
            if (file == null || (file.Item1 == "enc") != encrypted || file_length > file.Item2.Length)
            {
                return null;
            }
            return file.Item2.Take(file_length).ToList();
        }

        public bool ClearAuthentication()
        {
            this.Application = null;
            return true;
        }

        public long? ReadRandomUid(ReadRandomUidData data)
        {
            return this.SelectApplicationAndAuthenticate(data.ApplicationId, data.KeyNumber, data.Key) == SelectApplicationAndAuthenticateResult.Success ? ToId(this.Uid) : (long?)null;
        }
    }
}
