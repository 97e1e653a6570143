using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Timers;
using FensaRix.CardReader.CardReading.CardStandard;
using FensaRix.CardReader.CardReading.Event;
using FensaRix.CardReader.CardReading.Extra;
using FensaRix.CardReader.CardReading.Log;


namespace FensaRix.CardReader.CardReading.Reader.GigaTms {
    /// <summary>
    /// Drives the reader as a state machine: LargeReadStep is the operation in progress and
    /// SmallReadStep is the protocol step within a card read. Each ACK (0x06) or NACK (0x15)
    /// advances them, and the timeout timer ends any operation that gets no reply.
    /// </summary>
    public class GnetPlusManager : IReader {
        #region Variables

        /// <summary>
        /// Off means no request is outstanding. ACK packets that arrive in Off are only logged.
        /// </summary>
        public enum LargeReadStepEnum {
            Off,
            SelectCard,
            ReadBlock,
            GettingReaderInfo,
            TestingReader,
            TestingReaderSilent,
            SettingCardDetection,
            ClearKeys
        }

        /// <summary>
        /// Steps of one card read, in the order they are sent: Request, AntiCollision, SelectCard,
        /// Authenticate, ReadBlock. SetKey is taken only after a failed authentication and leads
        /// back to Request.
        /// </summary>
        public enum SmallReadStepEnum {
            Off,
            Request,
            AntiCollision,
            SelectCard,
            Authenticate,
            ReadBlock,
            SetKey,
        }


        /// <summary>
        /// Milliseconds allowed for any request except the is-alive test.
        /// </summary>
        protected const int ReadTimeOut = 1500;
        /// <summary>
        /// Milliseconds per is-alive attempt. With up to 3 attempts, a silent port is given up
        /// after about 420 ms.
        /// </summary>
        protected const int IsAliveTestTimeOut = 140;

        protected readonly bool AutoDetectCards;

        /// <summary>
        /// Written from the serial data callback, the timer callback and public calls, so the
        /// fields are volatile and every thread sees the latest step.
        /// </summary>
        protected volatile LargeReadStepEnum LargeReadStep;
        protected volatile SmallReadStepEnum SmallReadStep;
        protected int ClearSectorId;

        protected ICardReadingManager Listener;

        protected string LastSuccessfulPortName;
        protected int LastSuccessfulBaudRate;

        /// <summary>
        /// The compiled-in speed order. AutoStart(string, int) can reorder this shared static array
        /// in place, so the order may change for later calls.
        /// </summary>
        protected static int[] OriginalPortSpeeds = new int[] {19200, 38400, 9600};

        private PacketReader DataPacketReader = new PacketReader();

        /// <summary>
        /// Timer to check that let's us know if we have read a complete packet
        /// </summary>
        protected Timer TimeOutTimer = new Timer();

        public bool ReaderIsConnected;

        public event EventHandler OnGnetPlusReaderEvent;
        public event EventHandler OnGnetPlusComEvent;

        #region Features

        public bool IsMultipleEmulationModesSupported {
            get { return false; }
        }

        #endregion

        #endregion


        public void SetListener(ICardReadingManager listener) {
            Listener = listener;
        }

        protected int
            AutoDetectingCount; //When auto detecting this count increases until is has tried 3 (autoDetectingTriesToDo) times.

        protected const int AutoDetectingTriesToDo = 3;

        /// <summary>
        /// -1 on both ids means no autodetection is running. The ACK and timeout handlers use this
        /// to choose between reporting ReaderFound and trying the next port.
        /// </summary>
        protected int AutoDetectingPortNameId = -1;
        protected int AutoDetectingPortSpeeId = -1;

        protected bool IsReadingCard {
            get {
                return LargeReadStep == LargeReadStepEnum.SelectCard || LargeReadStep == LargeReadStepEnum.ReadBlock;
            }
        }

        /// <summary>
        /// Used by the auto detecting.
        /// Contains the port names to try, starts with most commonly used (as of now Com 1 : 38400)
        /// </summary>
        protected string[] PortNames;

        /// <summary>
        /// Used by the auto detecting.
        /// Contains the baud rates to try, starts with most commonly used.
        /// </summary>
        protected int[] PortSpeeds;

        /// <summary>
        /// The used reader port
        /// </summary>
        protected AsyncronizedSerialPort Reader = new AsyncronizedSerialPort();


        public GnetPlusManager(bool autoDetectCards) {
            AutoDetectCards = autoDetectCards;
            // DTR and RTS stay off. Note that Open replaces this port object, so these settings
            // apply only to the first instance.
            Reader.DtrEnable = false;
            Reader.RtsEnable = false;

            TimeOutTimer.Interval = ReadTimeOut;
            TimeOutTimer.Elapsed += TimeOutTimer_Elapsed;
            TimeOutTimer.Enabled = false;
        }

        #region Public methods

        #region Port manipulation methods

        /// <summary>
        /// Gets whether the reader is open or not.
        /// </summary>
        public bool IsOpen {
            get { return Reader.IsOpen; }
        }

        public string PortName {
            get { return Reader.PortName; }
        }

        public int PortBaudRate {
            get { return Reader.BaudRate; }
        }

        #region Open port

        /// <summary>
        /// Tries to open the port. Closes the port if it is already open, and open the one in the parameters. 
        /// </summary>
        /// <param name="portname">Com name of the port.</param>
        /// <param name="baudrate">Speed on the port.</param>
        /// <returns>True if the port opens correctly, otherwise false.</returns>
        protected bool Open(string portname, int baudrate) {
            // The old port is closed first, so its disconnect event fires before the new port is
            // tried.
            Close(); //Close old port
            if (Reader.IsOpen) {
                ClosePort(); //Just in case it wasn't opened, but it copes with no GnetPlus reader
            }

            // A new port object is created on every attempt, and the data handler is attached to
            // it. Handlers on earlier objects are not detached.
            Reader = new AsyncronizedSerialPort(portname, baudrate); //Create the new port

            Reader.OnDataRead += Reader_OnDataRead;

            try {
                ReaderIsConnected = false;
                Log.Log.Write(this, "Open " + Reader.PortName + ":" + Reader.BaudRate); //Log phrase
                object mutex =
                    new object(); //Create a dummy object to be used with Monitor. As we won't use it this object is the same as lock(this)
                // Monitor.Wait needs the lock held. Reader.Open is expected to Pulse this object
                // when the asynchronous open finishes, and Wait returns false if that takes longer
                // than 1000 ms.
                lock (mutex) //Lock it so no other can check it at the same time as us
                {
                    Reader.Open(mutex); //Try to open an incomming port
                    if (System.Threading.Monitor.Wait(mutex, 1000)) {
                        Log.Log.Write(this,
                            "Opened " + Reader.PortName + " before timeout.");
                        if (!Reader.IsOpen) {
                            ClosePort();
                            throw new System.Exception("Couldn't open port!");
                        }
                    } else {
                        Log.Log.Write(this,
                            "Failed to open " + Reader.PortName + " before timeout.");
                        ClosePort();
                        throw new System.Exception("Open port timeout!");
                    }
                }

                ComPortEvent(GnetPlusComPortEventType.OpenOk, portname, baudrate);
                // Returning true only means the port opened. The reader counts as found only when
                // the silent is-alive test is ACKed; until then the timer keeps the search going.
                TestReader(true);
                return true;
            } catch (System.Exception) {
                ComPortEvent(GnetPlusComPortEventType.OpenFailed, portname, baudrate);
            }
            return false;
        }


        protected void ClosePort() {
            object mutex =
                new object(); //Create a dummy object to be used with Monitor. As we won't use it this object is the same as lock(this)
            lock (mutex) //Lock it so no other can check it at the same time as us
            {
                Reader.Close(mutex);
                if (System.Threading.Monitor.Wait(mutex, 1000)) {
                    Log.Log.Write(this,
                        "Closed " + Reader.PortName + " before timeout.");
                } else {
                    Log.Log.Write(this,
                        "Failed to close " + Reader.PortName + " before timeout.");
                }
            }
        }

        #endregion

        #region Autodetect ports

        /// <summary>
        /// Autodetects a port to talk to the reader with the compiled-in default values
        /// When finnished it triggers the corresponding event (either Reader found or No reader found).
        /// </summary>
        public void AutoStart() {
            // Falls back to the compiled-in speed order and every port name the system reports.
            AutoStart(AsyncronizedSerialPort.GetPortNames(), OriginalPortSpeeds);
        }

        /// <summary>
        /// Autodetects a port to talk to the reader. This function tries to find the correct speed and the correct port.
        /// This function starts this search using the defaultport com and speed first if this is the component that identifies the reader,
        /// else it will start this connection with the other values.
        /// When finnished it triggers the corresponding event (either Reader found or No reader found).
        /// </summary>
        /// <param name="defaultport">Port com to start the search.</param>
        /// <param name="defaultspeed">Speed on the port com to say the search with.</param>
        public void AutoStart(string defaultport, int defaultspeed) {
            string[] portnames = AsyncronizedSerialPort.GetPortNames();
            int[] baudrates = OriginalPortSpeeds;

            // Puts the default port first. If it is missing it is prepended, otherwise it is
            // swapped into slot 0. Example: ports {COM1, COM3} with default COM3 become {COM3,
            // COM1}.
            int pos = Array.IndexOf(portnames, defaultport);
            if (pos < 0) {
                string[] extended = new string[portnames.Length + 1];
                Array.Copy(portnames, 0, extended, 1, portnames.Length);
                extended[0] = defaultport;

                portnames = extended;
            } else if (pos > 0) {
                string temp = portnames[0];
                portnames[0] = portnames[pos];
                portnames[pos] = temp;
            }

            // The same rule applies to speeds. Because baudrates refers to OriginalPortSpeeds, a
            // swap here changes the shared static array.
            pos = Array.IndexOf(baudrates, defaultspeed);
            if (pos < 0) {
                int[] extended = new int[baudrates.Length + 1];
                Array.Copy(baudrates, 0, extended, 1, baudrates.Length);
                extended[0] = defaultspeed;

                baudrates = extended;
            } else if (pos > 0) {
                int temp = baudrates[0];
                baudrates[0] = baudrates[pos];
                baudrates[pos] = temp;
            }

            AutoStart(portnames, baudrates);
        }

        /// <summary>
        /// Autodetects a port to talk to the reader. This function tries to find the correct speed and the correct port.
        /// First parameter is the list of ports to try, second parameter the list of speeds to test.
        /// When finnished it triggers the corresponding event (either Reader found or No reader found).
        /// </summary>
        /// <param name="portnames">List of ports to try</param>
        /// <param name="baudrates">List of speeds to try</param>
        public void AutoStart(string[] portnames, int[] baudrates) {
            StopReadTimeoutTimer();
            string portnamesstring = "";
            string baudratesstring = "";

            foreach (string p in portnames) {
                if (portnamesstring != "") {
                    portnamesstring += ", ";
                }
                portnamesstring += p;
            }

            foreach (int b in baudrates) {
                if (baudratesstring != "") {
                    baudratesstring += ", ";
                }
                baudratesstring += b.ToString();
            }

            Log.Log.Write(this,
                "Start autodetecting. Ports: " + portnamesstring + " Baud-rates: " + baudratesstring);

            PortNames = portnames;
            PortSpeeds = baudrates;

            if (PortNames == null || PortNames.Length < 1) {
                Close();
                ComPortEvent(GnetPlusComPortEventType.NoReaderFound, null, 0);
                return;
            }

            if (IsOpen) {
                Close(); //Close the old port if any
            }

            SmallReadStep = SmallReadStepEnum.Off;
            AutoDetectingPortNameId =
                -1; //Will be -1, as we use use ID 0 as index, and we have not done any tries
            AutoDetectingPortSpeeId = 0; //Use the first speed to see wether it works
            AutoDetectingCount =
                0; //We are starting for the first time, in case we had started before will be set to 0 as well.

            // The last port and speed that answered are moved to the front, but only if they are
            // in the lists; unlike the defaults, they are never added.
            if (LastSuccessfulPortName != null) {
                int pos = Array.IndexOf(PortNames, LastSuccessfulPortName);
                if (pos > 0) {
                    string temp = PortNames[0];
                    PortNames[0] = PortNames[pos];
                    PortNames[pos] = temp;
                }

                pos = Array.IndexOf(PortSpeeds, LastSuccessfulBaudRate);
                if (pos > 0) {
                    int temp = PortSpeeds[0];
                    PortSpeeds[0] = PortSpeeds[pos];
                    PortSpeeds[pos] = temp;
                }
            }
            // Open returns before the reader replies. Each further candidate is tried from the
            // timeout handler when the is-alive test fails.
            AutoDetectNext();
        }

        /// <summary>
        /// Detects a connection using the next configuration for port and speed.
        /// If detects a port it triggers the Reader found event, if not after trying all ports
        /// it triggers the No reader found.
        /// </summary>
        protected void AutoDetectNext() {
            // Steps through every port at each speed, then moves to the next speed. After 3 full
            // passes it gives up with NoReaderFound. The loop ends once a port opens, and waits
            // for the is-alive result.
            while (true) {
                Close(true); //Close the old port if any

                // Any value below zero here means StopSearch cancelled the search.
                if (AutoDetectingPortSpeeId < 0) {
                    Log.Log.Write(this, "Autodetecting cancelled");
                    Close();
                    ComPortEvent(GnetPlusComPortEventType.NoReaderFound, null, 0);
                    return;
                }

                // Starts at -1, so the first pass uses index 0.
                AutoDetectingPortNameId++;
                if (AutoDetectingPortNameId >= PortNames.Length) {
                    //All ports tried with this speed, go on with the next speed
                    AutoDetectingPortNameId = 0;
                    AutoDetectingPortSpeeId++;
                    if (AutoDetectingPortSpeeId >= PortSpeeds.Length) {
                        AutoDetectingCount++;
                        if (AutoDetectingCount >= AutoDetectingTriesToDo) {
                            Log.Log.Write(this, "Autodetecting cancelling due to many retries");
                            AutoDetectingPortNameId = AutoDetectingPortSpeeId = -1;
                            Close();
                            ComPortEvent(GnetPlusComPortEventType.NoReaderFound, null, 0);
                            return;
                        }
                        AutoDetectingPortNameId = 0;
                        AutoDetectingPortSpeeId = 0;
                    }
                }

                try {
                    Log.Log.Write(this,
                        "Trying to autodetecting on " + PortNames[AutoDetectingPortNameId] +
                        ":" + PortSpeeds[AutoDetectingPortSpeeId] +
                        " Try: " + (1 + AutoDetectingCount) + "/" + AutoDetectingTriesToDo);


                    if (Open(PortNames[AutoDetectingPortNameId], PortSpeeds[AutoDetectingPortSpeeId])) {
                        //Autodetecting found the right port and speed
                        break;
                    }
                    //Let the program go the next autodetect port, it's normal to work this way
                } catch (System.Exception) {
                }
            }
        }

        #endregion

        #region Stop Port

        /// <summary>
        /// If it's auto detecting stops autodetecting and leaves it, if not leaves the com port as well.
        /// </summary>
        public int ReleaseReader() {
            Stop();
            return 0;
        }

        /// <summary>
        /// Stops and autodetection if running and closes the port.
        /// </summary>
        public void Stop() {
            Stop(false);
        }

        /// <summary>
        /// The silent flag suppresses the disconnect and close events, but the log entries are
        /// still written.
        /// </summary>
        public void Stop(bool silent) {
            StopSearch();
            Close(silent);
        }

        /// <summary>
        /// Stops any autodetect if running.
        /// </summary>
        public void StopSearch() {
            // Setting both ids to -1 cancels autodetection; the next AutoDetectNext call, or an
            // ACK, sees the cancelled state.
            AutoDetectingPortNameId = AutoDetectingPortSpeeId = -1;
            LargeReadStep = LargeReadStepEnum.Off;
            SmallReadStep = SmallReadStepEnum.Off;
        }

        /// <summary>
        /// Closes the port if open, even if it's the autodetecting.
        /// </summary>
        protected void Close() {
            Close(false);
        }

        protected void Close(bool silent) {
            try {
                if (IsOpen) {
                    // Reports ReaderDisconnected only if a packet was ever received on this port,
                    // and PortClosed otherwise.
                    if (ReaderIsConnected) {
                        if (!silent) {
                            ComPortEvent(GnetPlusComPortEventType.ReaderDisconnected, Reader.PortName,
                                Reader.BaudRate);
                        }
                        Log.Log.Write(this, "Reader disconnected");
                    } else {
                        if (!silent) {
                            ComPortEvent(GnetPlusComPortEventType.PortClosed, Reader.PortName,
                                Reader.BaudRate);
                        }
                        Log.Log.Write(this, "Port " + Reader.PortName + " closed.");
                    }

                    ReaderIsConnected = false;
                    try {
                        ClosePort(); //Close the old port
                    } catch (System.Exception) {
                        //Do nothing and let the port open,
                        //we don't have anything else to do
                    }
                }
            } catch (System.Exception) {
            }
        }

        #endregion

        #endregion

        #region Read data

        private void Reader_OnDataRead(object sender, EventArgs e) {
            // The bytes of one callback are framed as a batch. One callback can complete several
            // packets, and a packet can span several callbacks.
            DataPacketReader.StartReadBytes();
            foreach (byte b in ((AsyncronizedSerialPortDataRead) e).Data) {
                Packet p = DataPacketReader.ReadByte(b);
                if (p != null) {
                    PacketRead(p);
                }
            }
            DataPacketReader.StopReadBytes();
        }

        #endregion

        #region Send packet

        private void Send(Packet p) {
            if (p != null) {
                if (!Reader.IsOpen) {
                    return;
                }

                Log.Log.Write(this, "Sending packet " + p.ToString(true) + " State: " +
                                     LargeReadStep.ToString() + " " + SmallReadStep.ToString());
                try {
                    byte[] b = p.RawPacketData;

                    Reader.Write(b, 0, b.Length);
                } catch (System.Exception) {
                    Close();
                }
            }
        }

        private void Send(byte command) {
            Packet p = new Packet();
            // The same address 0 is used for every packet sent.
            p.Address = 0; //Don't know why it has to be this way
            p.Command = command;
            Send(p);
        }

        private void Send(byte command, byte[] data) {
            Packet p = new Packet();
            p.Address = 0; //Don't know why it has to be this way
            p.Command = command;
            p.Data = data;
            Send(p);
        }

        #endregion

        #region Read packet

        private void PacketRead(Packet p) {
            // Any well-framed packet counts as proof that the reader is attached.
            ReaderIsConnected = true;
            try {
                Log.Log.Write(this,
                    "Got packet type " + p.Command.ToString() + " State: " + LargeReadStep.ToString() +
                    " " + SmallReadStep.ToString());

                // Only ACK and NACK packets restart the timer; unsolicited reader events (0x12) do
                // not extend a pending request.
                if (LargeReadStep != LargeReadStepEnum.Off && (p.Command == 0x06 || p.Command == 0x15)) {
                    RestartReadTimeoutTimer(); //We are reading, so we have to keep on timing out and send it last time out.
                }

                if (p.Command == 0x06) {
                    //ACK
                    HandleAckPacket(p);
                } else if (p.Command == 0x15) {
                    //NACK
                    HandleNackPacket();
                } else if (p.Command == 0x12) {
                    HandleReaderEventPacket(p);
                }

            } catch (System.Exception e) {
                if (p != null) {
                    Log.Log.Write(this, "Error on handling packet " + p +
                                         " State: " + LargeReadStep.ToString() + ", " +
                                         SmallReadStep.ToString() + " Message: " + e.Message);
                }
                Log.Log.Write(this, "Stack trace: " + e.StackTrace);

                // An exception during a read ends it: state is reset, a ReadError.Other is
                // reported and card detection is re-armed.
                if (LargeReadStep != LargeReadStepEnum.Off) {
                    //We were reading, so lets send an error
                    SetReadError(ReadError.Other);
                }
            }
        }

        private void HandleAckPacket(Packet p) {
            if (LargeReadStep == LargeReadStepEnum.ReadBlock || LargeReadStep == LargeReadStepEnum.SelectCard) {
                HandlePacketToReadCard(p);
            } else if (LargeReadStep == LargeReadStepEnum.GettingReaderInfo) {
                try {
                    // The ACK payload is passed on as ASCII text.
                    string readerInfo = Encoding.ASCII.GetString(p.Data);
                    ReaderEvent(GnetPlusReaderEventType.ReaderInfo, readerInfo);
                } catch (System.Exception) {
                }
                LargeReadStep = LargeReadStepEnum.Off;
            } else if (LargeReadStep == LargeReadStepEnum.TestingReader ||
                       LargeReadStep == LargeReadStepEnum.TestingReaderSilent) {
                if (LargeReadStep != LargeReadStepEnum.TestingReaderSilent) {
                    ReaderEvent(GnetPlusReaderEventType.ReaderAlive);
                }

                LargeReadStep = LargeReadStepEnum.Off;
                StopReadTimeoutTimer();
                // A successful test during autodetection ends the search and remembers this port
                // and speed so they are tried first next time.
                if (AutoDetectingPortNameId >= 0 && AutoDetectingPortSpeeId >= 0) {
                    //we are auto detecting
                    LastSuccessfulPortName = Reader.PortName;
                    LastSuccessfulBaudRate = Reader.BaudRate;
                    ComPortEvent(GnetPlusComPortEventType.ReaderFound, Reader.PortName, Reader.BaudRate);
                    AutoDetectingPortNameId = AutoDetectingPortSpeeId = -1;
                }
            } else if (LargeReadStep == LargeReadStepEnum.SettingCardDetection) {
                ReaderEvent(GnetPlusReaderEventType.CardDetectionOn);
                LargeReadStep = LargeReadStepEnum.Off;
            } else if (LargeReadStep == LargeReadStepEnum.ClearKeys) {
                // Keys are cleared one sector at a time, for ids 0 to 15. Each ACK sends the next
                // clear, and the 16th ACK reports KeysDeleted.
                ClearSectorId++;
                if (ClearSectorId < 16) {
                    //We are more than one, no worries
                    ClearKey(ClearSectorId);
                } else {
                    LargeReadStep = LargeReadStepEnum.Off;
                    ReaderEvent(GnetPlusReaderEventType.KeysDeleted);
                }
            } else if (LargeReadStep == LargeReadStepEnum.Off) {
                //Nothing to do so we don't care if this happens.
                Log.Log.Write(this, "Got unexpected packet in off mode: " + p.ToString(true));
            } else {
                throw new System.Exception("Unknown large state: " + LargeReadStep);
            }
        }

        private CardHandle CardHandler;
        private int SectorToRead;
        private int BlockToRead;
        private MifareKey KeyToUse;

        private void HandlePacketToReadCard(Packet p) {
            if (SmallReadStep == SmallReadStepEnum.Request) {
                /*
                 * Request function step. (original documentation translated) :
                 * This function identifies which type of card is in the reader.
                 * 02 results are the mifare light (DESFire4K and ultralight) and 04 the mifare standard (1K and 4K)
                 * if you get the answer AAFF, you know that's an ultralight.
                 * Next step I recomemd to execute the anticollsion function that let's you know the serial number of the card
                 */
                SmallReadStep = SmallReadStepEnum.AntiCollision;
                Send(0x21); //Anti collision.
                NotifyReadProcessing("Setting anti collision");
            } else if (SmallReadStep == SmallReadStepEnum.AntiCollision) {
                /*
                 * Anticollision function step. (original documentation translated) :
                 * This function reads the serial of the card. Serial numbers can be 4 or 7(Mifare ultralight) bytes length.
                 */

                if (p.Data.Length == 4 || p.Data.Length == 7) {
                    // mifare10byte is the UID in the byte order it arrived, used for the select
                    // command. mifareId is the UID read with the bytes reversed, used to identify
                    // the card.
                    long mifare10byte = 0;
                    long mifareId = 0; //Turn mifare id                                                               
                    MifareSize mifareSize;

                    if (p.Data.Length == 4) {
                        byte[] data = new byte[4];
                        Array.Copy(p.Data, data, data.Length);

                        // BitConverter is little-endian on this platform. Example: data 01 02 03
                        // 04 gives mifare10byte 0x04030201 and mifareId 0x01020304.
                        mifare10byte = BitConverter.ToUInt32(data, 0);

                        Array.Reverse(data);

                        mifareId = BitConverter.ToUInt32(data, 0);
                        mifareSize = MifareSize.Size1K;
                    } else {
                        //7
                        byte[] data1 = new byte[7]; //Normal order
                        byte[] data2 = new byte[7]; //Reverted order

                        Array.Copy(p.Data, data1, data1.Length);
                        Array.Copy(p.Data, data2, data2.Length);
                        Array.Reverse(data2);

                        // For a 7-byte UID the bytes are packed big-endian, so mifareId keeps the
                        // received order and mifare10byte uses the reversed order.
                        for (int i = 0; i < 7; i++) {
                            if (i != 0) {
                                mifareId <<= 8;
                                mifare10byte <<= 8;
                            }
                            mifare10byte |= data2[i];
                            mifareId |= data1[i];
                        }
                        mifareSize = MifareSize.Size2K;
                    }

                    // When the command is a plain SelectCard, the read ends here and the listener
                    // receives the handle. A block read instead checks the UID and continues.
                    if (LargeReadStep == LargeReadStepEnum.SelectCard && Listener != null) {
                        LargeReadStep = LargeReadStepEnum.Off;
                        SmallReadStep = SmallReadStepEnum.Off;
                        Listener.ReaderEvent_CardSelected(this, new CardHandle(mifareId, mifareSize));
                        return;
                    }

                    // The UID must match the handle the block read started with. This stops a
                    // block from being read off a card swapped in mid-read.
                    if (mifareId != CardHandler.GetMifareId()) {
                        throw new System.Exception("Unexpected cardid. Was card changed during reading?");
                    }

                    //Change state
                    SmallReadStep = SmallReadStepEnum.SelectCard;
                    //Select card
                    Send(0x22, BitConverter.GetBytes(mifare10byte));
                    NotifyReadProcessing("Selecting card: " + mifareId.ToString("x2"));
                } else {
                    /**
                     * Timeout
                     * SerialCode = Serial code not retrieved due to timeout, please check card position
                     **/
                    throw new System.Exception("Bad anticollision code");
                }
            } else if (SmallReadStep == SmallReadStepEnum.SelectCard) {
                if (p.Data.Length >= 1) {
                    //We don't know memory size on /X/4 so we don't do any check
                    byte sectorId = (byte) SectorToRead;

                    //Change state
                    SmallReadStep = SmallReadStepEnum.Authenticate;

                    // 0x60 appears as the first byte of every auth and key command. The sector
                    // byte is the sector truncated to 8 bits.
                    Send(0x23, new byte[] {0x60, sectorId});
                    NotifyReadProcessing("Autenticate, sector: " + sectorId);
                } else {
                    throw new System.Exception("Bad card size");
                }
            } else if (SmallReadStep == SmallReadStepEnum.Authenticate) {
                /**
                 * Authentication function. (original documentation translated)
                 * This function authenticates the card using the key we had previously loaded
                 */
                CardHandler.LatestAuthenticatedSector = SectorToRead;
                RequestToReadBlock((byte) BlockToRead);
            } else if (SmallReadStep == SmallReadStepEnum.ReadBlock) {
                string temp = "";
                foreach (byte tempP in p.Data) {
                    temp += tempP.ToString("x2");
                }
                Log.Log.Write(this,
                    "Got data (" + SectorToRead + ":" + BlockToRead + "): " + temp);


                LargeReadStep = LargeReadStepEnum.Off;
                SmallReadStep = SmallReadStepEnum.Off;
                if (Listener != null) {
                    Listener.ReaderEvent_BlockRead(this, SectorToRead, BlockToRead,
                        p.Data); //We have a card so it's time for reading
                }
            } else if (SmallReadStep == SmallReadStepEnum.SetKey) {
                //We set a key, so that means we have to read again, lets send a Reset() in case we are still reading
                SmallReadStep = SmallReadStepEnum.Request;
                Send(0x20);
                NotifyReadProcessing("Key was set.");
            }
        }

        private void HandleNackPacket() {
            // A NACK to authentication is handled in one of two ways. With no key, the listener is
            // told it is an auth error. With a key, the key is loaded and the read restarts once.
            // KeyToUse is cleared, so a second failure reports the error.
            if (SmallReadStep == SmallReadStepEnum.Authenticate) {
                if (LargeReadStep == LargeReadStepEnum.ReadBlock) {
                    if (KeyToUse == null) {
                        if (Listener != null) {
                            Listener.ReaderEvent_AuthenticationError(this, SectorToRead, BlockToRead);
                        }
                    } else {
                        NotifyReadProcessing("Authentication failed, restarting reading.");

                        //Turn off "key auto load mode"
                        SmallReadStep = SmallReadStepEnum.SetKey;

                        byte[] setKeyData = new byte[8];
                        setKeyData[0] = 0x60;
                        setKeyData[1] = (byte) SectorToRead;

                        byte[] keyBuffer = KeyToUse.Key;
                        // setKeyData holds 8 bytes, so a key longer than 6 bytes would overflow
                        // it.
                        Array.Copy(keyBuffer, 0, setKeyData, 2, keyBuffer.Length);
                        KeyToUse = null;

                        //Set key
                        Send(0x2b, setKeyData);
                        NotifyReadProcessing("Authentication failed, setting key.");
                    }
                } else {
                    throw new System.Exception("Bad state");
                }
            } else {
                // A NACK in any other step of a card read ends the read as a timeout error.
                if (IsReadingCard) {
                    /* 
                     * NACK
                     * NotWaitingTransmissions = NOT waiting to receive data from the module. Timeout A card must be 
                     * authenticated first before transmitting data. Check the protocol specifications
                     */
                    SetReadError(ReadError.Timeout);
                }
            }
        }

        public const byte ButtonPress = 0x4B; //75
        public const byte CardIn = 0x49; //73
        public const byte CardRemoved = 0x52; //82

        private void HandleReaderEventPacket(Packet p) {
            if (Listener != null) {
                // The first data byte tells which event happened. An event packet with no data
                // throws, and the error is logged by PacketRead.
                byte buttonorcard = p.Data[0];
                if (buttonorcard == CardIn) {
                    Listener.ReaderEvent_CardDetected(this);
                } else if (buttonorcard == CardRemoved) {
                    Listener.ReaderEvent_CardRemoved(this);
                } else if (buttonorcard == ButtonPress) {
                    Listener.ReaderEvent_ButtonPressed(this);
                }
            }
        }

        #endregion

        #region Commands

        #region General commands

        /// <summary>
        /// Requests the reader to say wether it's alive or not
        /// </summary>
        public void TestReader(bool testSilent) {
            // Sets a short timeout because a missing reader must fail fast during autodetection.
            // The timeout handler resends up to IsAliveTestToTest times.
            RestartReadTimeoutTimer(IsAliveTestTimeOut); //Everything should work in 140 milliseconds
            if (testSilent) {
                LargeReadStep = LargeReadStepEnum.TestingReaderSilent;
            } else {
                LargeReadStep = LargeReadStepEnum.TestingReader;
            }

            Log.Log.Write(this, "Sending first is alive test: ");
            // The send counter is reset so each test gets its full retries.
            IsAliveTestSendCount = 1;
            Send(0x0);
        }

        private int IsAliveTestSendCount;
        private const int IsAliveTestToTest = 3;

        /// <summary>
        /// Requests reader info
        /// </summary>
        public void RequestReaderInfo() {
            RestartReadTimeoutTimer();
            LargeReadStep = LargeReadStepEnum.GettingReaderInfo;
            Send(0x1);
        }

        #endregion

        #region MifareCommands

        /// <summary>
        /// Clears all keys stored in the reader and disables automatic key usage
        /// </summary>
        public void ClearReaderKeys() {
            RestartReadTimeoutTimer();
            LargeReadStep = LargeReadStepEnum.ClearKeys;
            SmallReadStep = SmallReadStepEnum.Off;
            ClearSectorId = 0;
            ClearKey(0);
        }

        /// <summary>
        /// Starts reading a card which has been detected
        /// </summary>
        public void SelectCard() {
            LargeReadStep = LargeReadStepEnum.SelectCard;
            SmallReadStep = SmallReadStepEnum.Request;
            Send(0x20);
            RestartReadTimeoutTimer();
        }

        /// <summary>
        /// Starts reading a block
        /// </summary>
        /// <param name="handle">Card Handle to read</param>
        /// <param name="blockId">Block ID to read</param>
        /// <param name="sectorId">Sector ID to read</param>
        /// <param name="key">Key to use to read, if the reader don't have it</param>
        public void ReadBlock(ICardHandle handle, int sectorId, int blockId, MifareKey key) {
            BlockToRead = blockId;
            SectorToRead = sectorId;
            KeyToUse = key;
            LargeReadStep = LargeReadStepEnum.ReadBlock;

            // This check can reuse an earlier authentication only when the same handle object is
            // passed again for the same sector.
            if (handle == CardHandler && CardHandler.LatestAuthenticatedSector == sectorId) {
                RequestToReadBlock((byte) BlockToRead);
            } else {
                CardHandler = (CardHandle) handle;
                SmallReadStep = SmallReadStepEnum.Request;
                Send(0x20);
            }
            RestartReadTimeoutTimer();
        }

        /// <summary>
        /// Reset the reading mode of the reader and starts detecting cards if wanted
        /// </summary>
        public void ResetReading(ICardHandle cardHandler) {
            StartCardDetection();
        }

        private void RequestToReadBlock(byte blockid) {
            Log.Log.Write(this, "Reading block " + blockid);
            SmallReadStep = SmallReadStepEnum.ReadBlock;
            Send(0x24, new[] {blockid});
            NotifyReadProcessing("Reading block: " + SectorToRead + ":" + BlockToRead);
        }

        protected void NotifyReadProcessing(string debugData) {
            Log.Log.Write(this, debugData);
            if (Listener != null) {
                Listener.ReaderEvent_ReadProcessing(this, debugData);
            }
        }

        /// <summary>
        /// Writes the key bytes as all 0xFE for this id, which is the clear value used by this
        /// code.
        /// </summary>
        protected void ClearKey(int keyid) {
            byte[] keyData = new byte[8];
            keyData[0] = 0x60;
            keyData[1] = (byte) keyid;
            for (int i = 2; i < keyData.Length; i++) {
                keyData[i] = 0xFE;
            }

            //Clear key
            Send(0x2B, keyData);
        }

        #endregion

        #region Events

        /// <summary>
        /// Read detection commands
        /// </summary>
        protected void StartCardDetection() {
            if (AutoDetectCards) {
                RestartReadTimeoutTimer();
                LargeReadStep = LargeReadStepEnum.SettingCardDetection;
                Send(0x3F); //Turn on "reader event mode"
            } else {
                Log.Log.Write(this, "Ignoring setting card detection");
            }
        }

        #endregion

        #endregion

        #endregion

        #region Events

        #region Com port events

        /// <summary>
        /// Triggers a Com port event
        /// </summary>
        /// <param name="t">Type of Com port event</param>
        /// <param name="com">COM port in question</param>
        /// <param name="speed">Speed in use</param>
        protected void ComPortEvent(GnetPlusComPortEventType t, string com, int speed) {
            // The handler is copied first so that an unsubscribe between the check and the call
            // cannot cause a null call.
            EventHandler handler = OnGnetPlusComEvent;
            if (handler != null) {
                handler(this, new EventComPort(t, com, speed));
            }
        }

        #endregion

        #region Reader event

        /// <summary>
        /// Triggers a reader event that does not contain information about the reader.
        /// </summary>
        /// <param name="r">Event that has happend.</param>
        protected void ReaderEvent(GnetPlusReaderEventType r) {
            ReaderEvent(r, null);
        }

        /// <summary>
        /// Triggers a reader event, and it adds information on the reader it self.
        /// </summary>
        /// <param name="r">Event that has happend.</param>
        /// <param name="readerinfo">Extra information about the event.</param>
        protected void ReaderEvent(GnetPlusReaderEventType r, string readerinfo) {
            // Exceptions from subscribers are swallowed so they cannot break packet handling.
            try {
                if (OnGnetPlusReaderEvent != null) {
                    OnGnetPlusReaderEvent(this, new EventReader(r, readerinfo));
                }
            } catch {
            }
        }

        /// <summary>
        /// Trigers an read error event.
        /// </summary>
        /// <param name="er">Read error event</param>
        protected void SetReadError(ReadError er) {
            LargeReadStep = LargeReadStepEnum.Off;
            SmallReadStep = SmallReadStepEnum.Off;
            StopReadTimeoutTimer();
            if (Listener != null) {
                Listener.ReaderEvent_ReadError(this, er);
            }
            // Card detection is re-armed after every read error so that card events keep arriving.
            StartCardDetection(); //Restart read events
        }

        #endregion

        #endregion

        #region Timeouts

        /// <summary>
        /// Handles a timeout of the pending request.
        /// </summary>
        private void TimeOutTimer_Elapsed(Object sender, ElapsedEventArgs e) {
            Log.Log.Write(this, "Got time out in state " + LargeReadStep);
            // These values are taken before the state is reset. A timeout during a card read is
            // reported as a read error, which also re-arms card detection.
            bool readingCard = IsReadingCard;
            StopReadTimeoutTimer();
            LargeReadStepEnum prevState = LargeReadStep;
            LargeReadStep = LargeReadStepEnum.Off;

            if (!readingCard) {
                if (prevState == LargeReadStepEnum.TestingReader ||
                    prevState == LargeReadStepEnum.TestingReaderSilent) {
                    if (IsAliveTestSendCount < IsAliveTestToTest) {
                        IsAliveTestSendCount++;
                        Log.Log.Write(this,
                            "Sending is alive test: " + IsAliveTestSendCount);
                        // The test state is restored so that the next ACK is still seen as the
                        // is-alive reply.
                        LargeReadStep = prevState;
                        RestartReadTimeoutTimer(IsAliveTestTimeOut);
                        Send(0x0);
                        return;
                    }
                    if (AutoDetectingPortNameId >= 0 && AutoDetectingPortSpeeId >= 0) {
                        //TimeOut changing port to detect reader
                        AutoDetectNext();
                    } else {
                        //TimeOut because the reader is not there.
                        if (prevState == LargeReadStepEnum.TestingReader) {
                            ReaderIsConnected = false;
                            ReaderEvent(GnetPlusReaderEventType.ReaderAliveTestFailed);
                        } else if (prevState == LargeReadStepEnum.TestingReaderSilent) {
                            ReaderIsConnected = false;
                            // A silent test that fails outside autodetection closes the port
                            // directly, unlike a loud test, which only reports the failure.
                            ClosePort();
                            ComPortEvent(GnetPlusComPortEventType.ReaderDisconnected, Reader.PortName,
                                Reader.BaudRate);
                            Log.Log.Write(this, "Reader disconnected");
                        }
                    }
                } else if (prevState == LargeReadStepEnum.SettingCardDetection) {
                    ReaderEvent(GnetPlusReaderEventType.CardDetectionFailed);
                } else if (prevState == LargeReadStepEnum.GettingReaderInfo) {
                    ReaderEvent(GnetPlusReaderEventType.GetReaderInfoFailed);
                } else if (prevState == LargeReadStepEnum.ClearKeys) {
                    //Failed or are sent already?
                    ReaderEvent(GnetPlusReaderEventType.KeysDeletedFailed);
                }
            } else {
                SetReadError(ReadError.Timeout);
            }
        }

        protected void RestartReadTimeoutTimer() {
            RestartReadTimeoutTimer(ReadTimeOut);
        }

        protected void RestartReadTimeoutTimer(int interval) {
            // Disabling then re-enabling the timer restarts the countdown from zero with the new
            // interval.
            TimeOutTimer.Enabled = false;
            TimeOutTimer.Interval = interval;
            TimeOutTimer.Enabled = true;
        }

        protected void StopReadTimeoutTimer() {
            TimeOutTimer.Enabled = false;
        }

        #endregion

        #region ICardDataReader

        public bool IsReaderConnected() {
            return IsOpen && ReaderIsConnected;
        }

        #endregion

        #region Special reader feature

        public bool IsRequestingExtraTimeout() {
            return false;
        }

        public bool DoSpecialReading(ICardDataReader reader, ICardHandle cardHandle) {
            return false;
        }

        public IDesfireReader CreateDesfireReader(ICardHandle cardHandle) {
            return null;
        }

        public ICardHandle SetMifareEmulationMode(
            ExpectedCardReaderMifareEmulationMode expectedCardReaderMifareEmulationMode) {
            return null;
        }

        #endregion
    }
}
