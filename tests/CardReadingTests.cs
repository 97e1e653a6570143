/*
 * Runs CardReadingManager against card files from stubs/cards. Read links a file to a fresh
 * temporary path named in SIR_STUB_CARD, connects an Omnikey CardMan and hands it to a new
 * manager. It returns the first OnCardRead or OnReadError event. Describe flattens a read card
 * into a pipe-joined string, which the theories compare with their expected data. Read changes
 * process-wide environment variables, so its calls share that state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Threading;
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
using FensaRix.CardReader.CardReading.Reader.Omnikey;
using Xunit;

namespace FensaRix.Selvovan.Reader.Tests
{
    /// <summary>
    /// CardReadingManager with its card data readers, reading the card files of stubs/cards on the
    /// Omnikey stand-in.
    /// </summary>
    public class CardReadingTests
    {
        /// <summary>
        /// Each expected string is the UID in hex followed by the fields Describe takes for that
        /// card type. For id06.card the last field "1.2" is HighVersion 1 and LowVersion 2.
        /// </summary>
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
            // GetRawData must give at least one item for every card type here.
            Assert.NotEmpty(read.Card.GetRawData());
        }

        /// <summary>
        /// The Mifare UID has 8 hex digits (4 bytes) and the Desfire UID has 14 (7 bytes). Both are
        /// passed as long to match Uid.
        /// </summary>
        [Theory]
        [InlineData("unknown.card", 0x4D3C2B5AL, MifareType.Mifare)]
        [InlineData("unknown-desfire.card", 0xF6E5D4C3B2E104L, MifareType.Desfire)]
        public void UnknownCardsComeOutWithTheirUid(string cardFile, long uid, MifareType type)
        {
            UnknownCard card = Assert.IsType<UnknownCard>(Assert.IsType<EventCardRead>(Read(cardFile, true)).Card);
            Assert.Equal(uid, card.Uid);
            // UidType is a byte, so the enum is cast before comparing.
            Assert.Equal((byte)type, card.UidType);
        }

        [Fact]
        public void CscsSmartCardsAreSkippedWhileCscsSupportIsOff()
        {
            // With EnableCscsSupport false, the same file that gives a CscsCardSmart above comes
            // out as an UnknownCard.
            Assert.IsType<UnknownCard>(Assert.IsType<EventCardRead>(Read("cscs-smart.card", false)).Card);
        }

        /// <summary>
        /// A card whose sectors open in only one of the reader's Mifare emulation modes is read in
        /// either: host-side emulation is tried first, then on-card emulation.
        /// </summary>
        [Theory]
        [InlineData("host-side")]
        [InlineData("on-card")]
        public void CardsOpeningInOneEmulationModeAreRead(string mode)
        {
            // The name is fixed per mode. The copy is id06.card with one more line, "emulation
            // host-side" or "emulation on-card".
            string cardFile = Path.Combine(Path.GetTempPath(), "sir-test-" + mode + ".card");
            File.WriteAllText(cardFile, File.ReadAllText(CardFilePath("id06.card")) + "emulation " + mode + "\n");
            try
            {
                // Read is given an absolute path here. Path.Combine returns a rooted last argument
                // unchanged, so CardFilePath links this temporary copy as it is.
                Assert.IsType<Id06Card>(Assert.IsType<EventCardRead>(Read(cardFile, true)).Card);
            }
            finally
            {
                File.Delete(cardFile);
            }
        }

        [Fact]
        public void DataSectorsRefusingTheKeyGiveABadKeyError()
        {
            EventReadError error = Assert.IsType<EventReadError>(Read("wrong-key.card", true));
            Assert.Equal(ReadError.UsingBadKey, error.Error);
            // A 4-byte UID, compared as unsigned.
            Assert.Equal(0x4D3C2B2AUL, error.Uid);
        }

        /// <summary>
        /// Places the card file on the Omnikey stand-in (stubs/pcsc) and returns the first read or
        /// error event of CardReadingManager reading it through CardMan.
        /// </summary>
        private static EventArgs Read(string cardFile, bool enableCscs)
        {
            // A new name per call, so one read never finds the link of an earlier one.
            string cardPath = Path.Combine(Path.GetTempPath(), "sir-test-" + Guid.NewGuid().ToString("N") + ".card");
            // The old value is restored in finally. SIR_STUB_PCSC_READER is left set.
            string oldCard = Environment.GetEnvironmentVariable("SIR_STUB_CARD");
            Environment.SetEnvironmentVariable("SIR_STUB_CARD", cardPath);
            Environment.SetEnvironmentVariable("SIR_STUB_PCSC_READER", "1");
            CardMan reader = new CardMan();
            try
            {
                CardReadingManager manager = new CardReadingManager(false) { EnableCscsSupport = enableCscs };
                // TrySetResult lets only the first event through. Later events are ignored instead
                // of throwing.
                TaskCompletionSource<EventArgs> result = new TaskCompletionSource<EventArgs>();
                manager.OnCardRead += (sender, e) => result.TrySetResult(e);
                manager.OnReadError += (sender, e) => result.TrySetResult(e);
                Assert.Equal(CardMan.ConnectReaderResult.ReaderConnected, reader.ConnectReader());
                manager.Reader = reader;
                // The manager holds the reader for 500 ms with no card file at cardPath, before
                // the link makes the card appear.
                Thread.Sleep(500);

                // A link keeps the card's images (@path) beside it.
                Process link = Process.Start("ln", "-s " + CardFilePath(cardFile) + " " + cardPath);
                // Waiting ensures the link exists before the 20 s wait for an event starts.
                link.WaitForExit();
                Assert.True(result.Task.Wait(20000), "no read event");
                return result.Task.Result;
            }
            finally
            {
                // Deleting cardPath removes only the link; the card file in stubs/cards stays.
                reader.ReleaseReader();
                File.Delete(cardPath);
                // When there was no earlier value, oldCard is null and the variable is removed.
                Environment.SetEnvironmentVariable("SIR_STUB_CARD", oldCard);
            }
        }

        private static string CardFilePath(string name)
        {
            // Walks up from the test binaries to the first folder holding stubs/cards. If no
            // ancestor has it, dir becomes null past the root and the loop throws.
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
            // Invariant culture keeps dates such as 2028-12-31 independent of the machine's
            // settings.
            Func<DateTime, string> day = d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // "X" gives uppercase hex without leading zeros, for example 0x4D3C2B1A gives
            // "4D3C2B1A".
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
                // The two images are reduced to their sizes, for example "20x20".
                fields.AddRange(new[] { c.GetTitle(), c.GetGivenName(), c.GetSurName(), c.GetCscsNumber(), day(c.ExpireDate), c.GetCardColour(), c.GetFoil(), c.GetSchemeName(), c.GetCardType(), c.PersonImage.Width + "x" + c.PersonImage.Height, c.LogoImage.Width + "x" + c.LogoImage.Height });
            }
            else if (card is ValttiCard || card is PivCard)
            {
                // These two types use the plain ICard getters, and GetTypeString gives the
                // "Valtti" or "PIV" field of the expected data.
                fields.AddRange(new[] { card.GetTypeString(), card.GetGivenName(), card.GetSurName(), card.GetCardNumber() });
            }
            // A card of any other type, such as UnknownCard, gives its UID alone.
            return string.Join("|", fields);
        }
    }
}
