using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FensaRix.CardReader.CardReading;
using FensaRix.CardReader.CardReading.CardType.ID06Card;
using FensaRix.CardReader.CardReading.Event;
using FensaRix.CardReader.CardReading.Reader.GigaTms;
using Xunit;

namespace FensaRix.Selvovan.Reader.Tests
{
    /// <summary>
    /// socat's pseudo-terminal pair, its near end linked as /dev/ttyUSB&lt;n&gt;, with the GnetPlus
    /// stand-in (stubs/gnetplus) on its far end, watching its own card file. Mono opens the port
    /// only with stubs/gnetplus/libptymodem.so preloaded (test.sh does this).
    /// </summary>
    public sealed class GnetPlusStandIn : IDisposable
    {
        /// <summary>
        /// Resolved as two levels above the test binary's directory, then stubs/gnetplus; the ID06
        /// test also reaches the sibling cards folder from here.
        /// </summary>
        internal static readonly string StubDir =
            Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "gnetplus"));

        public readonly string Port;
        public readonly string CardFile;
        private readonly string Far;
        private readonly Process Socat;
        private readonly Process Reader;

        public GnetPlusStandIn()
        {
            // The first /dev/ttyUSB number from 90 upward that is not yet in /dev is taken, e.g.
            // with ttyUSB90 and ttyUSB91 present n becomes 92; n also names the far link and the
            // card file, so a second fixture gets files of its own.
            string[] taken = Directory.GetFiles("/dev", "ttyUSB*");
            int n = 90;
            while (taken.Contains("/dev/ttyUSB" + n))
            {
                n++;
            }
            this.Port = "/dev/ttyUSB" + n;
            this.Far = Path.Combine(Path.GetTempPath(), "sir-gnet-test-far" + n);
            this.CardFile = Path.Combine(Path.GetTempPath(), "sir-gnet-test" + n + ".card");
            File.Delete(this.CardFile);
            // socat links each pty end to a path; the loop waits up to 50 × 100 ms, about 5
            // seconds, for both links and carries on even if they never appear.
            this.Socat = Process.Start("socat", "pty,raw,echo=0,link=" + this.Port + " pty,raw,echo=0,link=" + this.Far);
            for (int i = 0; i < 50 && !(File.Exists(this.Port) && File.Exists(this.Far)); i++)
            {
                Thread.Sleep(100);
            }
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(StubDir, "gnetplus-standin"), this.Far);
            info.UseShellExecute = false;
            info.EnvironmentVariables["SIR_STUB_CARD"] = this.CardFile;
            this.Reader = Process.Start(info);
        }

        /// <summary>
        /// Stops the stand-in; the port stays, as when a reader is unplugged behind a serial cable.
        /// </summary>
        public void StopReader()
        {
            this.Reader.Kill();
            // Waiting makes sure the process is gone before the test sends it anything.
            this.Reader.WaitForExit();
        }

        public void Dispose()
        {
            // The reader goes before socat; HasExited skips one already killed by StopReader, and
            // File.Delete does nothing for a link or file that is already gone.
            foreach (Process p in new[] { this.Reader, this.Socat })
            {
                if (!p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit();
                }
            }
            File.Delete(this.CardFile);
            File.Delete(this.Port);
            File.Delete(this.Far);
        }
    }

    /// <summary>
    /// The GnetPlus reader jobs through GnetPlusManager against the stand-in: the search, the
    /// Reader menu's commands and a Mifare Classic read. Every event is queued as a line of text.
    /// </summary>
    public class GnetPlusStandInTests : IClassFixture<GnetPlusStandIn>
    {
        /// <summary>
        /// A card type line, the UID, a key per sector, and blocks as sector, block and 16 hex
        /// bytes. The UID 11223344 shows up as CardSelected 44332211, byte-reversed. Sector 2 has a
        /// key but no block, and no test here passes its key.
        /// </summary>
        private const string Card =
            "classic\nuid 11223344\n" +
            "sector 1 A0A1A2A3A4A5\nblock 1 0 0F0E0D0C0B0A09080706050403020100\nblock 1 2 000102030405060708090A0B0C0D0E0F\n" +
            "sector 2 B0B1B2B3B4B5\n";

        private readonly GnetPlusStandIn StandIn;
        /// <summary>
        /// xUnit builds the class anew for each test, so each test has its own queue.
        /// </summary>
        private readonly ReaderEvents Events = new ReaderEvents();

        public GnetPlusStandInTests(GnetPlusStandIn standIn)
        {
            this.StandIn = standIn;
        }

        private GnetPlusManager NewManager()
        {
            GnetPlusManager manager = new GnetPlusManager(true);
            // Com events become type, port and speed, e.g. "ReaderFound /dev/ttyUSB90 19200";
            // reader events become the event type, followed by the info text when there is any.
            manager.OnGnetPlusComEvent += delegate (object s, EventArgs e)
            {
                EventComPort c = (EventComPort)e;
                this.Events.Add(c.Type + " " + c.ComPort + " " + c.Speed);
            };
            manager.OnGnetPlusReaderEvent += delegate (object s, EventArgs e)
            {
                EventReader r = (EventReader)e;
                this.Events.Add(r.ReaderInfo == null ? r.EventType.ToString() : r.EventType + " " + r.ReaderInfo);
            };
            // The listener writes into the same queue, so Expect sees both sources in one order.
            manager.SetListener(this.Events);
            return manager;
        }

        /// <summary>
        /// The search as it starts with the last device from the registry.
        /// </summary>
        private GnetPlusManager Connect(GnetPlusStandIn standIn)
        {
            GnetPlusManager manager = this.NewManager();
            // The expected line fixes both the given port and 19200, the speed passed in.
            manager.AutoStart(standIn.Port, 19200);
            this.Events.Expect("ReaderFound " + standIn.Port + " 19200");
            return manager;
        }

        [Fact]
        public void SearchFindsTheReaderOnTheListedPorts()
        {
            GnetPlusManager manager = this.NewManager();
            // Without arguments the manager does its own search; the expected line must still name
            // the fixture's port at 19200.
            manager.AutoStart();
            this.Events.Expect("ReaderFound " + this.StandIn.Port + " 19200");
            Assert.True(manager.IsReaderConnected());
            manager.Stop(true);
        }

        [Fact]
        public void TestReaderReportsTheReaderAlive()
        {
            GnetPlusManager manager = this.Connect(this.StandIn);
            manager.TestReader(false);
            this.Events.Expect("ReaderAlive");
            manager.Stop(true);
        }

        [Fact]
        public void RequestReaderInfoReportsTheVersionText()
        {
            GnetPlusManager manager = this.Connect(this.StandIn);
            manager.RequestReaderInfo();
            this.Events.Expect("ReaderInfo GNetPlus stand-in 1.0");
            manager.Stop(true);
        }

        [Fact]
        public void ClearReaderKeysReportsKeysDeleted()
        {
            GnetPlusManager manager = this.Connect(this.StandIn);
            manager.ClearReaderKeys();
            this.Events.Expect("KeysDeleted");
            manager.Stop(true);
        }

        [Fact]
        public void TestReaderFailsWhenTheReaderIsGone()
        {
            using (GnetPlusStandIn standIn = new GnetPlusStandIn())
            {
                GnetPlusManager manager = this.Connect(standIn);
                standIn.StopReader();
                manager.TestReader(false);
                this.Events.Expect("ReaderAliveTestFailed");
                Assert.False(manager.IsReaderConnected());
                manager.Stop(true);
            }
        }

        [Fact]
        public void AnUnansweredBlockReadIsATimeoutError()
        {
            using (GnetPlusStandIn standIn = new GnetPlusStandIn())
            {
                GnetPlusManager manager = this.Connect(standIn);
                // The card is placed before SelectCard, and the reader is stopped only after
                // selection, so the block read goes to a silent port and must end in ReadError
                // Timeout.
                File.WriteAllText(standIn.CardFile, Card);
                manager.SelectCard();
                this.Events.Expect("CardSelected 44332211");
                standIn.StopReader();
                manager.ReadBlock(this.Events.Selected, 1, 2, null);
                this.Events.Expect("ReadError Timeout");
                manager.Stop(true);
            }
        }

        /// <summary>
        /// The reader lacks the sector's key at first: the read saves the given key to it and
        /// retries, and later reads of that sector need no key.
        /// </summary>
        [Fact]
        public void CardIsDetectedSelectedAndReadWithTheKeySavedToTheReader()
        {
            GnetPlusManager manager = this.Connect(this.StandIn);
            // Detection is switched on before the card file is written, so the write is seen as a
            // card arriving.
            manager.ResetReading(null);
            this.Events.Expect("CardDetectionOn");
            File.WriteAllText(this.StandIn.CardFile, Card);
            this.Events.Expect("CardDetected");

            manager.SelectCard();
            this.Events.Expect("CardSelected 44332211");
            manager.ReadBlock(this.Events.Selected, 1, 2, new MifareKey(new byte[] { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5 }));
            // A BlockRead line gives sector:block, then the 16 bytes hyphen-separated, here
            // matching "block 1 2" in Card.
            this.Events.Expect("BlockRead 1:2 00-01-02-03-04-05-06-07-08-09-0A-0B-0C-0D-0E-0F");

            // The card is selected again, and this read passes null, so it can only succeed with
            // the key the first read left in the reader.
            manager.SelectCard();
            this.Events.Expect("CardSelected 44332211");
            manager.ReadBlock(this.Events.Selected, 1, 0, null);
            this.Events.Expect("BlockRead 1:0 0F-0E-0D-0C-0B-0A-09-08-07-06-05-04-03-02-01-00");

            // Deleting the file lifts the card.
            File.Delete(this.StandIn.CardFile);
            this.Events.Expect("CardRemoved");
            manager.Stop(true);
        }

        /// <summary>
        /// Without a key, or with a key the card refuses, a sector the reader can't open is an
        /// authentication error.
        /// </summary>
        [Fact]
        public void SectorWithoutTheRightKeyIsAnAuthenticationError()
        {
            GnetPlusManager manager = this.Connect(this.StandIn);
            File.WriteAllText(this.StandIn.CardFile, Card);
            manager.SelectCard();
            this.Events.Expect("CardSelected 44332211");
            // Sector 2's own key is never offered, so both the keyless read and the read with key
            // 01..06 fail authentication.
            manager.ReadBlock(this.Events.Selected, 2, 0, null);
            this.Events.Expect("AuthenticationError 2:0");
            manager.ReadBlock(this.Events.Selected, 2, 0, new MifareKey(new byte[] { 1, 2, 3, 4, 5, 6 }));
            this.Events.Expect("AuthenticationError 2:0");
            File.Delete(this.StandIn.CardFile);
            manager.Stop(true);
        }

        /// <summary>
        /// The card reading manager reads an ID06 card through the GnetPlus reader, saving the
        /// card's keys to the reader, as it does through the PC/SC reader.
        /// </summary>
        [Fact]
        public void Id06CardIsReadThroughCardReadingManager()
        {
            GnetPlusManager gnet = this.Connect(this.StandIn);
            // The GnetPlus manager becomes the card reading manager's Reader; either outcome event
            // completes the task, and TrySetResult ignores every event after the first.
            CardReadingManager manager = new CardReadingManager(false);
            TaskCompletionSource<EventArgs> result = new TaskCompletionSource<EventArgs>();
            manager.OnCardRead += (sender, e) => result.TrySetResult(e);
            manager.OnReadError += (sender, e) => result.TrySetResult(e);
            manager.Reader = gnet;
            // Copying the sample ID06 card into the watched file starts the whole read; true lets
            // it overwrite an existing file.
            File.Copy(Path.Combine(GnetPlusStandIn.StubDir, "..", "cards", "id06.card"), this.StandIn.CardFile, true);

            // Up to 15 seconds for an outcome; a read error fails the type check below rather than
            // the wait.
            Assert.True(result.Task.Wait(15000), "no read event");
            Id06Card card = Assert.IsType<Id06Card>(Assert.IsType<EventCardRead>(result.Task.Result).Card);
            Assert.Equal(0x4D3C2B1AL, card.GetMifareId());
            Assert.Equal("Bygg och Montage AB|Anna|Svensson|ID06-0001234", card.CompanyName + "|" + card.GivenName + "|" + card.Surname + "|" + card.CardNumber);
            File.Delete(this.StandIn.CardFile);
            gnet.Stop(true);
        }
    }
}
