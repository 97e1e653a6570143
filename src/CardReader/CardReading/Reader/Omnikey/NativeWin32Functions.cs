/*
 * Declares the Windows PC/SC smart-card API from winscard.dll and the kernel32 library-loading
 * calls, with the constants and marshalled structures they need. A caller establishes a context,
 * lists readers, connects to one by name to get a card handle, then exchanges data through
 * SCardTransmit or SCardControl before disconnecting and releasing the context.
 * SCardGetStatusChange waits on reader states using the same context, and SCardCancel on that
 * context ends such a wait.
 */
using System;
using System.Runtime.InteropServices;

namespace FensaRix.CardReader.CardReading.Reader.Omnikey
{
    internal class NativeWin32Functions
    {
        #region declarations

        internal const string WinSCardDll = "winscard.dll";

        internal const int S_SUCCESS = 0;

        /// <summary>
        /// The value is above int.MaxValue, so unchecked wraps it to the negative int that the
        /// int-returning SCard functions report.
        /// </summary>
        internal const int SCARD_W_REMOVED_CARD = unchecked((int)0x80100069);

        /// <summary>
        /// Reader state flags for dwCurrentState and dwEventState: UNAWARE asks for the current
        /// state at once, EMPTY means no card is in the reader and PRESENT means a card is.
        /// </summary>
        internal const uint SCARD_STATE_UNAWARE = 0x00000000;

        internal const uint SCARD_STATE_EMPTY = 0x00000010;

        internal const uint SCARD_STATE_PRESENT = 0x00000020;

        internal const int SCARD_SCOPE_USER = 0;

        /// <summary>
        /// Disposition passed to SCardDisconnect, which resets the card when the handle is closed.
        /// </summary>
        internal const int SCARD_RESET_CARD = 1;

        /// <summary>
        /// Share mode for SCardConnect, which lets other applications open the same reader.
        /// </summary>
        internal const int SCARD_SHARE_SHARED = 2;

        internal const int SCARD_ATTR_ATR_STRING = 0x0303;

        internal const int SCARD_CLASS_ICC_STATE = 9;

        internal const int SCARD_CTL_CODE = 0x0C8D;

        internal const int FILE_DEVICE_SMARTCARD = 0x00000031;

        internal const int MIFARE_AUTHENT1A = 0x60;

        internal const int MIFARE_AUTHENT1B = 0x61;

        internal const int MIFARE_KEY_INPUT = 0x00;

        internal const int MIFARE_EMULATION_MASK = 0x04;

        internal const int ONCARD_MIFARE_EMULATION_ENABLED = 0x00;

        internal const int ONCARD_MIFARE_EMULATION_DISABLED = 0x04;

        /// <summary>
        /// Together these give 4 blocks of 16 bytes, so one sector spans 64 bytes.
        /// </summary>
        internal const int MIFARE_BYTES_PER_BLOCK = 0x10;

        internal const int MIFARE_BLOCKS_PER_SECTOR = 0x04;

        /// <summary>
        /// Holds the same value as SCARD_PROTOCOL_T0.
        /// </summary>
        internal const int REQUESTED_PROTOCOL = 0x01;

        internal const int DEFAULT_TIMEOUT_SET_MODE = 3000;

        internal const int SCARD_PROTOCOL_UNDEFINED = 0x00000000;

        /// <summary>
        /// Protocol values are bit flags, so they can be combined; T0 | T1 gives 3.
        /// </summary>
        internal const int SCARD_PROTOCOL_T0 = 0x00000001;

        internal const int SCARD_PROTOCOL_T1 = 0x00000002;

        internal const int SCARD_PROTOCOL_RAW = 0x00010000;

        #endregion declarations

        #region LoadLibrary MSDN_Platform_and_lib_stateement
        //Windows
        //Windows 7, Windows Vista, Recent versions of Windows Mobile, Windows Server 2003 family, Windows XP, Windows CE.NET 4.2, Windows CE 5.0, Windows Mobile 2003, Windows Mobile 2003 Second Edition, Windows Mobile 5.0, Windows Mobile Standard 5.0, Windows Mobile Professional 5.0

        //Header
        //Declared in Windows.h

        //Library
        //Use Kernel32.lib.

        //DLL
        //Requires Kernel32.dll.


        #endregion

        [DllImport("kernel32.dll")]
        internal static extern IntPtr LoadLibrary(string csFileName);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetProcAddress(IntPtr IntPtr_Module, string csProcName);

        [DllImport("kernel32.dll")]
        internal static extern bool FreeLibrary(IntPtr IntPtr_Module);


        /// <summary>
        /// The context comes back through the ref handle and is valid only when the return equals
        /// S_SUCCESS.
        /// </summary>
        [DllImport(WinSCardDll, SetLastError = true)]
        internal static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2,
                                                         ref SmartcardContextSafeHandle phContext);

        [DllImport(WinSCardDll, SetLastError = true)]
        internal static extern int SCardReleaseContext(SmartcardContextSafeHandle phContext);

        /// <summary>
        /// Bound to the ANSI entry point, so readers come back as a byte buffer of null-terminated
        /// names that ends with an extra null. Passing a null buffer returns the required length in
        /// pcchReaders.
        /// </summary>
        [DllImport(WinSCardDll, EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        internal static extern int SCardListReaders(SmartcardContextSafeHandle hContext, byte[] mszGroups,
                                                    byte[] mszReaders, ref int pcchReaders);

        /// <summary>
        /// The active protocol comes back in pdwActiveProtocol alongside the card handle.
        /// </summary>
        [DllImport(WinSCardDll, CharSet = CharSet.Auto)]
        internal static extern int SCardConnect(SmartcardContextSafeHandle hContext,
                                                [MarshalAs(UnmanagedType.LPTStr)] string szReader, uint dwShareMode,
                                                uint dwPreferredProtocols, ref nint phCard, ref uint pdwActiveProtocol);
        [DllImport(WinSCardDll, CharSet = CharSet.Auto)]
        internal static extern int SCardDisconnect(nint hCard, uint dwDisposition);

        /// <summary>
        /// pcbAttrLen holds the buffer size on input and the number of bytes written on output.
        /// </summary>
        [DllImport(WinSCardDll, CharSet = CharSet.Auto)]
        internal static extern int SCardGetAttrib(nint hCard, uint dwAttrId, byte[] pbAttr, ref uint pcbAttrLen);

        [DllImport(WinSCardDll, CharSet = CharSet.Auto)]
        internal static extern int SCardControl(nint hCard, uint dwControlCode, int[] lpInBuffer, uint nInBufferSize,
                                                int[] lpOutBuffer, uint nOutBufferSize, ref int lpBytesReturned);

        /// <summary>
        /// pcbRecvLength must hold the size of pbRecvBuffer on entry and returns the count of bytes
        /// received, which can be smaller than the buffer.
        /// </summary>
        [DllImport(WinSCardDll, CharSet = CharSet.Auto)]
        internal static extern int SCardTransmit(nint hCard, IntPtr pioSendPci, byte[] pbSendBuffer, uint cbSendLength,
                                                 SCARD_IO_REQUEST pioRecvPci, [Out] byte[] pbRecvBuffer, ref uint pcbRecvLength);

        /// <summary>
        /// Blocks until a reader's state differs from its dwCurrentState or dwTimeout elapses. The
        /// array is marshalled both ways, so each element's dwEventState is updated in place.
        /// </summary>
        [DllImport(WinSCardDll, CharSet = CharSet.Auto)]
        internal static extern int SCardGetStatusChange(SmartcardContextSafeHandle hContext, uint dwTimeout,
                                                        [In][Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

        /// <summary>
        /// Makes a pending SCardGetStatusChange on the same context return early.
        /// </summary>
        [DllImport(WinSCardDll, CharSet = CharSet.Auto)]
        internal static extern int SCardCancel(SmartcardContextSafeHandle hContext);

        /// <summary>
        /// Declared as a class, so it is marshalled by reference as the pointer the native call
        /// expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal class SCARD_IO_REQUEST
        {
            internal uint dwProtocol;
            internal int cbPciLength;

            public SCARD_IO_REQUEST()
            {
                dwProtocol = 0;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct SCARD_READERSTATE
        {
            internal string szReader;
            internal IntPtr pvUserData;
            internal uint dwCurrentState;
            internal uint dwEventState;
            internal uint cbAtr;

            /// <summary>
            /// Fixed 36-byte ATR buffer to match the native layout; only the first cbAtr bytes are
            /// meaningful.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.U1)]
            internal byte[] rgbAtr;
        }

    }
}
