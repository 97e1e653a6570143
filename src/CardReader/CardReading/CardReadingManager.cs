/*
 * Runs one card read at a time on a pluggable reader, as a state machine driven by the reader's
 * callbacks. ReadCard starts RealReadCard asynchronously, which sets host-side emulation, enters
 * ReadMAD and asks the reader to select a card. The handle arrives through
 * ReaderEvent_CardSelected, and StartUseNewHandle branches: Mifare cards read sector 0 blocks with
 * every master key and feed them through ReaderEvent_BlockRead into the data reader that accepts
 * the MAD, while Desfire cards run a synchronous job loop per data reader. A read ends through
 * OnCardRead or SetReadError, and both paths call ResetReading to return ReadingState to Off and
 * drop the handle. TimeOutTimer ends stalled reads, and AutoReadTimer starts a read after a card
 * has been detected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using FensaRix.CardReader.CardReading.Event;
using FensaRix.CardReader.CardReading;
using FensaRix.CardReader.CardReading.CardStandard;
using FensaRix.CardReader.CardReading.CardType.TemporaryCard;
using FensaRix.CardReader.CardReading.CardType.IPafCard;
using FensaRix.CardReader.CardReading.CardType.Valtti;
using FensaRix.CardReader.CardReading.CardType.PivCard;
using FensaRix.CardReader.CardReading.CardType.ID06Card;
using FensaRix.CardReader.CardReading.CardType.BNIDCard;
using FensaRix.CardReader.CardReading.CardType.CscsCardSmart;

namespace FensaRix.CardReader.CardReading
{
    /// <summary>
    /// Detaches the specific reader implementation from the same event interface.
    /// </summary>
    public class CardReadingManager : ICardReadingManager
    {
        #region Variables and constructors

        /// <summary>
        /// Current reader.
        /// </summary>
        protected IReader _Reader;

        /// <summary>
        /// List of all different card data readers.
        /// </summary>
        private readonly System.Collections.Generic.List<ICardDataReader> CardDataReaders;

        /// <summary>
        /// List of different keys to try to read master block keys.
        /// </summary>
        private readonly List<MifareKey> MadBlockKeys;

        /// <summary>
        /// Internal states of reading.
        /// </summary>
        protected enum ReadingStateEnum
        {
            Off,          // Not reading.
            SelectCard,   // Selecting card.
            ReadMAD,      // Reading MAD data.
            ReadCardData, // Reading card data.
        }
        /// <summary>
        /// Off means idle and is what IsReadingCard tests; RealReadCard sets ReadMAD, a MAD match
        /// or DoSpecialReading sets ReadCardData, and ResetReading and the Reader setter set it
        /// back to Off.
        /// </summary>
        protected ReadingStateEnum ReadingState;

        /// <summary>
        /// Last requsted emulation mode.
        /// </summary>
        protected ExpectedCardReaderMifareEmulationMode CurrentCardReaderMifareEmulationMode;

        /// <summary>
        /// True if we are currenly have a card on the reader (for polling readers).
        /// </summary>
        public bool HasCard = false;

        /// <summary>
        /// TimeOut timer triggers a timeout error when time runs out.
        /// </summary>
        protected System.Timers.Timer TimeOutTimer = new System.Timers.Timer();
        /// <summary>
        /// Handle from the latest select or emulation switch; it is passed to every block read and
        /// to ResetReading, and both ResetReading and the Reader setter set it to null.
        /// </summary>
        private ICardHandle CardHandler;
        /// <summary>
        /// Only used to log how long a Mifare read took.
        /// </summary>
        private DateTime StartReadingTime;
        /// <summary>
        /// Data reader that accepted the MAD or took over through DoSpecialReading; in ReadCardData
        /// it receives every block and decides the next job.
        /// </summary>
        private ICardDataReader CurrentCardDataReader;

        /// <summary>
        /// Lock used when starting to read a card.
        /// </summary>
        protected object ReaderMutex = new object();

        /// <summary>
        /// MAD-data read so far.
        /// </summary>
        protected System.Collections.ArrayList MadData = new System.Collections.ArrayList();

        /// <summary>
        /// Number of blocks read.
        /// </summary>
        private int BlocksRead;

        /// <summary>
        /// How many blocks we expect to read. Starts as 14 but might change later, in ReaderEvent_BlockRead.
        /// </summary>
        private int BlocksToRead = 14;

        /// <summary>
        /// Timer to do autoread as fast as possible.
        /// </summary>
        protected System.Timers.Timer AutoReadTimer = new System.Timers.Timer();

        /// <summary>
        /// Milliseconds before TimeOutTimer reports a Timeout after its last restart.
        /// </summary>
        private const int DefaultTimeout = 4000;
        /// <summary>
        /// 40000 ms, used instead of DefaultTimeout when the reader reports
        /// IsRequestingExtraTimeout in StartUseNewHandle.
        /// </summary>
        private const int DefaultTimeout_Cscs = DefaultTimeout * 10;

        /// <summary>
        /// Set to true to enable reading CSCS cards.
        /// </summary>
        public bool EnableCscsSupport = false;

        /// <summary>
        /// How many milliseconds we'll wait after a card is detected before we try to read it.
        /// </summary>
        public const int AutoReadDelayTime = 500;

        /// <summary>
        /// Dynamic extra time of read delay, i.e. larger card are expected to have longer delays until reader is ready.
        /// </summary>
        public const int ExtraReadDelayTimeAdd = 300;
        /// <summary>
        /// Each read error other than UnknownCardType adds ExtraReadDelayTimeAdd, capped at
        /// ExtraReadDelayTimeMax, and each successful read subtracts this value, never going below
        /// zero.
        /// </summary>
        public const int ExtraReadDelayTimeSub = 100;
        public const int ExtraReadDelayTimeMax = 1500;
        /// <summary>
        /// Added to AutoReadDelayTime before an auto read; e.g. after three errors it is 900, so
        /// the wait is 1400 ms, and one success later it is 800.
        /// </summary>
        public int ExtraReadDelayTime = 0;

        /// <summary>
        /// Position in the key list of the next key to try.
        /// </summary>
        private int ReadBlockKeyTestPosition;

        /// <summary>
        /// Keys to try when reading the current block.
        /// </summary>
        private List<MifareKey> KeyList;

        /// <summary>
        /// Sector and block of the outstanding request; ReaderEvent_AuthenticationError compares
        /// against them so only a failure on this block moves on to the next key.
        /// </summary>
        private int CurrentSectorToRead;
        private int CurrentBlockToRead;

        /// <summary>
        /// autoInitSmartCardApi is only passed on to the CSCS data reader; AutoReadTimer gets its
        /// interval later, when a card is detected.
        /// </summary>
        public CardReadingManager(bool autoInitSmartCardApi)
        {
            this.TimeOutTimer.Interval = DefaultTimeout;
            this.TimeOutTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.TimeOutTimer_Elapsed);
            // The timeout stays off until RestartReadTimeoutTimer is first called during a read.
            this.TimeOutTimer.Enabled = false;

            this.AutoReadTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.AutoReadTimer_Elapsed);

            // Configure card data readers and master keys.
            MadBlockKeys = new List<MifareKey>();
            // The order of this list matters: MAD matching, DoSpecialReading and the Desfire loops
            // each take the first supported reader that accepts the card.
            CardDataReaders = new List<ICardDataReader>();
            {
                CardDataReaders.Add(new PivCardDataReader());
                CardDataReaders.Add(new TemporaryCardDataReader());
                CardDataReaders.Add(new Id06CardDataReader());
                CardDataReaders.Add(new BnidCardDataReader());

                // The CSCS reader is always in the list, but IsCardDataReaderSupported skips it
                // while EnableCscsSupport is false.
                CardDataReaders.Add(new CscsCardSmartReader(autoInitSmartCardApi));

                CardDataReaders.Add(new IpafCardReader());
                CardDataReaders.Add(new ValttiCardReader());
            }
            // Collects master keys in reader order without duplicates; that order is the order in
            // which sector 0 blocks are tried.
            foreach (var reader in CardDataReaders) //loop through all readers
            {
                if (reader.GetMifareType() == MifareType.Mifare)    // only Mifare readers use MAD block keys
                {
                    var key = reader.GetMasterBlockKey();   // fetch the defined master block key for the reader
                    if (key != null && !HasMadBlockKey(key))
                    {
                        MadBlockKeys.Add(key);      // fill up list "MadBlockKeys" containing defined master block keys, per reader
                    }
                }
            }

            Log.Log.Write(this, "Starting, having " + MadBlockKeys.Count + " master keys, and " + CardDataReaders.Count + " data readers");
        }

        /// <summary>
        /// Linear search using MifareKey.Equals, so what counts as a duplicate key depends on that
        /// method.
        /// </summary>
        private bool HasMadBlockKey(MifareKey key)
        {
            foreach (MifareKey k in MadBlockKeys)
            {
                if (k.Equals(key))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region ICardReadingManager interface


        #region Properties

        public event EventHandler OnGenericReaderEvent;
        public event EventHandler OnReadError;
        public event EventHandler OnCardRead;
        public event EventHandler OnReadStep;
        public bool AutodetectCards = true;
        /// <summary>
        /// When true, a successful read reports an UnknownCard carrying only the UID instead of the
        /// parsed card.
        /// </summary>
        public bool OnlySendCardID { get; set; }

        /// <summary>
        /// Changes the reader of the card manager inside this explorer.
        /// First resets the reader object, then sets the new one.
        /// Sets up this class as listener on the events.
        /// </summary>
        public IReader Reader
        {
            get
            {
                return _Reader;
            }
            // The old reader is reset with the current handle and loses its listener before the
            // switch; the new reader is reset with a null handle because the old handle does not
            // belong to it.
            set
            {
                // Unregister and reset old reader.
                if (_Reader != null)
                {
                    _Reader.ResetReading(CardHandler);
                    _Reader.SetListener(null);
                }

                // Save, register and reset new reader.
                _Reader = value;
                // Clearing the handle and state means a read in progress on the old reader is
                // abandoned without any event.
                CardHandler = null;        //reset CardHandler with new reader
                ReadingState = ReadingStateEnum.Off;
                if (_Reader != null)
                {
                    _Reader.SetListener(this);
                    _Reader.ResetReading(null);
                }
            }
        }

        /// <summary>
        /// Returns true if the reader is currently connected to the computer and a driver is recognizing it.
        /// </summary>
        public bool IsReaderConnected()
        {
            // Returns false both when no reader is set and when the reader's own check throws.
            if (_Reader == null)
            {
                return false;
            }
            try
            {
                return _Reader.IsReaderConnected();
            }
            catch (Exception ex)
            {
                Log.Log.Write(this, "Unexpected error when checking if reader is connected. " + ex.Message);
                return false;
            }
        }

        #endregion

        #region Reading

        /// <summary>
        /// Reads a card. Runs on another thread.
        /// </summary>
        public void ReadCard()
        {
            // Returns at once; the read is started on a pool thread, so callers such as the
            // auto-read timer and button handler never block on the reader.
            new RealReadCardDelegate(RealReadCard).BeginInvoke(null, null);
        }
        delegate void RealReadCardDelegate();
        private void RealReadCard()
        {
            // Serialises concurrent start requests, e.g. a button press and an auto-read tick, so
            // only one of them passes the IsReadingCard check below.
            lock (ReaderMutex)
            {
                try
                {
                    if (_Reader == null)        //when nothing connected to pc
                    {
                        return;
                    }
                    // A second start while a read is running is only logged, which makes duplicate
                    // triggers harmless.
                    if (IsReadingCard)          //Nothing needs to be done if already reading
                    {
                        Log.Log.Write(this, "Not start reading card, card already reading.");
                        return;
                    }

                    // Start reading.
                    Log.Log.Write(this, "Start reading card.");
                    MadData.Clear();

                    // Reading starts in host-side emulation; a card it can't read is tried again in
                    // on-card emulation (TryNextEmulationMode).
                    CurrentCardReaderMifareEmulationMode = ExpectedCardReaderMifareEmulationMode.HostSideMifareEmulation;
                    // Every read begins in host-side emulation; the returned handle is ignored
                    // here, unlike in TryNextEmulationMode.
                    _Reader.SetMifareEmulationMode(CurrentCardReaderMifareEmulationMode);

                    // Set before SelectCard so that the first block callbacks are treated as MAD
                    // data.
                    ReadingState = ReadingStateEnum.ReadMAD;

                    if (OnGenericReaderEvent != null)
                    {
                        OnGenericReaderEvent(this, new Event.GenericReaderEvent(Event.GenericReaderEvent.GenericReaderEventType.ReadStart));
                    }
                    StartReadingTime = DateTime.Now;
                    BlocksRead = 0;
                    // Armed before selection so a reader that never answers still ends the read
                    // with a Timeout.
                    RestartReadTimeoutTimer();
                    // The selected handle comes back through ReaderEvent_CardSelected, which
                    // continues the read.
                    _Reader.SelectCard();
                }
                catch (CardRemovedException)
                {
                    // A removed card is reported as a cancelled read rather than an unexpected
                    // error.
                    Log.Log.Write(this, "Card was removed");
                    SetReadError(Event.ReadError.ReadingCancelled);
                }
                catch (Exception ex)
                {
                    Log.Log.Write(this, "Got unexpected error when start reading card: " + ex.Message);
                    SetReadError(Event.ReadError.UnexpectedError);
                }
            }
        }

        /// <summary>
        /// Event from reader for when a card is detected and the card handler can be used to read the card.
        /// </summary>
        public void ReaderEvent_CardSelected(IReader reader, ICardHandle cardHandler)
        {
            this.StartUseNewHandle(reader, cardHandler);
        }

        /// <summary>
        /// Starts to use the new handle gotten from select / authentication.
        /// </summary>
        public void StartUseNewHandle(IReader reader, ICardHandle cardHandler)
        {
            // Also reached from TryNextEmulationMode, where the new handle replaces the one from
            // the previous emulation mode.
            this.CardHandler = cardHandler;
            // For Mifare the MAD buffer and block count are cleared again, so data gathered in a
            // previous emulation mode never mixes with the new attempt.
            if (cardHandler.GetMifareType() != MifareType.Desfire)
            {
                MadData.Clear();
                this.BlocksRead = 0;
                // The timeout interval is chosen per reader each time a handle is taken into use.
                if (reader.IsRequestingExtraTimeout())
                {
                    this.TimeOutTimer.Interval = DefaultTimeout_Cscs;
                }
                else
                {
                    this.TimeOutTimer.Interval = DefaultTimeout;
                }

                // Starts at sector 0 block 0 with all master keys; results arrive through
                // ReaderEvent_BlockRead or ReaderEvent_AuthenticationError.
                this.ReadBlock(0, 0, this.MadBlockKeys);
            }
            else
            {
                // The Desfire path runs to completion synchronously on the calling thread.
                this.StartReadDesfireData(reader, cardHandler);
            }
        }

        /// <summary>
        /// True only for a Desfire handle reporting a four-byte UID whose value fits in 32 bits;
        /// e.g. 0x12345678 on such a card qualifies, while any value above uint.MaxValue never
        /// does.
        /// </summary>
        private bool CouldBeRandomUid(ICardHandle cardHandler, long uid)
        {
            if (uid <= uint.MaxValue && cardHandler.GetMifareSize() == MifareSize.FourBytes
                && cardHandler.GetMifareType() == MifareType.Desfire)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Asks each supported Desfire data reader in turn; one with no authentication key or whose
        /// read returns null is skipped, and the first value read wins. randomUid is left unchanged
        /// when this returns false.
        /// </summary>
        private bool TryReadRandomUid(IReader reader, ICardHandle cardHandler, ref long randomUid)
        {
            foreach(ICardDataReader icr in CardDataReaders)
            {
                if (IsCardDataReaderSupported(icr) 
                    && icr.GetMifareType() == MifareType.Desfire)
                {
                    var randomUidData = icr.GetRandomUidAuthenticationKey();
                    if (randomUidData != null)
                    {
                        // Each attempt creates a new Desfire reader from the same handle.
                        var ruid = reader.CreateDesfireReader(cardHandler).ReadRandomUid(randomUidData);
                        if (ruid != null)
                        {
                            randomUid = ruid.Value;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Starts to try to read a desfire card.
        /// </summary>
        private void StartReadDesfireData(IReader reader, ICardHandle cardHandler)
        {
            long uid = cardHandler.GetMifareId();
            bool randomUidRead = false;

            if (this.CouldBeRandomUid(cardHandler, uid))
            {
                long randomUid = uid;
                if (this.TryReadRandomUid(reader, cardHandler, ref randomUid))
                {
                    // A value equal to the reported UID is not treated as random, so randomUidRead
                    // stays false.
                    if (uid != randomUid)
                    {
                        randomUidRead = true;
                        uid = randomUid;
                    }
                }
            }

            // Each supported Desfire data reader is initialised with the UID and tried in list
            // order until one attempt returns true.
            foreach (ICardDataReader icr in this.CardDataReaders)
            {
                if (IsCardDataReaderSupported(icr) 
                    && icr.GetMifareType() == MifareType.Desfire)
                {
                    icr.InitDesfireReading(uid, randomUidRead);
                    // TryReadDesfireCard also returns true when the card was removed, so the loop
                    // stops after the cancellation is reported.
                    if (this.TryReadDesfireCard(icr, reader.CreateDesfireReader(cardHandler)))
                    {
                        return;
                    }
                }
            }

            // UnknownCardType is turned by SetReadError into an OnCardRead event with an
            // UnknownCard, not into a read error.
            this.SetReadError(ReadError.UnknownCardType);
        }
        /// <summary>
        /// Executes the data reader's jobs until it reports the card read. Returns true after
        /// OnCardRead or after a removal was reported; returns false on an unknown job type, a
        /// declined error, a parse failure or any other exception. The reader's authentication is
        /// always cleared on exit.
        /// </summary>
        private bool TryReadDesfireCard(ICardDataReader icr, IDesfireReader reader)
        {
            try
            {
                // Cache of the last authenticated application and key, so consecutive file jobs in
                // the same application with the same key skip a new authentication.
                int currentApplicationId = -1;
                byte[] currentApplicationKey = null;
                CardReadingJob job;

                while (true)
                {
                    job = icr.GetNextJob();
                    if (job.Type == CardReadingJob.JobType.VerifyAuthentication)
                    {
                        var authenticationResult = reader.SelectApplicationAndAuthenticate((uint)(job.ApplicationId), job.KeyId, job.DesfireKey);
                        // The data reader decides whether the result is acceptable; if not, the
                        // exception below ends this attempt with false.
                        if (!icr.OnAuthenticationResult(authenticationResult, job.ApplicationId))
                        {
                            throw new Exception("Couldn't handle authentication result " + authenticationResult.ToString() + ".");
                        }
                        currentApplicationId = job.ApplicationId;
                        currentApplicationKey = job.DesfireKey;
                    }
                    else if (job.Type == CardReadingJob.JobType.ReadDesFireFile)
                    {
                        // Re-authenticates when the application or key changes, or after an error
                        // cleared the cached key.
                        if (currentApplicationId != job.ApplicationId
                            || currentApplicationKey == null
                            || !ArraysAreEqual(currentApplicationKey, job.DesfireKey))
                        {
                            var authenticationResult = reader.SelectApplicationAndAuthenticate((uint)(job.ApplicationId), job.KeyId, job.DesfireKey);
                            if (authenticationResult == SelectApplicationAndAuthenticateResult.ApplicationNotFound)
                            {
                                // The data reader may accept the error and move on; clearing the
                                // cached key forces a new authentication for its next file job.
                                if (!icr.OnReadFileError(job.FileId, ReadFileErrorType.ApplicationNotFound))
                                {
                                    throw new Exception("Could not read file: " + job.FileId + ". Application not found.");
                                }
                                currentApplicationKey = null;
                                continue;
                            }
                            else if (authenticationResult == SelectApplicationAndAuthenticateResult.AutenticationFailed)
                            {
                                if (!icr.OnReadFileError(job.FileId, ReadFileErrorType.AuthenticationFailed))
                                {
                                    throw new Exception("Could not read file: " + job.FileId + ". Authentication failed.");
                                }
                                currentApplicationKey = null;
                                continue;
                            }
                            currentApplicationId = job.ApplicationId;
                            currentApplicationKey = job.DesfireKey;
                        }

                        int bytesToRead = 0;
                        // A job without a byte count gets the length from the file settings.
                        if (job.BytesToRead.HasValue)
                        {
                            bytesToRead = job.BytesToRead.Value;
                        }
                        else
                        {
                            var fileSettings = reader.GetFileSettings(job.FileId);
                            if (fileSettings == null)
                            {
                                // Here a true answer means the data reader accepts the failure and
                                // the loop continues with its next job.
                                if (icr.OnReadFileError(job.FileId, ReadFileErrorType.ReadFailed))
                                {
                                    currentApplicationKey = null;
                                    continue;
                                }
                                throw new Exception("Could not read file: " + job.FileId + ". File length couldn't be read.");
                            }

                            bytesToRead = fileSettings.Length;
                        }
                        var fileData = reader.ReadFile(job.FileId, bytesToRead, job.FileEncrypted);
                        if (fileData != null)
                        {
                            // File data is always added from offset 0 with the full count returned
                            // by the reader.
                            icr.AddCardData(fileData.ToArray(), job.ApplicationId, job.FileId, 0, fileData.Count);
                        }
                        else
                        {
                            // A declined read failure breaks the loop, which reaches the throw
                            // below and so returns false.
                            if (!icr.OnReadFileError(job.FileId, ReadFileErrorType.ReadFailed))
                            {
                                break;
                            }
                            else
                            {
                                currentApplicationKey = null;
                            }
                        }
                    }
                    else if (job.Type == CardReadingJob.JobType.CardIsRead)
                    {
                        ICard card = null;
                        try
                        {
                            // A parse failure is reported as UnknownCardType and this attempt
                            // returns false.
                            card = icr.GetCard();
                        }
                        catch (Exception ex)
                        {
                            Log.Log.Write(this, "Error when parsing card: " + ex?.ToString() + ": " + ex?.Message);
                            SetReadError(ReadError.UnknownCardType);
                            return false;
                        }

                        // Calculate new extra time - Reduce!
                        ExtraReadDelayTime = Math.Max(ExtraReadDelayTime - ExtraReadDelayTimeSub, 0);

                        // Card was read!
                        if (OnCardRead != null)
                        {
                            if (OnlySendCardID)
                            {
                                // The Desfire path reports UidType 1 here, while the Mifare path
                                // in RunNextCardReadingLogic reports 0.
                                const byte MIFARE_UID = 1;
                                OnCardRead(this, new EventCardRead(new CardType.UnknownCard.UnknownCard
                                {
                                    Uid = card.GetMifareId(),
                                    UidType = MIFARE_UID
                                }));
                            }
                            else
                            {
                                OnCardRead(this, new EventCardRead(card));
                            }
                        }

                        // Returns state to Off and releases the handle before reporting success to
                        // the caller.
                        ResetReading();
                        return true;
                    }
                    else
                    {
                        // Any job type other than the three handled ends this data reader's
                        // attempt without an event.
                        return false;
                    }
                }

                // Reached only through the break after a declined file read failure.
                throw new Exception("Could not read file: " + job.FileId);
            }
            catch (CardRemovedException)
            {
                this.SetReadError(ReadError.ReadingCancelled);

                // True stops StartReadDesfireData from trying further data readers on a card that
                // is gone.
                return true;
            }
            catch(Exception)
            {
                // Any other failure lets the next Desfire data reader try the card.
                return false;
            }
            finally
            {
                reader.ClearAuthentication();
            }
        }

        /// <summary>
        /// Byte-wise comparison: the same reference or two nulls are equal, one null is not, and
        /// arrays differ on length or any byte; e.g. {1,2} and {1,3} are unequal at index 1.
        /// </summary>
        private static bool ArraysAreEqual(byte[] a, byte[] b)
        {
            if (a == b)
            {
                return true;
            }
            if (a == null || b == null)
            {
                return false;
            }
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Event from reader for when a block is read.
        /// </summary>
        public void ReaderEvent_BlockRead(IReader reader, int sectorId, int blockId, byte[] data)
        {
            try
            {
                // Callbacks from a reader that is no longer current, or data that is not a 16-byte
                // block, are ignored.
                if (reader == _Reader
                    && data != null
                    && data.Length == 16)
                {
                    // Increase blocks read.
                    BlocksRead++;
                    // Keeps the expected count one ahead of the read count, so progress never
                    // reaches 100% before the card is read; e.g. the 14th block raises it from 14
                    // to 15.
                    if (BlocksRead >= BlocksToRead)
                    {
                        BlocksToRead = BlocksRead + 1;
                    }
                    NotifyReadStep();

                    // In ReadMAD each block is appended and the whole MAD so far (16, 32, then 48
                    // bytes) is offered again to every supported Mifare data reader.
                    if (ReadingState == ReadingStateEnum.ReadMAD)
                    {
                        // MAD-data block read.
                        MadData.AddRange(data);

                        // Check so some reader recognizes the MAD-data.
                        byte[] bytes = (byte[])MadData.ToArray(typeof(byte));
                        Log.Log.Write(this, "Have " + bytes.Length + " byte as MAD-data. Testing matching card readers...");
                        foreach (ICardDataReader icr in CardDataReaders)
                        {
                            if (IsCardDataReaderSupported(icr) && icr.GetMifareType() == MifareType.Mifare)
                            {
                                // An exception from one data reader is logged and counts as not
                                // recognising the MAD, so the next reader still gets its chance.
                                try
                                {
                                    if (icr.InitCardReading(bytes, this.CardHandler))
                                    {
                                        Log.Log.Write(this, icr + " know something about this MAD.");
                                        ReadingState = ReadingStateEnum.ReadCardData;
                                        CurrentCardDataReader = icr;
                                        RunNextCardReadingLogic();
                                        return;
                                    }
                                    else
                                    {
                                        Log.Log.Write(this, icr + " can't handling this MAD.");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Log.Write(this, icr + " Got exception when init card reading: " + ex.Message);
                                }
                            }
                        }

                        // Couldn't manage this MAD. Could read more MAD-data?
                        if (blockId < 2)
                        {
                            Log.Log.Write(this, "Reading more blocks, id " + (blockId + 1));
                            ReadBlock(0, blockId + 1, MadBlockKeys);
                            return;
                        }

                        // Unknown card with MAD. Try another emulation mode if supported.
                        if (_Reader.IsMultipleEmulationModesSupported && CurrentCardReaderMifareEmulationMode == ExpectedCardReaderMifareEmulationMode.HostSideMifareEmulation)
                        {
                            this.TryNextEmulationMode();
                        }
                        else
                        {
                            SetReadError(ReadError.UnknownCardType);
                        }

                        return;
                    }
                    else if (ReadingState == ReadingStateEnum.ReadCardData)
                    {
                        // New data read.
                        CurrentCardDataReader.AddCardData(data, sectorId, blockId);
                        RunNextCardReadingLogic();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Log.Write(this, "Got unexpected error when handling read block data: " + ex.Message);
                Log.Log.Write(this, "Stack trace: " + ex.StackTrace);

                SetReadError(ReadError.UnexpectedError);
            }
        }

        /// <summary>
        /// Event from reader for when a card is detected.
        /// </summary>
        public void ReaderEvent_CardDetected(IReader reader)
        {
            try
            {
                // Callbacks from any reader other than the current one are ignored.
                if (reader == _Reader)
                {
                    Log.Log.Write(this, "Card was detected.");
                    this.HasCard = true;
                    Log.Log.Write(this, "Will delay reading with " + (AutoReadDelayTime + ExtraReadDelayTime) + " ms.");
                    // Put auto-read to read card after a short time.
                    AutoReadTimer.Enabled = false;
                    AutoReadTimer.Interval = AutoReadDelayTime + ExtraReadDelayTime;
                    AutoReadTimer.Enabled = true;

                    if (OnGenericReaderEvent != null)
                    {
                        OnGenericReaderEvent(this, new Event.GenericReaderEvent(Event.GenericReaderEvent.GenericReaderEventType.CardIn));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Log.Write(this, "Got unexpected error when a card was detected: " + ex.Message);
                // Note: No read error event scince this isn't really a read event.
            }
        }

        /// <summary>
        /// Event from reader for when a card is removed from reader.
        /// </summary>
        public void ReaderEvent_CardRemoved(IReader reader)
        {
            try
            {
                // Only cancels a pending auto read; a read already in progress is not reset here.
                if (reader == _Reader)
                {
                    // Stop auto-read timer.
                    AutoReadTimer.Enabled = false;

                    Log.Log.Write(this, "Card was removed.");
                    this.HasCard = false;
                    if (OnGenericReaderEvent != null)
                    {
                        OnGenericReaderEvent(this, new Event.GenericReaderEvent(Event.GenericReaderEvent.GenericReaderEventType.CardRemoved));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Log.Write(this, "Got unexpected error when a card was removed: " + ex.Message);
                // Note: No read error event scince this isn't really a read event.
            }
        }

        /// <summary>
        /// Event from reader for when button was pressed on reader.
        /// </summary>
        public void ReaderEvent_ButtonPressed(IReader reader)
        {
            try
            {
                if (reader == _Reader)
                {
                    Log.Log.Write(this, "Button was pressed on reader.");
                    if (OnGenericReaderEvent != null)
                    {
                        OnGenericReaderEvent(this, new Event.GenericReaderEvent(Event.GenericReaderEvent.GenericReaderEventType.ButtonPressed));
                    }
                    // A button press starts a read at once without the auto-read delay;
                    // RealReadCard ignores it if a read is running.
                    ReadCard();
                }
            }
            catch (Exception ex)
            {
                Log.Log.Write(this, "Got unexpected error when a button was pressed on the reader: " + ex.Message);
            }
        }

        /// <summary>
        /// Event from reader for when an error occurs on authentication.
        /// </summary>
        public void ReaderEvent_AuthenticationError(IReader reader, int sectorId, int blockId)
        {
            if (reader == _Reader)
            {
                Log.Log.Write(this, "Authentication failed on " + sectorId + ":" + blockId);
                // Failures for a block other than the outstanding one are ignored, so a late
                // callback cannot skip a key.
                if (sectorId == CurrentSectorToRead
                  && blockId == CurrentBlockToRead)
                {
                    // ReadBlockWithNextKey retries the same block with the key after the one that
                    // failed.
                    ReadBlockWithNextKey();   //CurrentSectorToRead / CurrentBlockToRead not changed since last read
                }
            }
        }

        /// <summary>
        /// Event from reader for when any type of processing is taking place. Used for reader with slow read speed.
        /// </summary>
        public void ReaderEvent_ReadProcessing(IReader reader, string processingInfo)
        {
            // Progress reports from slow readers push the timeout back while a read is running.
            if (reader == _Reader && IsReadingCard)
            {
                // Restart timeout timer.
                RestartReadTimeoutTimer();
            }
        }

        /// <summary>
        /// Event from reader for when a read error of any kind had occurred.
        /// </summary>
        public void ReaderEvent_ReadError(IReader reader, Event.ReadError errorType)
        {

            if (reader == _Reader)
            {
                Log.Log.Write(this, "Read error from reader: " + errorType.ToString());
                // Reader errors go through the same reporting path as internal errors, including
                // the UnknownCardType special case.
                SetReadError(errorType);
            }
        }
        #endregion

        #endregion

        #region Reading control methods

        /// <summary>
        /// True if we are currently reading a card.
        /// </summary>
        protected bool IsReadingCard
        {
            get
            {
                return ReadingState != ReadingStateEnum.Off;
            }
        }

        /// <summary>
        /// Start reading a block on the card. Event will be called when done.
        /// </summary>
        private void ReadBlock(int sector, int block, MifareKey key)
        {
            // Wraps one key in a list; a null key becomes a one-element list, so the reader is
            // asked once with a null key.
            ReadBlock(sector, block, new List<MifareKey>(new MifareKey[] { key }));
        }

        /// <summary>
        /// Start reading a block on the card. Event will be called when done.
        /// </summary>
        private void ReadBlock(int sector, int block, List<MifareKey> keyList)
        {
            // Resets the key position so a new block starts at the first key in its list.
            ReadBlockKeyTestPosition = 0;
            CurrentSectorToRead = sector;
            CurrentBlockToRead = block;
            // With no keys the block is requested once without a key; KeyList is left unchanged
            // and the timeout is not restarted.
            if (keyList == null || keyList.Count < 1)
            {
                _Reader.ReadBlock(CardHandler, CurrentSectorToRead, CurrentBlockToRead, null);
            }
            else
            {
                KeyList = keyList;
                ReadBlockWithNextKey();
            }

        }

        /// <summary>
        /// Read block with the next key from the key list.
        /// </summary>
        private void ReadBlockWithNextKey()
        {
            try
            {
                // All keys have failed: in ReadMAD the card gets the special-reading and emulation
                // fallbacks, while during card data reading it means a wrong key.
                if (ReadBlockKeyTestPosition >= KeyList.Count)
                {
                    // Couldn't read MAD-data or data used by this kind of reader.
                    if (ReadingState == ReadingStateEnum.ReadMAD)
                    {
                        // Check if reader can handle reading from other media then evaluated from MAD
                        foreach (ICardDataReader icr in CardDataReaders)
                        {
                            // The first supported Mifare data reader whose DoSpecialReading
                            // accepts the card takes over without any MAD.
                            if (IsCardDataReaderSupported(icr) && icr.GetMifareType() == MifareType.Mifare && icr.DoSpecialReading(_Reader, CardHandler))
                            {
                                CurrentCardDataReader = icr;
                                ReadingState = ReadingStateEnum.ReadCardData;
                                RunNextCardReadingLogic();
                                return;
                            }
                        }

                        // Unknown card whose MAD can't be read. Try another emulation mode if supported.
                        if (_Reader.IsMultipleEmulationModesSupported && CurrentCardReaderMifareEmulationMode == ExpectedCardReaderMifareEmulationMode.HostSideMifareEmulation)
                        {
                            TryNextEmulationMode();
                        }
                        else
                        {
                            SetReadError(ReadError.UnknownCardType);
                        }
                    }
                    else
                    {
                        SetReadError(ReadError.UsingBadKey);
                    }
                    return;
                }

                // Read with next key in list.
                MifareKey k = KeyList[ReadBlockKeyTestPosition];
                // The position is advanced before the request so an authentication error continues
                // with the next key; e.g. with three keys the fourth failure finds position 3 and
                // falls back.
                ReadBlockKeyTestPosition++;
                Log.Log.Write(this, "Requesting to read sector " + CurrentSectorToRead + " block " + CurrentBlockToRead + " with key " + k + " (key " + ReadBlockKeyTestPosition + " of " + KeyList.Count + ")");
                // Each key attempt gets a full timeout period.
                RestartReadTimeoutTimer();
                _Reader.ReadBlock(CardHandler, CurrentSectorToRead, CurrentBlockToRead, k);
            }
            catch (CardRemovedException)
            {
                this.SetReadError(ReadError.ReadingCancelled);
            }
            catch (Exception ex)
            {
                Log.Log.Write(this, "Got unexpected error when reading block with next key, message: " + ex.Message);
                SetReadError(ReadError.UnexpectedError);
            }
        }

        /// <summary>
        /// Switches to on-card emulation and restarts the read with the handle it returns; the mode
        /// stays on-card until the next RealReadCard, so this happens at most once per read.
        /// </summary>
        private void TryNextEmulationMode()
        {
            CurrentCardReaderMifareEmulationMode = ExpectedCardReaderMifareEmulationMode.OnCardMifareEmulation;
            var newCardHandler = _Reader.SetMifareEmulationMode(CurrentCardReaderMifareEmulationMode);
            if (newCardHandler != null)
            {
                this.StartUseNewHandle(_Reader, newCardHandler);
            }
            else
            {
                // No new handle means the read cannot continue in the new mode, so it is reported
                // as cancelled.
                this.SetReadError(ReadError.ReadingCancelled);
            }
        }

        /// <summary>
        /// Run next logic for reading cards and MAD-data.
        /// </summary>
        private void RunNextCardReadingLogic()
        {
            try
            {
                if (CurrentCardDataReader != null && ReadingState == ReadingStateEnum.ReadCardData)
                {
                    CardReadingJob job = CurrentCardDataReader.GetNextJob();
                    if (job.Type == CardReadingJob.JobType.ReadBlock)
                    {
                        Log.Log.Write(this, "Got task to read sector " + job.Sector + ", block " + job.Block);
                        ReadBlock(job.Sector, job.Block, job.Key);
                    }
                    else if (job.Type == CardReadingJob.JobType.CardIsRead)
                    {
                        TimeSpan difference = DateTime.Now - StartReadingTime;
                        Log.Log.Write(this, "Card was read in " + difference.TotalMilliseconds + " ms.");

                        // Set blocksToRead so that read bar will reach 100%.
                        BlocksToRead = BlocksRead;

                        // Send card read event.
                        ICard card = null;
                        try
                        {
                            card = CurrentCardDataReader.GetCard();
                        }
                        catch (Exception ex)
                        {
                            Log.Log.Write(this, "Error when parsing card: " + ex?.ToString() + ": " + ex?.Message);
                            SetReadError(ReadError.UnknownCardType);
                            return;
                        }

                        // Builds a hex dump of the raw data, 16 bytes per line with a wider gap
                        // after the eighth; e.g. byte 7 is followed by three spaces and byte 15 by
                        // a line break.
                        string data = "";
                        byte[] cardData = card.GetRawData();
                        for (int i = 0; i < cardData.Length; i++)
                        {
                            data = data + cardData[i].ToString("x2");
                            if ((i % 16) == 15)
                            {
                                data = data + Environment.NewLine;
                            }
                            else
                                if ((i % 16) == 7)
                            {
                                data = data + "   ";
                            }
                            else
                            {
                                data = data + " ";
                            }
                        }
                        Log.Log.Write(this, "Card raw data (" + card.GetTypeString() + ") : " + Environment.NewLine + data);

                        // Calculate new extra time - Reduce!
                        ExtraReadDelayTime = Math.Max(ExtraReadDelayTime - ExtraReadDelayTimeSub, 0);

                        if (OnCardRead != null)
                        {
                            if (OnlySendCardID)
                            {
                                const byte MIFARE_UID = 0;
                                OnCardRead(this, new Event.EventCardRead(new CardType.UnknownCard.UnknownCard
                                {
                                    Uid = card.GetMifareId(),
                                    UidType = MIFARE_UID
                                }));
                            }
                            else
                            {
                                OnCardRead(this, new Event.EventCardRead(card));
                            }
                        }
                        // Returns state to Off after the event so the next detection can start a
                        // new read.
                        this.ResetReading();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Log.Write(this, "Got unexpected exception when running next card reading logic: " + ex.Message);
                this.SetReadError(ReadError.UnexpectedError);
            }
        }

        private void NotifyReadStep()
        {
            if (OnReadStep != null)
            {
                // Reports blocks read against blocks expected for a progress display.
                OnReadStep(this, new Event.EventReadStep2(BlocksRead, BlocksToRead));
            }
        }

        /// <summary>
        /// UnknownCardType is reported as a read through OnCardRead with the handle's UID and
        /// Mifare type, without stopping the timeout or growing the delay. Every other error stops
        /// the timeout, grows ExtraReadDelayTime and raises OnReadError. Both paths end with
        /// ResetReading.
        /// </summary>
        private void SetReadError(Event.ReadError errorType)
        {
            if (errorType == ReadError.UnknownCardType)
            {
                if (this.OnCardRead != null)
                {
                    this.OnCardRead(this, new EventCardRead(new CardType.UnknownCard.UnknownCard()
                    {
                        Uid = this.CardHandler.GetMifareId(),
                        UidType = (byte)this.CardHandler.GetMifareType()
                    }));
                }
                this.ResetReading();

                return;
            }

            StopReadTimeoutTimer();
            Log.Log.Write(this, "Got read error: " + errorType.ToString());

            // E.g. from 1200 ms an error gives min(1500, 1500) = 1500, and a further error stays
            // at 1500.
            ExtraReadDelayTime = Math.Min(ExtraReadDelayTime + ExtraReadDelayTimeAdd, ExtraReadDelayTimeMax);

            if (OnReadError != null)
            {
                ulong uid = 0;
                // Errors before any handle was obtained are reported with UID 0.
                if (CardHandler != null)
                {
                    uid = (ulong)CardHandler.GetMifareId();
                }
                OnReadError(this, new Event.EventReadError(errorType, uid));
            }
            this.ResetReading();
        }

        /// <summary>
        /// Reset reading card if any reading is performed.
        /// </summary>
        private void ResetReading()
        {
            try
            {
                // State and handle are only reset when a reader is set; without one ReadingState
                // is left as it is.
                if (_Reader != null)
                {
                    ReadingState = ReadingStateEnum.Off;
                    _Reader.ResetReading(CardHandler);
                    CardHandler = null;
                }
            }
            catch (Exception ex)
            {
                Log.Log.Write(this, "Got unexpected exception when resetting reading: " + ex.Message);
                //No point in sending read error event, we already failed on something.
            }
        }
        #endregion

        #region Timeout timer

        /// <summary>
        /// Timer event for timeout.
        /// </summary>
        private void TimeOutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The state is read before stopping, and only a running read becomes a Timeout; after
            // a successful read the still-running timer just stops here, because ResetReading has
            // set the state to Off.
            bool wasReading = IsReadingCard;
            StopReadTimeoutTimer();
            if (wasReading)
            {
                SetReadError(ReadError.Timeout);
            }
        }
        
        /// <summary>
        /// Restarts the read timeout timer.
        /// </summary>
        protected void RestartReadTimeoutTimer()
        {
            // Toggling Enabled restarts the countdown from the full Interval.
            TimeOutTimer.Enabled = false;
            TimeOutTimer.Enabled = true;
        }

        /// <summary>
        /// Stops the read timeout timer.
        /// </summary>
        protected void StopReadTimeoutTimer()
        {
            TimeOutTimer.Enabled = false;
        }
        #endregion

        #region Auto read timer

        /// <summary>
        /// Event for when auto read timer ticks, calls the ReadCard method to read the card.
        /// </summary>
        private void AutoReadTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Disabled on its first tick so the timer acts once per detection; the read only
            // starts if the card is still present and no read is running.
            this.AutoReadTimer.Enabled = false;
            if (this.HasCard && this.ReadingState == ReadingStateEnum.Off)
            {
                Log.Log.Write(this, "Card on reader long enough, start reading...");
                ReadCard();
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Only the CSCS reader is ever filtered out, and only while EnableCscsSupport is false;
        /// all other data readers are always supported.
        /// </summary>
        private bool IsCardDataReaderSupported(ICardDataReader reader)
        {
            if (this.EnableCscsSupport == false 
                && reader is CscsCardSmartReader)
            {
                return false;
            }

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Caught around reader calls here and turned into a ReadingCancelled error.
    /// </summary>
    public class CardRemovedException : Exception
    {
        public CardRemovedException()
        {
        }
    }
}
