using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FensaRix.CardReader.CardReading;
using FensaRix.CardReader.CardReading.CardStandard;
using FensaRix.CardReader.CardReading.Reader.Omnikey;
using Xunit;

namespace FensaRix.Selvovan.Reader.Tests
{
    /// <summary>
    /// CardMan, its card detector and DesFireDriver against the Omnikey stand-in (stubs/pcsc), with
    /// the card placed by writing the card file that SIR_STUB_CARD names.
    /// </summary>
    public class OmnikeyStandInTests : IDisposable
    {
        /// <summary>
        /// The key on the DESFire card's app line and in every authentication meant to succeed.
        /// </summary>
        private const string DesfireKey = "000102030405060708090A0B0C0D0E0F";
        /// <summary>
        /// File contents as uppercase hex; Hex below turns read bytes into the same form for
        /// comparison.
        /// </summary>
        private const string MacFile = "4D41432066696C652C2032302062797465732E2E";
        private const string EncFile = "656E63697068657265642066696C652C2033302062797465732C20656E64";

        /// <summary>
        /// A GUID in the name keeps each test's card file apart.
        /// </summary>
        private readonly string CardPath = Path.Combine(Path.GetTempPath(), "sir-test-" + Guid.NewGuid().ToString("N") + ".card");
        private readonly CardMan Reader = new CardMan();
        private readonly ReaderEvents Events = new ReaderEvents();
        /// <summary>
        /// Saved for Dispose; setting a variable back to null removes it.
        /// </summary>
        private readonly string OldCard = Environment.GetEnvironmentVariable("SIR_STUB_CARD");
        private readonly string OldReader = Environment.GetEnvironmentVariable("SIR_STUB_PCSC_READER");

        public OmnikeyStandInTests()
        {
            Environment.SetEnvironmentVariable("SIR_STUB_CARD", this.CardPath);
            Environment.SetEnvironmentVariable("SIR_STUB_PCSC_READER", "1");
            this.Reader.SetListener(this.Events);
        }

        public void Dispose()
        {
            this.Reader.ReleaseReader();
            File.Delete(this.CardPath);
            Environment.SetEnvironmentVariable("SIR_STUB_CARD", this.OldCard);
            Environment.SetEnvironmentVariable("SIR_STUB_PCSC_READER", this.OldReader);
        }

        [Fact]
        public void ConnectReaderFindsTheReaderOnlyWhilePresent()
        {
            Assert.Equal(CardMan.ConnectReaderResult.ReaderConnected, this.Reader.ConnectReader());
            Assert.Equal("OMNIKEY CardMan 5x21-CL 0", this.Reader.GetReaderName());
            Assert.True(this.Reader.IsReaderConnected());

            // Setting 0 unplugs the reader, and both calls see it at once.
            Environment.SetEnvironmentVariable("SIR_STUB_PCSC_READER", "0");
            Assert.False(this.Reader.IsReaderConnected());
            Assert.Equal(CardMan.ConnectReaderResult.NoReaderFound, this.Reader.ConnectReader());
        }

        [Fact]
        public void PlacingAndLiftingTheCardRaiseCardDetectedAndCardRemoved()
        {
            this.ConnectAndStartDetection();
            this.PlaceCard("classic", "uid 11223344");
            this.Events.Expect("CardDetected", 3000);
            File.Delete(this.CardPath);
            this.Events.Expect("CardRemoved", 3000);
        }

        [Fact]
        public void ClassicBlockReadsWithTheSectorKeyAndFailsWithAnotherKey()
        {
            // Sector 1's key opens block 1:2, while sector 2 needs B1..B6, so the same key fails
            // there; the UID 11223344 reads back as id 0x44332211.
            this.PlaceCard("classic", "uid 11223344", "sector 1 A1A2A3A4A5A6", "sector 2 B1B2B3B4B5B6",
                "block 1 2 000102030405060708090A0B0C0D0E0F");
            ICardHandle handle = this.ConnectAndSelect();
            Assert.Equal(MifareType.MifareClassic, handle.GetMifareType());
            Assert.Equal(0x44332211L, handle.GetMifareId());

            MifareKey key = new MifareKey(new byte[] { 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6 });
            this.Reader.ReadBlock(handle, 1, 2, key);
            this.Reader.ReadBlock(handle, 2, 0, key);
            Assert.Equal(new[] { "CardSelected 44332211", "BlockRead 1:2 00-01-02-03-04-05-06-07-08-09-0A-0B-0C-0D-0E-0F", "AuthenticationError 2:0" }, this.Events.Take());
        }

        [Fact]
        public void DesfireDriverReadsMacedAndEncipheredFilesAndTheRealUid()
        {
            this.PlaceDesfireCard();
            ICardHandle handle = this.ConnectAndSelect();
            Assert.Equal(MifareType.MifareDesfire, handle.GetMifareType());
            Assert.Equal(0x08, handle.GetMifareId() & 0xFF);
            Assert.Equal(MifareSize.FourBytes, handle.GetMifareSize());

            IDesfireReader driver = this.Reader.CreateDesfireReader(handle);
            // AID 0xF51230 and key number 0 match the card's app line.
            Assert.Equal(SelectApplicationAndAuthenticateResult.Success, driver.SelectApplicationAndAuthenticate(0xF51230, 0, Bytes(DesfireKey)));
            // Answers with a MAC: it is checked and chains the vector for the later checks.
            Assert.Equal(0x81, ((DesFireDriver)driver).GetKeySettings().KeyCount);
            // Ids 1 and 2 are the two file lines; file 1's settings give the 20 bytes that are
            // read, and file 2 is read enciphered with a fixed 30.
            Assert.Equal(new byte[] { 1, 2 }, ((DesFireDriver)driver).GetFileIds());
            FileSettingsInfo settings = driver.GetFileSettings(1);
            Assert.Equal(20, settings.Length);
            Assert.Equal(MacFile, Hex(driver.ReadFile(1, settings.Length, false)));
            Assert.Equal(EncFile, Hex(driver.ReadFile(2, 30, true)));
            // The card file's UID 04 11 22 33 44 55 66 comes back byte-reversed as the number
            // 0x66554433221104.
            Assert.Equal(0x66554433221104L, driver.ReadRandomUid(new ReadRandomUidData(Bytes(DesfireKey), 0, 0xF51230)));
        }

        [Fact]
        public void DesfireDriverReportsAWrongKeyAndAMissingApplication()
        {
            this.PlaceDesfireCard();
            IDesfireReader driver = this.Reader.CreateDesfireReader(this.ConnectAndSelect());
            // A key other than the card's fails authentication, after which ReadFile returns null;
            // an AID one above the card's fails at selection.
            Assert.Equal(SelectApplicationAndAuthenticateResult.AuthenticateFailed, driver.SelectApplicationAndAuthenticate(0xF51230, 0, new byte[16]));
            Assert.Null(driver.ReadFile(1, 20, false));
            Assert.Equal(SelectApplicationAndAuthenticateResult.SelectApplicationFailed, driver.SelectApplicationAndAuthenticate(0xF51231, 0, Bytes(DesfireKey)));
        }

        private void PlaceCard(params string[] lines)
        {
            File.WriteAllLines(this.CardPath, lines);
        }

        private void PlaceDesfireCard()
        {
            this.PlaceCard("desfire", "uid 04112233445566", "random-uid", "app F51230 " + DesfireKey,
                "file F51230 01 mac " + MacFile, "file F51230 02 enc " + EncFile);
        }

        /// <summary>
        /// Gives the card detector's thread time to take the empty reader as its starting state.
        /// </summary>
        private void ConnectAndStartDetection()
        {
            Assert.Equal(CardMan.ConnectReaderResult.ReaderConnected, this.Reader.ConnectReader());
            Thread.Sleep(500);
        }

        private ICardHandle ConnectAndSelect()
        {
            Assert.Equal(CardMan.ConnectReaderResult.ReaderConnected, this.Reader.ConnectReader());
            // The handle is taken from the events queue after SelectCard.
            this.Reader.SelectCard();
            return this.Events.Selected;
        }

        private static byte[] Bytes(string hex)
        {
            // The same pairing as CryptoHelperTests.Hex, but into an array and without stripping
            // spaces.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        private static string Hex(IEnumerable<byte> data)
        {
            // Uppercase hex without separators, as in the constants; null stays null, so a failed
            // read shows as a null mismatch.
            return data == null ? null : string.Concat(data.Select(b => b.ToString("X2")));
        }
    }
}
