using System;
using System.Runtime.InteropServices;

namespace GateKeeper.NFC
{
    /// <summary>
    /// P/Invoke into the Windows smart-card API (winscard.dll), ANSI entry points, with the members
    /// NFCController calls. Context and card handles are int, as NFCController keeps them.
    /// </summary>
    internal static class Winscard
    {
        public enum SCOPE
        {
            SCARD_SCOPE_SYSTEM = 2
        }

        public enum ErrorCode
        {
            SCARD_S_SUCCESS = 0
        }

        public enum SCARD_STATUS
        {
            SCARD_STATE_UNAWARE = 0x0000,
            /// <summary>
            /// These are bit flags in the state words, so test them with &amp; rather than ==.
            /// </summary>
            SCARD_STATE_PRESENT = 0x0020
        }

        public enum ShareMode
        {
            SCARD_SHARE_SHARED = 2
        }

        /// <summary>
        /// SCARD_READERSTATEA: the reader name, user data, the state the caller knows, the state
        /// the call reports, and the card's ATR.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SCARD_READERSTATE
        {
            /// <summary>
            /// The struct's CharSet.Ansi marshals the reader name as an ANSI string pointer,
            /// matching the ANSI entry points.
            /// </summary>
            public string RdrName;
            public IntPtr UserData;
            public uint RdrCurrState;
            public uint RdrEventState;
            public uint ATRLength;
            /// <summary>
            /// SizeConst 36 keeps the ATR inline in the struct as a fixed 36-byte buffer; ATRLength
            /// says how many bytes of it are used.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] ATRValue;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SCARD_IO_REQUEST
        {
            public int dwProtocol;
            public int cbPciLength;
        }

        [DllImport("winscard.dll")]
        public static extern int SCardEstablishContext(int dwScope, int pvReserved1, int pvReserved2, ref int phContext);

        [DllImport("winscard.dll")]
        public static extern int SCardReleaseContext(int hContext);

        [DllImport("winscard.dll")]
        public static extern int SCardCancel(int hContext);

        /// <summary>
        /// The reader list comes back as a multi-string: names separated by nulls, ending with two
        /// nulls.
        /// </summary>
        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        public static extern uint SCardListReaders(int hContext, byte[] mszGroups, byte[] mszReaders, ref int pcchReaders);

        /// <summary>
        /// [In, Out] copies the reported event states and ATRs back into the caller's array;
        /// without Out the managed array would not see them.
        /// </summary>
        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        public static extern uint SCardGetStatusChange(int hContext, int dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, int cReaders);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        public static extern uint SCardConnect(int hContext, string szReader, int dwShareMode, int dwPreferredProtocols, ref int phCard, ref int pdwActiveProtocol);

        [DllImport("winscard.dll")]
        public static extern int SCardDisconnect(int hCard, int dwDisposition);

        /// <summary>
        /// The buffers are passed as ref to an array's first byte, which hands the call a pointer
        /// into that array; pcbRecvLength is the buffer size going in and the received length
        /// coming out.
        /// </summary>
        [DllImport("winscard.dll")]
        public static extern uint SCardTransmit(int hCard, ref SCARD_IO_REQUEST pioSendPci, ref byte pbSendBuffer, int cbSendLength, ref SCARD_IO_REQUEST pioRecvPci, ref byte pbRecvBuffer, ref int pcbRecvLength);
    }
}
