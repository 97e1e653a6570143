namespace FensaRix.CardReader.CardReading.Reader.Omnikey
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;

    /// <summary>
    /// Safe handle (critical handle) of a smartcard context.
    /// </summary>
    internal sealed class SmartcardContextSafeHandle : SafeHandle
    {
        /// <summary>
        /// Constructor of a smartcard context safe handle.
        /// </summary>
        public SmartcardContextSafeHandle()
            : base(IntPtr.Zero, true)
        {
        }

        /// <summary>
        /// Returns whether the safe handle is invalid or not.
        /// </summary>
        override public bool IsInvalid
        {
            // Mirrors the permission declared on the base property. Code that links to this getter
            // must itself hold unmanaged-code permission. The check is made against the immediate
            // caller when the call is compiled, not on every call.
            [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
            get
            {
                // Zero is the only value treated as invalid. The constructor starts the handle at
                // IntPtr.Zero, so a fresh instance counts as invalid until a context value is
                // stored in it. SafeHandle never calls ReleaseHandle for an invalid handle, so
                // disposing or finalizing an unused instance makes no native call.
                return this.handle == IntPtr.Zero;
            }
        }

        /// <summary>
        /// Releases the handle (required by SafeHandle).
        /// </summary>
        protected override bool ReleaseHandle()
        {
            // The base constructor was given ownsHandle true, so SafeHandle runs this on Dispose
            // or finalization while the handle is still valid. Only a result equal to
            // SmartcardErrorCode.None (0) counts as success. Any other reader service code, for
            // example 0x80100003 for an invalid handle, makes this return false, which SafeHandle
            // treats as a failed release.
            return (NativeWin32Functions.SCardReleaseContext(this) == (uint)SmartcardErrorCode.None);
        }

        /// <summary>
        /// Explicit release of the handle.
        /// </summary>
        public void Release()
        {
            // Frees the native context now rather than waiting for Dispose or the finalizer. This
            // goes around SafeHandle's own bookkeeping, so the next line is what keeps the context
            // from being released again later.
            this.ReleaseHandle();
            // Zeroing the field makes IsInvalid true, so the later Dispose or finalizer run of
            // SafeHandle skips ReleaseHandle and the context is not released a second time. The
            // field is cleared whatever the native release returned, so a context whose release
            // failed is never tried again through this handle.
            this.handle = IntPtr.Zero;
        }

        /// <inheritdoc />
        override public string ToString()
        {
            // Formats as lowercase hexadecimal with no prefix. Going through Int64 makes 32-bit
            // and 64-bit pointers format the same way: a handle of 0x1A2B gives "1a2b", and a
            // released or never-set handle gives "0".
            return this.handle.ToInt64().ToString("x");
        }

        /// Smartcard error codes.
        internal enum SmartcardErrorCode : uint
        {
            /// <summary>
            /// Function succeeded.
            /// </summary>
            [Description("Function succeeded")]
            None = 0x00000000,

            /// <summary>
            /// An internal consistency check failed.
            /// </summary>
            [Description("An internal consistency check failed.")]
            InternalError = 0x80100001,

            /// <summary>
            /// The action was canceled by a SCardCancel request.
            /// </summary>
            [Description("The action was canceled by a SCardCancel request.")]
            Canceled = 0x80100002,

            /// <summary>
            /// The supplied handle was invalid.
            /// </summary>
            [Description("The supplied handle was invalid.")]
            InvalidHandle = 0x80100003,

            /// <summary>
            /// One or more of the supplied parameters could not be properly interpreted.
            /// </summary>
            [Description("One or more of the supplied parameters could not be properly interpreted.")]
            InvalidParameter = 0x80100004,

            /// <summary>
            /// Registry startup information is missing or invalid.
            /// </summary>
            [Description("Registry startup information is missing or invalid.")]
            InvalidTarget = 0x80100005,

            /// <summary>
            /// Not enough memory available to complete this command.
            /// </summary>
            [Description("Not enough memory available to complete this command.")]
            NoMemory = 0x80100006,

            /// <summary>
            /// An internal consistency timer has expired.
            /// </summary>
            [Description("An internal consistency timer has expired.")]
            WaitedTooLong = 0x80100007,

            /// <summary>
            /// The data buffer to receive returned data is too small for the returned data.
            /// </summary>
            [Description("The data buffer to receive returned data is too small for the returned data.")]
            InsufficientBuffer = 0x80100008,

            /// <summary>
            /// The specified reader name is not recognized.
            /// </summary>
            [Description("The specified reader name is not recognized.")]
            UnknownReader = 0x80100009,

            /// <summary>
            /// The user-specified timeout value has expired.
            /// </summary>
            [Description("The user-specified timeout value has expired.")]
            Timeout = 0x8010000A,

            /// <summary>
            /// The smart card cannot be accessed because of other connections outstanding.
            /// </summary>
            [Description("The smart card cannot be accessed because of other connections outstanding.")]
            SharingViolation = 0x8010000B,

            /// <summary>
            /// The operation requires a smart card, but not smard card is currently in the device.
            /// </summary>
            [Description("The operation requires a smart card, but not smard card is currently in the device.")]
            NoSmartcard = 0x8010000C,

            /// <summary>
            /// The specified smart card name is not recognized.
            /// </summary>
            [Description("The specified smart card name is not recognized.")]
            UnknownCard = 0x8010000D,

            /// <summary>
            /// The system could not dispose of the media in the requested manner.
            /// </summary>
            [Description("The system could not dispose of the media in the requested manner.")]
            CannotDispose = 0x8010000E,

            /// <summary>
            /// The requested protocols are incompatible with the protocol currently in use with the smart card.
            /// </summary>
            [Description("The requested protocols are incompatible with the protocol currently in use with the smart card.")]
            ProtocolMismatch = 0x8010000F,

            /// <summary>
            /// The reader or smart card is not ready to accept commands.
            /// </summary>
            [Description("The reader or smart card is not ready to accept commands.")]
            NotReady = 0x80100010,

            /// <summary>
            /// One or more of the supplied parameters values could not be properly interpreted.
            /// </summary>
            [Description("One or more of the supplied parameters values could not be properly interpreted.")]
            InvalidValue = 0x80100011,

            /// <summary>
            /// The action was canceled by the system, presumably to log off or shut down.
            /// </summary>
            [Description("The action was canceled by the system, presumably to log off or shut down.")]
            SystemCanceled = 0x80100012,

            /// <summary>
            /// An internal communications error has been detected.
            /// </summary>
            [Description("An internal communications error has been detected.")]
            CommunicationError = 0x80100013,

            /// <summary>
            /// An internal error has been detected, but the source is unknown.
            /// </summary>
            [Description("An internal error has been detected, but the source is unknown.")]
            UnknownError = 0x80100014,

            /// <summary>
            /// An ATR obtained from the registry is not a valid ATR string.
            /// </summary>
            [Description("An ATR obtained from the registry is not a valid ATR string.")]
            InvalidAttribute = 0x80100015,

            /// <summary>
            /// An attempt was made to end a non-existent transaction.
            /// </summary>
            [Description("An attempt was made to end a non-existent transaction.")]
            NotTransacted = 0x80100016,

            /// <summary>
            /// The specified reader is not currently available for use.
            /// </summary>
            [Description("The specified reader is not currently available for use.")]
            ReaderUnavailable = 0x80100017,

            /// <summary>
            /// The operation has been aborted to allow the server application to exit.
            /// </summary>
            [Description("The operation has been aborted to allow the server application to exit.")]
            Shutdown = 0x80100018,

            /// <summary>
            /// The PCI Receive buffer was too small.
            /// </summary>
            [Description("The PCI Receive buffer was too small.")]
            PCITooSmall = 0x80100019,

            /// <summary>
            /// The reader driver does not meet minimal requirements for support.
            /// </summary>
            [Description("The reader driver does not meet minimal requirements for support.")]
            ReaderUnsupported = 0x8010001A,

            /// <summary>
            /// The reader driver did not produce a unique reader name.
            /// </summary>
            [Description("The reader driver did not produce a unique reader name.")]
            DuplicateReader = 0x8010001B,

            /// <summary>
            /// The smart card does not meet minimal requirements for support.
            /// </summary>
            [Description("The smart card does not meet minimal requirements for support.")]
            CardUnsupported = 0x8010001C,

            /// <summary>
            /// The Smart Card Resource Manager is not running.
            /// </summary>
            [Description("The Smart Card Resource Manager is not running.")]
            NoService = 0x8010001D,

            /// <summary>
            /// The Smart Card Resource Manager has shut down.
            /// </summary>
            [Description("The Smart Card Resource Manager has shut down.")]
            ServiceStopped = 0x8010001E,

            /// <summary>
            /// An unexpected card error has occured.
            /// </summary>
            [Description("An unexpected card error has occured.")]
            Unexpected = 0x8010001F,

            /// <summary>
            /// No primary provider can be found for the smart card.
            /// </summary>
            [Description("No primary provider can be found for the smart card.")]
            ICCInstallation = 0x80100020,

            /// <summary>
            /// The requested order of object creation is not supported.
            /// </summary>
            [Description("The requested order of object creation is not supported.")]
            ICCCreationOrder = 0x80100021,

            /// <summary>
            /// This smart card does not support the requested feature.
            /// </summary>
            [Description("This smart card does not support the requested feature.")]
            UnsupportedFeature = 0x80100022,

            /// <summary>
            /// The identified directory does not exist in the smart card.
            /// </summary>
            [Description("The identified directory does not exist in the smart card.")]
            DirectoryNotFound = 0x80100023,

            /// <summary>
            /// The identified file does not exist in the smart card.
            /// </summary>
            [Description("The identified file does not exist in the smart card.")]
            FileNotFound = 0x80100024,

            /// <summary>
            /// The supplied path does not represent a smart card directory.
            /// </summary>
            [Description("The supplied path does not represent a smart card directory.")]
            NoDirectory = 0x80100025,

            /// <summary>
            /// The supplied path does not represent a smart card file.
            /// </summary>
            [Description("The supplied path does not represent a smart card file.")]
            NoFile = 0x80100026,

            /// <summary>
            /// Access is denied to this file.
            /// </summary>
            [Description("Access is denied to this file.")]
            NoAccess = 0x80100027,

            /// <summary>
            /// The smart card does not have enough memory to store the information.
            /// </summary>
            [Description("The smart card does not have enough memory to store the information.")]
            WriteTooMany = 0x80100028,

            /// <summary>
            /// There was an error trying to set the smart card file object pointer.
            /// </summary>
            [Description("There was an error trying to set the smart card file object pointer.")]
            BadSeek = 0x80100029,

            /// <summary>
            /// The supplied PIN is incorrect.
            /// </summary>
            [Description("The supplied PIN is incorrect.")]
            InvalidPin = 0x8010002A,

            /// <summary>
            /// An unrecognized error code was returned from a layered component.
            /// </summary>
            [Description("An unrecognized error code was returned from a layered component.")]
            UnknownResourceManagement = 0x8010002B,

            /// <summary>
            /// The requested certificate does not exist.
            /// </summary>
            [Description("The requested certificate does not exist.")]
            NoSuchCertificate = 0x8010002C,

            /// <summary>
            /// The requested certificate could not be obtained.
            /// </summary>
            [Description("The requested certificate could not be obtained.")]
            CertificateUnavailable = 0x8010002D,

            /// <summary>
            /// Cannot find a smart card reader.
            /// </summary>
            [Description("Cannot find a smart card reader.")]
            NoReadersAvailable = 0x8010002E,

            /// <summary>
            /// A communications error with the smart card has been detected. Retry the operation.
            /// </summary>
            [Description("A communications error with the smart card has been detected. Retry the operation.")]
            CommunicationDataLast = 0x8010002F,

            /// <summary>
            /// The requested key container does not exist on the smart card.
            /// </summary>
            [Description("The requested key container does not exist on the smart card.")]
            NoKeyContainer = 0x80100030,

            /// <summary>
            /// The Smart Card Resource Manager is too busy to complete this operation.
            /// </summary>
            [Description("The Smart Card Resource Manager is too busy to complete this operation.")]
            ServerTooBusy = 0x80100031,

            /// <summary>
            /// The reader cannot communiate with the card, due to ATR string configuration conflicts.
            /// </summary>
            [Description("The reader cannot communiate with the card, due to ATR string configuration conflicts.")]
            UnsupportedCard = 0x80100065,

            /// <summary>
            /// The smart card is not responding to a reset.
            /// </summary>
            [Description("The smart card is not responding to a reset.")]
            UnresponsiveCard = 0x80100066,

            /// <summary>
            /// Power has been removed from the smart card, so that further communication is not possible.
            /// </summary>
            [Description("Power has been removed from the smart card, so that further communication is not possible.")]
            UnpoweredCard = 0x80100067,

            /// <summary>
            /// The msart card has been reset, so any shared state information is invalid.
            /// </summary>
            [Description("The msart card has been reset, so any shared state information is invalid.")]
            ResetCard = 0x80100068,

            /// <summary>
            /// The smart card has been removed, so further communication is not possible.
            /// </summary>
            [Description("The smart card has been removed, so further communication is not possible.")]
            RemovedCard = 0x80100069,

            /// <summary>
            /// Access was denied because of a security violation.
            /// </summary>
            [Description("Access was denied because of a security violation.")]
            SecurityViolation = 0x8010006A,

            /// <summary>
            /// The card cannot be accessed because th wrong PIN was presented.
            /// </summary>
            [Description("The card cannot be accessed because th wrong PIN was presented.")]
            WrongPin = 0x8010006B,

            /// <summary>
            /// The card cannot be accessed because the maximum number of PIN entry attempts has been reached.
            /// </summary>
            [Description("The card cannot be accessed because the maximum number of PIN entry attempts has been reached.")]
            PinBlocked = 0x8010006C,

            /// <summary>
            /// The end of the smart card file has been reached.
            /// </summary>
            [Description("The end of the smart card file has been reached.")]
            EndOfFile = 0x8010006D,

            /// <summary>
            /// The action was canceled by the user.
            /// </summary>
            [Description("The action was canceled by the user.")]
            CanceledByUser = 0x8010006E,

            /// <summary>
            /// No PIN was presented to the smart card.
            /// </summary>
            [Description("No PIN was presented to the smart card.")]
            CardNotAuthenticated = 0x8010006F,
        };
    }
}
