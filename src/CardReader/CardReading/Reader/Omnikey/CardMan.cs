/*
 * Drives an Omnikey contactless reader through the Windows smart card API (winscard). It opens a
 * resource-manager context, matches the reader list against configured name fragments, and watches
 * the chosen reader with a CardManCardDetector whose callbacks become listener events. Card work
 * goes through the handle filled by SelectCard(ref). That method connects shared with protocol T1,
 * reads the UID with the PC/SC Get Data command and classifies the card; Mifare Classic blocks are
 * then read by loading a key, authenticating the sector and issuing Read Binary. HandleReader,
 * ReaderName and the detector are shared by these steps, so ConnectReader must succeed before any
 * card call, and SelectCard() pauses detection until ResetReading resumes it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FensaRix.Selvovan.Reader;
using FensaRix.CardReader.CardReading.Event;
using FensaRix.CardReader.CardReading.Log;
using FensaRix.CardReader.CardReading.CardStandard;
using System.Runtime.InteropServices;

namespace FensaRix.CardReader.CardReading.Reader.Omnikey
{
    /// <summary>
    /// An instance owns one context handle and at most one current detector, and replaces both on
    /// each connect or release.
    /// </summary>
    public class CardMan : IReader
    {
        /// <summary>
        /// Resolves the exported T0 protocol control structure of winscard.dll by symbol name and
        /// returns its address after freeing the module handle it loaded.
        /// </summary>
        private static nint GetPciT0()
        {
            nint hModule = NativeWin32Functions.LoadLibrary("winscard.dll");
            nint result = NativeWin32Functions.GetProcAddress(hModule, "g_rgSCardT0Pci");
            NativeWin32Functions.FreeLibrary(hModule);
            return result;
        }

        /// <summary>
        /// Same lookup for the T1 structure. Every transmit in this class passes this address as
        /// the send PCI, matching the T1 protocol requested in each SCardConnect.
        /// </summary>
        public static nint GetPciT1()
        {
            nint hModule = NativeWin32Functions.LoadLibrary("winscard.dll");
            nint result = NativeWin32Functions.GetProcAddress(hModule, "g_rgSCardT1Pci");
            NativeWin32Functions.FreeLibrary(hModule);
            return result;
        }

        /// <summary>
        /// Name of the reader found by the last successful ConnectReader, or empty.
        /// IsRequestingExtraTimeout tests it; ReaderName, set by SelectReader, is what the card
        /// calls use.
        /// </summary>
        private string SmartCardReaderName = "";

        // Basic Omnikey V3 reader:      OMNIKEY CardMan 5x21-CL (0)
        // Pristigt reader Omnikey 5422: HID Global OMNIKEY 5422CL Smartcard Reader 0
        private readonly string[] SupportedOmnikeyReaderIdString = {"OMNIKEY CardMan 5x21-CL", "HID Global OMNIKEY 5422CL Smartcard Reader 0"};

        /// <summary>
        /// Resource-manager context for every reader call. A newly constructed
        /// SmartcardContextSafeHandle is what the code treats as "no context", and ReleaseReader
        /// and IsReaderConnected test for it with IsInvalid.
        /// </summary>
        private SmartcardContextSafeHandle HandleReader = new SmartcardContextSafeHandle();

        /// <summary>
        /// Card presence sampled once when SelectReader runs; it is not updated by detection events
        /// in this class.
        /// </summary>
        protected bool CardIsOnNow;

        public enum ConnectReaderResult { NoReaderFound, ReaderConnected }

        /// <summary>
        /// Replaces the built-in name list with the semicolon-separated
        /// SupportedOmnikeyReaderIdString app setting. If the key is missing, Split on the null
        /// value throws and the empty catch keeps the defaults. Example: "CardMan 5x21; 5422CL"
        /// gives two fragments, and the space before the second is trimmed later during matching.
        /// </summary>
        public CardMan()
        {
            try
            {
                string id06SupportedOmnikeyReaders = System.Configuration.ConfigurationManager.AppSettings["SupportedOmnikeyReaderIdString"];
                SupportedOmnikeyReaderIdString = id06SupportedOmnikeyReaders.Split(";".ToCharArray());
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// Rebuilds the whole reader state: drops any old detector and context, establishes a new
        /// context, lists and logs the readers, and selects the first one matching a supported
        /// fragment, which also starts detection. No match, a failed context or an exception all
        /// fall through to a second ReleaseReader, so no open context remains, and NoReaderFound is
        /// returned.
        /// </summary>
        public ConnectReaderResult ConnectReader()
        {
            try
            {
                // Releasing first stops the old detector and frees the old context, so a repeated
                // ConnectReader, as SetMifareEmulationMode makes, does not stack contexts.
                ReleaseReader();

                // Cleared up front so IsRequestingExtraTimeout reports false unless this attempt
                // finds a reader.
                SmartCardReaderName = ""; 

                int initResult = InitializeReader();
                StoredLogManager.Write("Initialize reader status: " + ((UInt32)initResult).ToString("x8") + " (https://docs.microsoft.com/en-us/windows/win32/api/winscard/nf-winscard-scardestablishcontext)  Handle: " + HandleReader?.ToString());

                // A negative result means SCardEstablishContext failed. The UInt32 cast above only
                // changes how the code is logged, e.g. -1 prints as ffffffff.
                if (initResult >= 0)
                {
                    List<String> readers = new List<String>();
                    // The return code is not checked here; the error paths inside GetReaderList
                    // return before adding names, so the search below then finds nothing.
                    GetReaderList(readers);
                    StoredLogManager.Write("Found " + readers.Count.ToString() + " smart card readers");
                    for (int i = 0; i < readers.Count; i++)
                        StoredLogManager.Write("Reader " + readers[i]);

                    // The first match in reader-list order wins, not the first in the order of the
                    // supported names.
                    int foundReaderIndex = GetSupportingReaderId(readers.ToArray(), SupportedOmnikeyReaderIdString);
                    if (foundReaderIndex >= 0)
                    {
                        StoredLogManager.Write("Using reader " + readers[foundReaderIndex]);

                        // SelectReader stores the name in ReaderName and starts detection before
                        // SmartCardReaderName is set.
                        SelectReader(readers[foundReaderIndex]);

                        SmartCardReaderName = readers[foundReaderIndex]; 

                        return ConnectReaderResult.ReaderConnected;
                    }
                    
                }
            }
            catch (Exception ex)
            {
                StoredLogManager.Write("Unexpected error when connecting reader: " + ex.Message);
            }

            // Reached both when no supported reader was listed and after a logged exception.
            StoredLogManager.Write("No reader was found.");
            ReleaseReader();

            return ConnectReaderResult.NoReaderFound;
        }
    

        /// <summary>
        ///  Checks if reader list contais a supported Omnikey reader and returns corresponding reader list index. 
        /// </summary>
        private static int GetSupportingReaderId(string[] currentreaderlist, string[] supportedReaders)
        {
            for (int readerIndex = 0; readerIndex < currentreaderlist.Length; readerIndex++)
            {
                foreach (string s in supportedReaders)
                {
                    // Case-insensitive substring test of each reader name against each trimmed
                    // fragment. Example: "HID Global OMNIKEY 5422CL Smartcard Reader 0" against
                    // {"OMNIKEY CardMan 5x21-CL", " 5422CL"} fails the first, then "5422cl" is
                    // found, so that reader's index is returned. An empty fragment, as from a
                    // trailing semicolon in the setting, matches every reader because IndexOf of
                    // an empty string is 0.
                    if (currentreaderlist[readerIndex].ToLower().IndexOf(s.ToLower().Trim()) >= 0)
                        return readerIndex;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reports true unconditionally; SetMifareEmulationMode accepts the Plus and Next
        /// preferences.
        /// </summary>
        public bool IsMultipleEmulationModesSupported { get { return true;} }

        /// <summary>
        /// Establishes a user-scope context into HandleReader. On a negative result the handle is
        /// replaced so later IsInvalid checks see no context. The raw code is returned for
        /// ConnectReader to log.
        /// </summary>
        public int InitializeReader()
        {
            int initResult = NativeWin32Functions.SCardEstablishContext(
                NativeWin32Functions.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero,
                ref HandleReader);
            if (initResult < 0)
            {
                HandleReader = new SmartcardContextSafeHandle(); // Invalidate handle.
            }

            return initResult;
        }
        /// <summary>
        /// The default release uses the fast detector stop, with no wait.
        /// </summary>
        public int ReleaseReader() { return ReleaseReader(false); }
        /// <summary>
        /// slowRelease stops the detector with Stop(true) and waits 2 s; otherwise Stop(false) is
        /// used and nothing waits. The detector, which was given this context at creation, is
        /// stopped before the context is released. Returns -1 for an already invalid handle or an
        /// exception, 0 after a release.
        /// </summary>
        public int ReleaseReader(Boolean slowRelease)
        {
            try
            {
                if (slowRelease)
                    StopCardDetection();
                else
                    FastStopCardDetection();

                if (HandleReader.IsInvalid)
                {
                    Log.Log.Write(this, "Can't release this invalid handle: " + HandleReader?.ToString());
                    return -1;
                }
                Log.Log.Write(this, "Relasing this reader handle: " + HandleReader?.ToString());

                HandleReader.Release();
                // Replacing the handle, not only releasing it, makes a second call take the
                // invalid branch and return -1 rather than release twice.
                HandleReader = new SmartcardContextSafeHandle(); // Invalidate handle.

                return 0;
            }
            catch (Exception ex)
            {
                Log.Log.Write(this, "Unexpected error when releasing reader: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Uses the two-call pattern of SCardListReaders: the first call with a null buffer reports
        /// the size needed, the second fills a buffer of that size. The result is a multi-string of
        /// names each ending in NUL plus a final NUL, decoded as ASCII so any non-ASCII byte
        /// becomes '?'.
        /// </summary>
        public int GetReaderList(List<String> ReaderList)
        {
            try
            {
                ReaderList.Clear();

                int size = 0;

                // A null group list asks for readers from all groups.
                int result = NativeWin32Functions.SCardListReaders(HandleReader, null, null, ref size);
                if (result < 0)
                {
                    return result;
                }
                byte[] readerBuffer = new byte[size];
                result = NativeWin32Functions.SCardListReaders(HandleReader, null, readerBuffer, ref size);
                if (result < 0)
                {
                    return result;
                }
                string readerStr = new ASCIIEncoding().GetString(readerBuffer);
                // Removing every double NUL drops the closing terminator pair, leaving names
                // separated by single NULs. Example: "A\0B\0\0" becomes "A\0B"; if nothing is
                // left, -1 is returned.
                readerStr = readerStr.Replace("\0\0", "");
                if (readerStr.Length == 0)
                {
                    return -1;
                }

                int idx = readerStr.IndexOf("\0");
                // Splits on NUL while a segment is non-empty. For "A\0B" it adds "A", keeps "B",
                // and the Add after the loop appends "B" as the last name.
                while (idx > 0)
                {
                    ReaderList.Add(readerStr.Substring(0, idx));
                    readerStr = readerStr.Substring(idx + 1);
                    idx = readerStr.IndexOf("\0");
                }
                ReaderList.Add(readerStr.Substring(0));

                return 0;
            }
            catch (Exception ex)
            {
                Log.Log.Write(this, "Unexpected error when getting reader list: " + ex.Message);
                return -1;
            }
        }


        /// <summary>
        /// Sequential layout keeps dwProtocol then cbPciLength in their declared order when
        /// marshalled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class SCARD_IO_REQUEST
        {
            internal uint dwProtocol;
            internal int cbPciLength;

            public SCARD_IO_REQUEST()
            {
                dwProtocol = 0;
            }
        }

        /// <summary>
        /// CardRemoved is kept apart from Failed so block reading reports a missing card instead of
        /// an authentication error.
        /// </summary>
        public enum AuthenticationResult
        {
            Failed, CardRemoved, Ok
        }

        /// <summary>
        /// Reader name used by SCardConnect, the status queries and the detector; IsReaderConnected
        /// compares it exactly against the current list.
        /// </summary>
        private string ReaderName = "";

        /// <summary>
        /// UTC time of the last card-present event passed to the listener. MinValue means none yet,
        /// so the first card is never debounced.
        /// </summary>
        private DateTime LatestCardDetectionTime = DateTime.MinValue;

        /// <summary>
        /// Samples presence once, then replaces any running detector with one for this reader.
        /// Exceptions are logged and swallowed, so callers get no failure signal.
        /// </summary>
        public void SelectReader(string name)
        {
            try
            {
                ReaderName = name;

                CardIsOnNow = IsCardAvailable();
                StartCardDetection();
            }
            catch (Exception ex)
            {
                Log.Log.Write(this, "Unexpected error when selecting reader: " + ex.Message);
            }
        }

        public string GetReaderName()
        {
            return ReaderName;
        }

        /// <summary>
        /// The cast throws InvalidCastException for a card handle created by another reader type.
        /// </summary>
        public IDesfireReader CreateDesfireReader(ICardHandle cardHandle)
        {
            return new DesFireDriver(((Reader.CardMan.CardHandle)cardHandle).HandleCard);
        }
            

        /// <summary>
        /// Authenticates one Mifare Classic block with key A in two PC/SC commands: Load Keys
        /// stores the key as key number 0, then General Authenticate uses that key number for the
        /// block. A removed card at either step gives CardRemoved; any other transmit error, a
        /// reply under 2 bytes, or a status word other than 90 00 is logged and ends as Failed. A
        /// null key fails at once.
        /// </summary>
        private AuthenticationResult Authenticate(Reader.CardMan.CardHandle cardHandle, uint block, byte[] key)
        {
            if (key == null) return AuthenticationResult.Failed;

            // This is for classic Mifare (not DesFire)
            int keyType = 0; // Key A authentication.
            int result = 0;
            // The body runs exactly once; each logged error path falls out of it to the Failed
            // return at the end.
            for (int i = 0; i < 1; i++) // Read one sector
            {
                // Step 1: Load key
                byte[] sendBytes = new byte[5 + key.Length];
                // The Load Keys command is FF 82 20 00, the length byte, then the key; a 6-byte
                // key gives an 11-byte command with length 06.
                sendBytes[0] = 0xff; // Class
                sendBytes[1] = 0x82; // Instruction
                sendBytes[2] = 0x20;
                sendBytes[3] = 0; // Non-volatile memory (key)
                sendBytes[4] = (byte)key.Length; // Key legth
                for (int keyIndex = 0; keyIndex < key.Length; keyIndex++)
                    sendBytes[keyIndex + 5] = key[keyIndex];

                byte[] receiveBuffer = new byte[100];
                uint receiveBufferLength = (uint)receiveBuffer.Length;

                IntPtr ioStructPtr = CardMan.GetPciT1();
                result = NativeWin32Functions.SCardTransmit(
                    cardHandle.HandleCard, ioStructPtr,
                    sendBytes, (uint)sendBytes.Length,
                    null,
                    receiveBuffer, ref receiveBufferLength);
                if (result == NativeWin32Functions.SCARD_W_REMOVED_CARD)
                {
                    Log.Log.Write(this, "Card was removed during authentication, step 1");
                    return AuthenticationResult.CardRemoved;
                }
                if (result != NativeWin32Functions.S_SUCCESS)
                {
                    Log.Log.Write(this, "SCardTransmit error: " + result.ToString("x"));
                }
                else if (receiveBufferLength < 2)
                {
                    Log.Log.Write(this, "SCardTransmit error: Receive length < 2");
                }
                else
                {
                    // The status word is the last two bytes of the reply; only 90 00 counts as
                    // success.
                    byte sw1 = receiveBuffer[receiveBufferLength - 2];
                    byte sw2 = receiveBuffer[receiveBufferLength - 1];
                    if ((sw1 != 0x90) || (sw2 != 0x00))
                    {
                        Log.Log.Write(this,
                            "SCardTransmit error: SW1/SW2 failed. " + "SW1 = 0x" + sw1.ToString("X2") + " " + "SW2 = 0x" +
                            sw2.ToString("X2"));
                    }
                    else // Step 1 was OK
                    {
                        // Step 2: Perform authentication
                        sendBytes = new byte[10];
                        // General Authenticate carries five data bytes: 01, block number high and
                        // low, key type and key number 0 as loaded in step 1. Example: block 260
                        // gives 01 04, and keyType 0 gives 60 for key A.
                        sendBytes[0] = 0xff; // Class
                        sendBytes[1] = 0x86; // Instruction
                        sendBytes[2] = 0x00;
                        sendBytes[3] = 0x00;
                        sendBytes[4] = 0x05; // authencation data length
                        sendBytes[5] = 0x01; // always '01'
                        sendBytes[6] = (byte)((block >> 8) & 0xFF); // block number HIGH
                        sendBytes[7] = (byte)((block >> 0) & 0xFF); // block number LOW
                        sendBytes[8] = (byte)(0x60 | keyType); // Key type ('01100000', etc)
                        sendBytes[9] = 0; // Use non-volatile coded key

                        receiveBuffer = new byte[100];
                        ioStructPtr = CardMan.GetPciT1();
                        receiveBufferLength = (uint)receiveBuffer.Length;
                        result = NativeWin32Functions.SCardTransmit(
                            cardHandle.HandleCard, ioStructPtr,
                            sendBytes, (uint)sendBytes.Length,
                            null,
                            receiveBuffer, ref receiveBufferLength);
                        Log.Log.Write(this,
                            "Authentication result: " + result.ToString() + " (handle: " + cardHandle.HandleCard.ToString("x") + ")");
                        if (result == NativeWin32Functions.SCARD_W_REMOVED_CARD)
                        {
                            Log.Log.Write(this, "Card was removed during authentication, step 2");
                            return AuthenticationResult.CardRemoved;
                        }
                        if (result != NativeWin32Functions.S_SUCCESS)
                        {
                            Log.Log.Write(this, "Authentication error: " + result.ToString("x"));
                        }
                        else if (receiveBufferLength < 2)
                        {
                            Log.Log.Write(this, "Authentication error: Receive length < 2");
                        }
                        else
                        {
                            sw1 = receiveBuffer[receiveBufferLength - 2];
                            sw2 = receiveBuffer[receiveBufferLength - 1];
                            if ((sw1 != 0x90) || (sw2 != 0x00))
                            {
                                Log.Log.Write(this,
                                    "Authentication error: SW1/SW2 failed. " + "SW1 = 0x" + sw1.ToString("X2") + " " +
                                    "SW2 = 0x" + sw2.ToString("X2"));
                            }
                            else
                            {
                                return AuthenticationResult.Ok;
                            }
                        }
                    }
                }
            }

            return AuthenticationResult.Failed;
        }

        /// <summary>
        /// Reads one block with Read Binary, addressing it as sector × MIFARE_BLOCKS_PER_SECTOR +
        /// block and asking for blockData.Length bytes. With 4 blocks per sector, sector 2 block 1
        /// becomes block 9, sent as 00 09. On success the reply minus its two status bytes is
        /// copied into blockData and that count returned; a transmit error or a reply of 2 bytes or
        /// fewer returns -1.
        /// </summary>
        private int ReadBlock(nint cardHandle, uint sector, uint block, byte[] blockData)
        {
            byte[] receiveBuffer = new byte[100];
            byte[] sendBytes = new byte[5];
            uint bnr = sector * NativeWin32Functions.MIFARE_BLOCKS_PER_SECTOR + block;
            sendBytes[0] = 255; // Class
            sendBytes[1] = 0xB0; // Instruction ; READ BINARY
            sendBytes[2] = (byte)((bnr >> 8) & 0xFF);
            sendBytes[3] = (byte)((bnr >> 0) & 0xFF);
            sendBytes[4] = (byte)blockData.Length;

            IntPtr ioStructPtr = CardMan.GetPciT1();
            NativeWin32Functions.SCARD_IO_REQUEST ioStruct = new NativeWin32Functions.SCARD_IO_REQUEST();
            ioStruct.cbPciLength = 255;
            uint receivedLength = (uint)receiveBuffer.Length;
            int result = NativeWin32Functions.SCardTransmit(
                cardHandle, ioStructPtr,
                sendBytes, (uint)sendBytes.Length,
                ioStruct,
                receiveBuffer, ref receivedLength);
            if ((receivedLength <= 2) || (result != 0))
            {
                Log.Log.Write(this, "SCardTransmit error code: " + result.ToString("x"));
                return -1;
            }
            for (int i = 0; i < receivedLength - 2; i++)
                blockData[i] = receiveBuffer[i];

            return (int)receivedLength - 2;
        }

        /// <summary>
        /// Queries the reader once with an unaware current state, so the call reports the actual
        /// state right away rather than waiting for a change; 50 ms bounds the call. Any non-zero
        /// result or exception counts as no card.
        /// </summary>
        private Boolean IsCardAvailable()
        {
            try
            {
                NativeWin32Functions.SCARD_READERSTATE[] states = new NativeWin32Functions.SCARD_READERSTATE[1];
                states[0].szReader = ReaderName;
                states[0].dwCurrentState = NativeWin32Functions.SCARD_STATE_UNAWARE;
                states[0].dwEventState = NativeWin32Functions.SCARD_STATE_UNAWARE;
                if (NativeWin32Functions.SCardGetStatusChange(HandleReader, 50, states, 1) != 0)
                    return false;

                return ((states[0].dwEventState & NativeWin32Functions.SCARD_STATE_PRESENT) != 0);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Ends the card connection and resets the card, so the next SCardConnect starts from a
        /// fresh card state.
        /// </summary>
        private static void DisconnectCard(nint handle)
        {
            // This only skips the value 0, meaning never connected.
            if (handle == 0) return;

            NativeWin32Functions.SCardDisconnect(
                handle, NativeWin32Functions.SCARD_RESET_CARD);
        }

        /// <summary>
        /// Connects to the card shared with T1, reads the UID with Get Data (FF CA 00 00 00),
        /// classifies the card as DESFire when GetVersion answers and as Classic otherwise, and
        /// stores UID and size in the handle. Returns the connect error, the transmit result on
        /// success, or -99901, -99902 or -99903 for a failed Get Data, a reply under 6 bytes, or an
        /// unexpected length.
        /// </summary>
        private int SelectCard(ref Reader.CardMan.CardHandle cardHandle)
        {
            uint ActiveProtocol = 0;
            // Reset before connecting so a failed connect leaves id 0 and size Unknown in the
            // handle.
            cardHandle.SetMifareId(0, MifareSize.Unknown);
            int result = NativeWin32Functions.SCardConnect(
                HandleReader, ReaderName,
                NativeWin32Functions.SCARD_SHARE_SHARED, NativeWin32Functions.SCARD_PROTOCOL_T1,
                ref cardHandle.HandleCard,
                ref ActiveProtocol);
            Log.Log.Write(this,
                "Selecting card result: " + result.ToString("x") + (result < 0 ? " Error" : "") + " (handle: " + cardHandle.HandleCard.ToString("x") + ", active protocol: " + ActiveProtocol.ToString() + ")");
            if (result < 0)
            {
                return result;
            }

            byte[] sendBytes = new byte[5];
            sendBytes[0] = 0xff;
            sendBytes[1] = 0xca;
            sendBytes[2] = 0x00;
            sendBytes[3] = 0x00;
            sendBytes[4] = 0x00;
            byte[] byteArray = new byte[100];
            IntPtr ioStructPtr = CardMan.GetPciT1();
            uint byteArrayLength = (uint)byteArray.Length;
            result = NativeWin32Functions.SCardTransmit(
                cardHandle.HandleCard, ioStructPtr,
                sendBytes, (uint)sendBytes.Length,
                null,
                byteArray, ref byteArrayLength);
            Log.Log.Write(this, "Get UID result: " + result.ToString() + " (handle: " + cardHandle.HandleCard.ToString("x") +")");

            // Here we know we have some type of card. Determine if it is a DESfire.
            DesFireDriver desDriver = new DesFireDriver(cardHandle.HandleCard);
            // The type is set before the Get Data result is checked, so it is stored even when the
            // UID read failed.
            if (desDriver.GetVersion() != null)
            {
                cardHandle.SetMifareType(MifareType.MifareDesfire);
            }
            else
            {
                cardHandle.SetMifareType(MifareType.MifareClassic);
            }

            MifareSize cardSize = MifareSize.Unknown;
            Int64 id = 0;
            if (result != NativeWin32Functions.S_SUCCESS)
            {
                Log.Log.Write(this, "Get UID error: " + result.ToString("x"));
                result = -99901;
            }
            else if (byteArrayLength < 6)
            {
                Log.Log.Write(this, "Get UID error: Receive length < 6");
                result = -99902;
            }
            else if (byteArrayLength == 6) // UID length = 4 bytes
            {
                // The reply length includes the two status bytes: 6 means a 4-byte UID, 9 a 7-byte
                // UID. Bytes are packed with the first received byte lowest, so 11 22 33 44 90 00
                // gives id 0x44332211.
                cardSize = MifareSize.Classic;
                id |= byteArray[3];
                id <<= 8;
                id |= byteArray[2];
                id <<= 8;
                id |= byteArray[1];
                id <<= 8;
                id |= byteArray[0];
            }
            else if (byteArrayLength == 9) // UID length = 7 bytes
            {
                // Seven UID bytes packed the same way: 01 02 03 04 05 06 07 90 00 gives
                // 0x07060504030201, which fits the 64-bit id.
                cardSize = MifareSize.Plus;
                id |= byteArray[6];
                id <<= 8;
                id |= byteArray[5];
                id <<= 8;
                id |= byteArray[4];
                id <<= 8;
                id |= byteArray[3];
                id <<= 8;
                id |= byteArray[2];
                id <<= 8;
                id |= byteArray[1];
                id <<= 8;
                id |= byteArray[0];
            }
            else
            {
                // Logs the UID length without the status bytes, e.g. a 10-byte reply logs 8.
                Log.Log.Write(this, "Illegal uid size: " + (byteArrayLength - 2));
                result = -99903;
            }

            // Stored on every path after connecting; on the error paths id stays 0 and size
            // Unknown.
            cardHandle.SetMifareId(id, cardSize);

            return result;
        }

        /// <summary>
        /// Disconnects the given handle with a reset, then opens a fresh connection in a local
        /// handle and returns true only if Get Data answers 90 00. A failed connect or transmit, or
        /// a reply under 2 bytes, gives false.
        /// </summary>
        private bool HasCard(Reader.CardMan.CardHandle cardHandle)
        {
            NativeWin32Functions.SCardDisconnect(
                cardHandle.HandleCard, NativeWin32Functions.SCARD_RESET_CARD);

            // This might fail if we don't have a card (which is actually the expected case)
            uint ActiveProtocol = 0;
            Reader.CardMan.CardHandle selectedCardHandle = new Reader.CardMan.CardHandle(0) { HandleCard = 0 };
            int result = NativeWin32Functions.SCardConnect(
                HandleReader, ReaderName,
                NativeWin32Functions.SCARD_SHARE_SHARED, NativeWin32Functions.SCARD_PROTOCOL_T1,
                ref selectedCardHandle.HandleCard, 
                ref ActiveProtocol);
            if (result != NativeWin32Functions.S_SUCCESS)
            {
                return false;
            }

            byte[] sendBytes = new byte[5];
            sendBytes[0] = 0xff;
            sendBytes[1] = 0xca;
            sendBytes[2] = 0x00;
            sendBytes[3] = 0x00;
            sendBytes[4] = 0x00;
            byte[] byteArray = new byte[100];
            IntPtr ioStructPtr = CardMan.GetPciT1();
            uint byteArrayLength = (uint)byteArray.Length;
            result = NativeWin32Functions.SCardTransmit(
                selectedCardHandle.HandleCard, ioStructPtr,
                sendBytes, (uint)sendBytes.Length,
                null,
                byteArray, ref byteArrayLength);
            if (result != NativeWin32Functions.S_SUCCESS)
            {
                return false;
            }
            if (byteArrayLength < 2)
            {
                return false;
            }

            byte sw1 = byteArray[byteArrayLength - 2];
            byte sw2 = byteArray[byteArrayLength - 1];
            if ((sw1 != 0x90) || (sw2 != 0x00))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends an 8-int command through SCardControl: the first word is the emulation mask, the
        /// second is enabled for MifareNextPrefered and disabled for any other mode. A negative
        /// control result is returned at once. With a positive timeout it then polls reader status
        /// until a card is reported present, returning -1 once timeout_ms has passed; on success
        /// the last status result is returned.
        /// </summary>
        public int Set5x21ReaderMifareEmulationMode(nint cardHandle, ExpectedCardReaderMifareEmulationMode mode, int timeout_ms = NativeWin32Functions.DEFAULT_TIMEOUT_SET_MODE)
        {
            int[] cardManCmd = new int[8]; // CardManMifareEmulationCmd
            int[] cardManResponse = new int[8];
            cardManCmd[0] = NativeWin32Functions.MIFARE_EMULATION_MASK;
            cardManCmd[1] = mode == ExpectedCardReaderMifareEmulationMode.MifareNextPrefered ? NativeWin32Functions.ONCARD_MIFARE_EMULATION_ENABLED : NativeWin32Functions.ONCARD_MIFARE_EMULATION_DISABLED; // Next : Plus
            const uint SET_READER_EMULATION_MODE = 0x313234;
            int bytesReturned = 0;
            // The output size is passed as 0, so no response bytes are requested.
            int result = NativeWin32Functions.SCardControl(cardHandle, SET_READER_EMULATION_MODE, cardManCmd, 8, cardManResponse, 0, ref bytesReturned);
            if (result < 0)
            {
                Log.Log.Write(this, "Set to mifare mode " + mode.ToString() + " failed: " + result.ToString());
                return result;
            }

            if (timeout_ms > 0)
            {
                DateTime start = DateTime.Now;
                NativeWin32Functions.SCARD_READERSTATE[] states = new NativeWin32Functions.SCARD_READERSTATE[1];
                do
                {
                    states[0].szReader = ReaderName;
                    // The current state is set to EMPTY each round, so the status call returns
                    // early once the reader reports any other state. Each round takes up to about
                    // 100 ms: a 50 ms wait plus a 50 ms sleep.
                    states[0].dwCurrentState = NativeWin32Functions.SCARD_STATE_EMPTY;
                    states[0].dwEventState = NativeWin32Functions.SCARD_STATE_EMPTY;
                    result = NativeWin32Functions.SCardGetStatusChange(HandleReader, 50, states, 1);
                    if ((DateTime.Now - start).TotalMilliseconds > timeout_ms)
                    {
                        Log.Log.Write(this, "Set to mifare mode " + mode.ToString() + " time out");
                        return -1;
                    }
                    System.Threading.Thread.Sleep(50);
                } while ((states[0].dwEventState & NativeWin32Functions.SCARD_STATE_PRESENT) == 0);
            }

            Log.Log.Write(this, "Set to mifare mode " + mode.ToString() + " ok");
            return result;
        }

        /// <summary>
        /// Accepts only the Plus and Next preferences and throws ArgumentException for anything
        /// else. It selects the card, applies the mode by reader model, then reselects so the
        /// returned handle reflects the new state. Null is returned only when the first select
        /// fails; after a failed reselect the handle is still returned, with id 0.
        /// </summary>
        public ICardHandle SetMifareEmulationMode(ExpectedCardReaderMifareEmulationMode mode)
        {
            if ((mode != ExpectedCardReaderMifareEmulationMode.MifarePlusPrefered) &&
                (mode != ExpectedCardReaderMifareEmulationMode.MifareNextPrefered))
            {
                throw new ArgumentException("Invalid value: " + mode, "mode");
            }

            Reader.CardMan.CardHandle result = new Reader.CardMan.CardHandle(0);
            if (SelectCard(ref result) < 0)
            {
                DisconnectCard(result.HandleCard);
                return null;
            }

            if (ReaderName.Contains("5422CL")) // Pristigt reader Omnikey 5422.
            {
                // Current Omnikey 5422 driver version, maps all preferered modes,
                // to MifareNext, hence we need to change that prefenced mode to match driver behaviour.
                Set5422ReaderMifarePreferred(result.HandleCard, (mode == ExpectedCardReaderMifareEmulationMode.MifarePlusPrefered));

                // Need to reconnect before settings are effective.
                ReleaseReader(true);
                // ConnectReader replaces HandleReader and restarts detection; the handle from the
                // first select is not used afterwards.
                ConnectReader();

                // Select card again to check results.
                result = new Reader.CardMan.CardHandle(0) {HandleCard = 0};
                SelectCard(ref result); 
            }
            else
            {
                // Its return code is not checked; the caller sees only the outcome of the reselect
                // below.
                Set5x21ReaderMifareEmulationMode(result.HandleCard, mode);
                DisconnectCard(result.HandleCard);

                result = new Reader.CardMan.CardHandle(0) { HandleCard = 0 };
                SelectCard(ref result);
            }

            return result;
        }
        

        /// <summary>
        /// Sends two fixed vendor commands over T1. Only the byte before the closing 00 of the
        /// first command varies: Convert.ToByte(enable) gives 1 for true and 0 for false. Neither
        /// the transmit results nor the replies are checked.
        /// </summary>
        void Set5422ReaderMifarePreferred(nint handle, Boolean enable)
        {
            nint ioStructPtr = CardMan.GetPciT1();
            byte[] sendBytesSetPreferred = { 0xFF, 0x70, 0x07, 0x6B, 0x0B, 0xA2, 0x09, 0xA1, 0x07, 0xA4, 0x05, 0xA2, 0x03, 0x84, 0x01, Convert.ToByte(enable), 0x00 };
            byte[] receiveSetPreferredBuffer = new byte[100];
            uint receiveSetPreferredBufferLength = (uint)receiveSetPreferredBuffer.Length;
            NativeWin32Functions.SCardTransmit(handle, ioStructPtr,
                sendBytesSetPreferred, (uint)sendBytesSetPreferred.Length,
                null, receiveSetPreferredBuffer,
                ref receiveSetPreferredBufferLength);
            byte[] sendBytesMifareEmulation = { 0xFF, 0x70, 0x07, 0x6B, 0x08, 0xA2, 0x06, 0xA1, 0x04, 0xA9, 0x02, 0x80, 0x00, 0x00 };
            byte[] receiveMifareEmulationBuffer = new byte[100];
            uint receiveMifareEmulationBufferLength = (uint)receiveMifareEmulationBuffer.Length;
            NativeWin32Functions.SCardTransmit(handle, ioStructPtr,
                sendBytesMifareEmulation, (uint)sendBytesMifareEmulation.Length,
                null, receiveMifareEmulationBuffer,
                ref receiveMifareEmulationBufferLength);
        }

        /// <summary>
        /// Errors are forwarded only when a listener is set; without one they are dropped.
        /// </summary>
        private void NotifyReadError(ReadError errorType)
        {
            if (Listener != null)
            {
                Listener.ReaderEvent_ReadError(this, errorType);
            }
        }

        private ICardReadingManager Listener = null;

        /// <summary>
        /// The current detector. OnCardStatusUpdated ignores callbacks from any other instance, so
        /// a detector stopped in the background cannot raise events after it is replaced.
        /// </summary>
        private CardManCardDetector CardDetector = null;
        public void SetListener(ICardReadingManager listener)
        {
            Listener = listener;
        }

        /// <summary>
        /// Set by SelectCard() and cleared by ResetReading; while set, detector callbacks are
        /// logged and dropped.
        /// </summary>
        private Boolean PauseDetection = false;

        /// <summary>
        /// Pauses detection for a read session, then connects and reports the card through
        /// ReaderEvent_CardSelected, or disconnects and reports NoCard on failure. Detection stays
        /// paused on both paths until ResetReading.
        /// </summary>
        public void SelectCard()
        {
            Log.Log.Write(this, "Pausing card detection.");
            PauseDetection = true;

            Reader.CardMan.CardHandle result = new Reader.CardMan.CardHandle(0);
            if (SelectCard(ref result) < 0)
            {
                DisconnectCard(result.HandleCard);
                NotifyReadError(ReadError.NoCard);
                return;
            }

            if (Listener != null)
            {
                Listener.ReaderEvent_CardSelected(this, result);
            }
        }

        /// <summary>
        /// Authenticates the sector's first block only when the handle last authenticated a
        /// different sector, then reads the block and passes it to the listener. Example: reading
        /// blocks 0, 1 and 2 of sector 3 authenticates once, at block 3 × MIFARE_BLOCKS_PER_SECTOR.
        /// A removed card or a read failure becomes NoCard; a failed authentication raises
        /// AuthenticationError and leaves LatestAthenticatedSector unchanged.
        /// </summary>
        public void ReadBlock(ICardHandle cardHandler, int sectorId, int blockId, MifareKey key)
        {
            Reader.CardMan.CardHandle cHandle = (Reader.CardMan.CardHandle)cardHandler;
            // Optimize performance by skip re-authenticate with keyA
            if (cHandle.LatestAthenticatedSector != sectorId)
            {
                AuthenticationResult authResult =
                    Authenticate(cHandle, (uint) (sectorId * NativeWin32Functions.MIFARE_BLOCKS_PER_SECTOR), key.Key);
                if (authResult == AuthenticationResult.CardRemoved)
                {
                    NotifyReadError(ReadError.NoCard);
                    return;
                }
                if (authResult == AuthenticationResult.Failed)
                {
                    if (Listener != null)
                    {
                        Listener.ReaderEvent_AuthenticationError(this, sectorId, blockId);
                    }
                    return;
                }
                cHandle.LatestAthenticatedSector = sectorId;
            }

            // The listener receives the whole buffer even if the reply was shorter; bytes that
            // were not filled stay zero.
            byte[] data = new byte[NativeWin32Functions.MIFARE_BYTES_PER_BLOCK];
            if (ReadBlock(cHandle.HandleCard, (UInt32)sectorId, (UInt32)blockId, data) < 0)
            {
                NotifyReadError(ReadError.NoCard);
                return;
            }

            if (Listener != null)
            {
                Listener.ReaderEvent_BlockRead(this, sectorId, blockId, data);
            }
        }

        /// <summary>
        /// Disconnects, with a card reset, a CardMan handle if one is given, ignores other handle
        /// types, and then resumes detection in either case.
        /// </summary>
        public void ResetReading(ICardHandle cardHandle)
        {
            Reader.CardMan.CardHandle cHandle = cardHandle as Reader.CardMan.CardHandle;
            if (cHandle != null)
            {
                DisconnectCard(cHandle.HandleCard);
            }
            Log.Log.Write(this, "Restarting card detection.");
            PauseDetection = false;
        }

        /// <summary>
        /// False without a context or when listing fails; otherwise it requires an exact,
        /// case-sensitive match of ReaderName, unlike the substring match used when connecting.
        /// </summary>
        public Boolean IsReaderConnected()
        {
            if (HandleReader.IsInvalid)
            {
                return false;
            }

            List<String> readerList = new List<string>();
            int result = GetReaderList(readerList);
            if (result < 0)
            {
                return false;
            }
            foreach (var availableReader in readerList)
            {
                if (availableReader.Equals(ReaderName))
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// True once ConnectReader has found a reader on this instance; a later ConnectReader
        /// clears it before it searches again.
        /// </summary>
        public bool IsRequestingExtraTimeout()
        {
            if (SmartCardReaderName.Length > 0 )
                return true;

            return false;
        }

        /// <summary>
        /// Asks the detector to stop with Stop(false) and drops the reference without waiting.
        /// </summary>
        private void FastStopCardDetection()
        {
            if (CardDetector != null)
            {
                CardDetector.Stop(false);
            }
            CardDetector = null;
        }

        /// <summary>
        /// Stop(true) is followed by a fixed 2 s sleep before the reference is dropped;
        /// StartCardDetection and slow release pay this delay whenever a detector exists.
        /// </summary>
        private void StopCardDetection()
        {
            if (CardDetector != null)
            {
                CardDetector.Stop(true);
                System.Threading.Thread.Sleep(2000);
            }
            CardDetector = null;
        }

        /// <summary>
        /// Stops any previous detector first so the field never refers to an old one; the new
        /// detector gets the current context and reader name.
        /// </summary>
        private void StartCardDetection()
        {
            StopCardDetection();
            CardDetector = new CardManCardDetector(this, HandleReader, ReaderName);
        }

        /// <summary>
        /// Called by the detector when presence changes; it returns false only for a stale detector
        /// and true otherwise, including when the event is dropped. Checks run in order: stale
        /// detector, pause, then a 5 s debounce on presence. Example: presence at 10.0 s is
        /// forwarded, at 13.0 s dropped, at 15.5 s forwarded. Removal is never debounced and does
        /// not touch LatestCardDetectionTime.
        /// </summary>
        internal Boolean OnCardStatusUpdated(CardManCardDetector detector, Boolean isPresent)
        {
            if (detector != CardDetector)
            {
                // old detector, thread just finished in background, ignore
                return false;
            }

            Log.Log.Write(this, "OnCardStatusUpdated: " + isPresent);

            if (PauseDetection)
            {
                Log.Log.Write(this, "Ignoring card detection, is in pause mode. Status: " + isPresent);
                return true;
            }

            if (isPresent)
            {
                DateTime now = DateTime.UtcNow;

                if (LatestCardDetectionTime != DateTime.MinValue)
                {
                    if ((now - LatestCardDetectionTime).TotalSeconds < 5)
                    {
                        Log.Log.Write(this, "Card detected, but to close to recent detection.");
                        return true;
                    }
                }
                LatestCardDetectionTime = now;
                Log.Log.Write(this, "Card detected. Will ignore new detection for 5 seconds.");
            }

            if (Listener != null)
            {
                if (isPresent)
                {
                    Listener.ReaderEvent_CardDetected(this);
                }
                else
                {
                    Listener.ReaderEvent_CardRemoved(this);
                }
            }

            return true;
        }

        // Returned obj must be cleared.
        public byte[] GetAtr(nint handle)
        {
            byte[] atr = new byte[256];
            // The length passed is 255, one less than the array. On return c holds the ATR length
            // written, which sizes the copy. A failed SCardGetAttrib returns null.
            uint c = (uint)(atr.Length - 1);
            const uint SCARD_ATTR_ATR_STRING = 0x90303;
            if (NativeWin32Functions.SCardGetAttrib(handle, SCARD_ATTR_ATR_STRING, atr, ref c) < 0)
            {
                return null;
            }

            byte[] b = new byte[c];
            for (int i = 0; i < c; i++)
            {
                b[i] = atr[i];
            }
            return b;
        }


        /// <summary>
        /// Runs Get Data for the UID and returns the reply without its status word. It returns null
        /// on a transmit error, on a reply of 2 bytes or fewer, or on any status other than 90 00.
        /// Example: 04 A1 B2 C3 D4 E5 F6 90 00 yields the seven UID bytes.
        /// </summary>
        public byte[] GetUid(nint handle)
        {
            byte[] receiveBuffer = new byte[100];
            uint receiveBufferLength;
            byte[] sendBytes = new byte[5];
            sendBytes[0] = 0xff;
            sendBytes[1] = 0xca;
            sendBytes[2] = 0x00;
            sendBytes[3] = 0x00;
            sendBytes[4] = 0x00;
            nint ioStructPtr = CardMan.GetPciT1();
            receiveBufferLength = (uint)receiveBuffer.Length;
            if (NativeWin32Functions.SCardTransmit(
                handle, ioStructPtr,
                sendBytes, (uint)sendBytes.Length,
                null,
                receiveBuffer, 
                ref receiveBufferLength) < 0)
            {
                return null;
            }
            if (receiveBufferLength <= 2)
            {
                return null;
            }
            byte sw2 = receiveBuffer[receiveBufferLength - 1];
            byte sw1 = receiveBuffer[receiveBufferLength - 2];
            if ((sw1 != 0x90) || (sw2 != 0x00))
            {
                Log.Log.Write(this,
                    "SCardTransmit error: SW1/SW2 failed. " + "SW1 = 0x" + sw1.ToString("X2") + " " +
                    "SW2 = 0x" + sw2.ToString("X2"));
                return null;
            }
            byte[] retArray = new byte[receiveBufferLength - 2];
            for (int i = 0; i < receiveBufferLength - 2; i++)
            {
                retArray[i] = receiveBuffer[i];
            }
            return retArray;
        }

        /// <summary>
        /// Reports false unconditionally, so this reader takes no special reading path.
        /// </summary>
        public bool DoSpecialReading(ICardDataReader reader, ICardHandle cardHandle)
        {
            return false;
        }
    }
}
