/*
 * Collects the numbers and memory layouts the provider exchanges with TAPI: return codes, message
 * numbers, flag sets, callback signatures and the structures TAPI hands over as raw buffers. A
 * structure with a Data array is marshaled as its fixed part, whose size is the matching cXxx
 * constant, followed by DataSize bytes for strings and other variable parts. Each size/offset pair
 * inside points into that area, with the offset counted from the structure's start.
 * LINETRANSLATECAPS spells out its one location entry inline, so cLineTranslateCaps includes it,
 * while LINEADDRESSSTATUS spells out its forward entry but keeps cLineAddressStatus and
 * cLineForward apart. The enums supply the values written into those structures' flag fields and
 * into the dwMsg and parameters of LineEvent_Delegate calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace UcFullDriver {
    // TAPI's constants, structures and callbacks that TspDriver uses, with the values and layouts of tapi.h and tspi.h,
    // for TSPI version 0x20001. The structures TAPI reads by offset keep tapi.h's fields in order; the strings follow in Data.
    public static class Tapi {
        /// <summary>
        /// TSPI functions return 0 on success and a negative LINEERR_ value on failure; a function
        /// that finishes asynchronously instead returns its positive request ID and reports the
        /// outcome later through AsyncCompletion_Delegate.
        /// </summary>
        public const int cSuccess = 0;
        /// <summary>
        /// LINECALLPARTYID_NAME is 0x04 and LINECALLPARTYID_ADDRESS is 0x08, so 0x04 | 0x08 = 0x0C
        /// marks both a name and a number as present; it fits the ID-flags fields of
        /// LINEADDRESSCAPS and LINECALLINFO.
        /// </summary>
        public const uint cIDFlags = 0x0C;           // LINECALLPARTYID_NAME | LINECALLPARTYID_ADDRESS
        public const uint cForwardModeEither = 0x01; // not in tapi.h: LINEFORWARDMODE_UNCOND, internal or external
        /// <summary>
        /// These two go into LINEDEVSTATUS.dwDevStatusFlags as an OR: 0x01 | 0x04 = 0x05 marks a
        /// line both connected and in service.
        /// </summary>
        public const uint LINEDEVSTATUSFLAGS_CONNECTED = 0x01;
        public const uint LINEDEVSTATUSFLAGS_INSERVICE = 0x04;
        /// <summary>
        /// Every Data array is marshaled at exactly this length, so a structure with Data always
        /// occupies its fixed size plus 1024 bytes whatever its strings need.
        /// </summary>
        public const int DataSize = 1024;

        // the size of each structure's fixed part, where its Data begins
        public const uint cLineAddressCaps = 228;
        /// <summary>
        /// The 16 fields of LINEADDRESSSTATUS up to dwDevSpecificOffset, 16 × 4 = 64, which is
        /// where the forward entry spelled out after them begins.
        /// </summary>
        public const uint cLineAddressStatus = 64;
        /// <summary>
        /// LINEFORWARD is eight DWORDs, 8 × 4 = 32; with the 64 above, LINEADDRESSSTATUS as
        /// declared is 96 bytes.
        /// </summary>
        public const uint cLineForward = 32;
        /// <summary>
        /// 82 four-byte fields plus the 16-byte DialParams, 328 + 16 = 344; cLineAddressCaps is
        /// counted the same way, 57 fields × 4 = 228.
        /// </summary>
        public const uint cLineCallInfo = 344;
        /// <summary>
        /// Nine TAPI 1.4 fields (36 bytes) plus dwCallFeatures2 and the 16-byte SYSTEMTIME of TAPI
        /// 2.0: 36 + 4 + 16 = 56.
        /// </summary>
        public const uint cLineCallStatus = 56;
        /// <summary>
        /// 51 four-byte fields plus three 16-byte LINEDIALPARAMS: 204 + 48 = 252.
        /// </summary>
        public const uint cLineDevCaps = 252;
        /// <summary>
        /// 22 four-byte fields, 22 × 4 = 88; LINEDEVSTATUS has no Data after them.
        /// </summary>
        public const uint cLineDevStatus = 88;
        /// <summary>
        /// 44 bytes of LINETRANSLATECAPS proper plus the 68-byte location entry, 44 + 68 = 112, so
        /// a location name or city code placed in Data starts at 112; TAPI counts those offsets
        /// from the start of LINETRANSLATECAPS, not of the entry.
        /// </summary>
        public const uint cLineTranslateCaps = 112;

        /// <summary>
        /// Signatures of TAPI's ASYNC_COMPLETION, LINEEVENT and TUISPIDLLCALLBACK; a delegate
        /// handed to native code as a function pointer must stay referenced for as long as TAPI may
        /// call it, or the garbage collector can reclaim it.
        /// </summary>
        public delegate void AsyncCompletion_Delegate(uint dwRequestID, int lResult);
        /// <summary>
        /// htLine and htCall are TAPI's own handles; dwMsg is a LineCallbackMessage value, and what
        /// the three parameters hold depends on it.
        /// </summary>
        public delegate void LineEvent_Delegate(IntPtr htLine, IntPtr htCall, uint dwMsg, IntPtr dwParam1, IntPtr dwParam2, IntPtr dwParam3);
        /// <summary>
        /// dwObjectType, a TUISPIDLLObjectType, tells how to read dwObjectID; lpParams is marshaled
        /// as an ANSI string through the StringBuilder, with dwSize its size in bytes.
        /// </summary>
        public unsafe delegate int TUISPIDLLCallback_Delegate(uint* dwObjectID, uint dwObjectType, [MarshalAs(UnmanagedType.LPStr)] StringBuilder lpParams, uint dwSize);

        /// <summary>
        /// LINEERR_ codes are LONGs with the high bit set, hence the unchecked casts: 0x8000000F
        /// becomes -2147483633, the negative value a failing TSPI function returns.
        /// </summary>
        public enum TapiError {
            LINEERR_INUSE = unchecked((int)0x8000000F),
            LINEERR_INVALCALLHANDLE = unchecked((int)0x80000018),
            LINEERR_NODEVICE = unchecked((int)0x80000042),
            LINEERR_OPERATIONUNAVAIL = unchecked((int)0x80000049)
        }

        public enum LineCallbackMessage : uint {
            /// <summary>
            /// dwParam1 carries the CallInfoState bits that changed.
            /// </summary>
            LINE_CALLINFO = 1,
            /// <summary>
            /// dwParam1 is the new CallState, dwParam2 a detail for it such as a DisconnectMode
            /// when the state is DISCONNECTED, and dwParam3 the MediaMode of an OFFERING call.
            /// </summary>
            LINE_CALLSTATE = 2,
            /// <summary>
            /// Provider-only messages start at 500; for LINE_NEWCALL dwParam1 is the provider's
            /// handle for the call and dwParam2 points to where TAPI writes its htCall.
            /// </summary>
            LINE_NEWCALL = 500,
            /// <summary>
            /// dwParam1 points at a TUISPICREATEDIALOGINSTANCEPARAMS naming the UI DLL and its
            /// parameters.
            /// </summary>
            LINE_CREATEDIALOGINSTANCE = 503
        }

        /// <summary>
        /// Tells a TUISPIDLLCallback whether dwObjectID is a line device ID or a provider ID.
        /// </summary>
        public enum TUISPIDLLObjectType : uint {
            TUISPIDLL_OBJECT_LINEID = 1,
            TUISPIDLL_OBJECT_PROVIDERID = 3
        }

        /// <summary>
        /// Each state is one bit, so LINEADDRESSCAPS.dwCallStates can hold an OR of every supported
        /// state, while LINECALLSTATUS.dwCallState and a LINE_CALLSTATE message carry exactly one.
        /// </summary>
        [Flags]
        public enum CallState : uint {
            LINECALLSTATE_IDLE = 0x00000001,
            LINECALLSTATE_OFFERING = 0x00000002,
            LINECALLSTATE_ACCEPTED = 0x00000004,
            LINECALLSTATE_DIALTONE = 0x00000008,
            LINECALLSTATE_DIALING = 0x00000010,
            LINECALLSTATE_RINGBACK = 0x00000020,
            LINECALLSTATE_BUSY = 0x00000040,
            LINECALLSTATE_CONNECTED = 0x00000100,
            LINECALLSTATE_PROCEEDING = 0x00000200,
            LINECALLSTATE_ONHOLD = 0x00000400,
            LINECALLSTATE_CONFERENCED = 0x00000800,
            LINECALLSTATE_ONHOLDPENDTRANSFER = 0x00002000,
            LINECALLSTATE_DISCONNECTED = 0x00004000,
            LINECALLSTATE_UNKNOWN = 0x00008000
        }

        public enum CallStateMode : uint {
            LINECALLSTATEMODE_IDLE = 0x01 // not in tapi.h: LINECALLSTATE_IDLE
        }

        /// <summary>
        /// LINEADDRESSCAPS.dwCallInfoStates lists which of these can change; a new caller ID
        /// together with a new origin goes out in one LINE_CALLINFO as 0x8000 | 0x100 = 0x8100.
        /// </summary>
        [Flags]
        public enum CallInfoState : uint {
            LINECALLINFOSTATE_MEDIAMODE = 0x00000010,
            LINECALLINFOSTATE_APPSPECIFIC = 0x00000020,
            LINECALLINFOSTATE_CALLID = 0x00000040,
            LINECALLINFOSTATE_ORIGIN = 0x00000100,
            LINECALLINFOSTATE_NUMOWNERINCR = 0x00000800,
            LINECALLINFOSTATE_NUMOWNERDECR = 0x00001000,
            LINECALLINFOSTATE_NUMMONITORS = 0x00002000,
            LINECALLINFOSTATE_CALLERID = 0x00008000,
            LINECALLINFOSTATE_CALLEDID = 0x00010000
        }

        /// <summary>
        /// The largest member, 0x08000000, is below int.MaxValue, so any OR of these cast into
        /// LINECALLSTATUS.dwCallFeatures, an int, keeps its value: ANSWER | DROP = 0x04 | 0x80 =
        /// 0x84.
        /// </summary>
        [Flags]
        public enum CallFeature : uint {
            LINECALLFEATURE_ANSWER = 0x00000004,
            LINECALLFEATURE_BLINDTRANSFER = 0x00000008,
            LINECALLFEATURE_COMPLETETRANSF = 0x00000020,
            LINECALLFEATURE_DIAL = 0x00000040,
            LINECALLFEATURE_DROP = 0x00000080,
            LINECALLFEATURE_GENERATEDIGITS = 0x00000200,
            LINECALLFEATURE_HOLD = 0x00000800,
            LINECALLFEATURE_MONITORDIGITS = 0x00001000,
            LINECALLFEATURE_REDIRECT = 0x00020000,
            LINECALLFEATURE_SETUPCONF = 0x01000000,
            LINECALLFEATURE_SETUPTRANSFER = 0x02000000,
            LINECALLFEATURE_SWAPHOLD = 0x04000000,
            LINECALLFEATURE_UNHOLD = 0x08000000
        }

        [Flags]
        public enum AddressCapFlags : uint {
            LINEADDRCAPFLAGS_DIALED = 0x00000020,
            LINEADDRCAPFLAGS_ORIGOFFHOOK = 0x00000040
        }

        /// <summary>
        /// Bits of dwAddressFeatures in both LINEADDRESSCAPS and LINEADDRESSSTATUS: the caps say
        /// what the address can ever do, the status what it can do at that moment.
        /// </summary>
        [Flags]
        public enum AddressFeature : uint {
            LINEADDRFEATURE_FORWARD = 0x00000001,
            LINEADDRFEATURE_MAKECALL = 0x00000002,
            LINEADDRFEATURE_PICKUP = 0x00000004
        }

        /// <summary>
        /// Bits of LINEDEVCAPS.dwAddressModes: whether an address may be picked by its ID or by its
        /// dialable address.
        /// </summary>
        [Flags]
        public enum AddressModes : uint {
            LINEADDRESSMODE_ADDRESSID = 0x00000001,
            LINEADDRESSMODE_DIALABLEADDR = 0x00000002
        }

        public enum AddressSharing : uint {
            LINEADDRESSSHARING_PRIVATE = 0x00000001
        }

        public enum BearerMode : uint {
            LINEBEARERMODE_VOICE = 0x00000001
        }

        public enum MediaMode : uint {
            LINEMEDIAMODE_INTERACTIVEVOICE = 0x00000004
        }

        /// <summary>
        /// Sent as dwParam2 of LINE_CALLSTATE with LINECALLSTATE_DISCONNECTED and listed as a mask
        /// in LINEADDRESSCAPS.dwDisconnectModes.
        /// </summary>
        [Flags]
        public enum DisconnectMode : uint {
            LINEDISCONNECTMODE_NORMAL = 0x00000001,
            LINEDISCONNECTMODE_BUSY = 0x00000020,
            LINEDISCONNECTMODE_BLOCKED = 0x00020000
        }

        public enum CallParameterFlags : uint {
            LINECALLPARAMFLAGS_BLOCKID = 0x00000004
        }

        /// <summary>
        /// LINECALLSTATUS.dwCallPrivilege takes these bits: OWNER lets an application control the
        /// call, MONITOR only watch it.
        /// </summary>
        [Flags]
        public enum CallPrivilege : uint {
            LINECALLPRIVILEGE_MONITOR = 0x00000002,
            LINECALLPRIVILEGE_OWNER = 0x00000004
        }

        public enum CallReason : uint {
            DIRECT = 0x00000001 // LINECALLREASON_DIRECT
        }

        /// <summary>
        /// LINEDEVCAPS.dwStringFormat picks one format for every string in the Data areas; with
        /// UNICODE each character takes two bytes and a size counts the terminator, so a
        /// three-digit number takes (3 + 1) × 2 = 8 bytes.
        /// </summary>
        public enum StringFormat : uint {
            STRINGFORMAT_ASCII = 0x00000001,
            STRINGFORMAT_UNICODE = 0x00000003
        }

        /// <summary>
        /// LINEDEVCAPS.dwLineStates lists which of these line changes are reported.
        /// </summary>
        [Flags]
        public enum LineState : uint {
            LINEDEVSTATE_OPEN = 0x00000200,
            LINEDEVSTATE_CLOSE = 0x00000400,
            LINEDEVSTATE_REINIT = 0x00040000,
            LINEDEVSTATE_TRANSLATECHANGE = 0x00400000
        }

        /// <summary>
        /// LINEDEVCAPS.dwLineFeatures says what the line can ever do and
        /// LINEDEVSTATUS.dwLineFeatures what it can do right now.
        /// </summary>
        public enum LineFeature : uint {
            LINEFEATURE_MAKECALL = 0x00000008
        }

        /// <summary>
        /// Pack = 1 leaves no padding, and every field here is four bytes, so each field's offset
        /// is four times its index and Data starts right after dwAvailableMediaModes at 228.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LINEADDRESSCAPS {
        /// <summary>
        /// dwTotalSize is the size of the buffer TAPI supplied, dwNeededSize what everything would
        /// take and dwUsedSize what was filled; when needed exceeds total, only the fixed part and
        /// whatever fits are filled in.
        /// </summary>
        public int dwTotalSize;
        public int dwNeededSize;
        public int dwUsedSize;
        public uint dwLineDeviceID;
        /// <summary>
        /// A size of 0 means the item is absent; otherwise the offset points into Data, the first
        /// item going at cLineAddressCaps = 228.
        /// </summary>
        public int dwAddressSize;
        public int dwAddressOffset;
        public int dwDevSpecificSize;
        public int dwDevSpecificOffset;
        public uint dwAddressSharing;
        public uint dwAddressStates;
        public uint dwCallInfoStates;
        public uint dwCallerIDFlags;
        public uint dwCalledIDFlags;
        public uint dwConnectedIDFlags;
        public uint dwRedirectionIDFlags;
        public uint dwRedirectingIDFlags;
        public uint dwCallStates;
        public uint dwDialToneModes;
        public uint dwBusyModes;
        public uint dwSpecialInfo;
        public uint dwDisconnectModes;
        public uint dwMaxNumActiveCalls;
        public uint dwMaxNumOnHoldCalls;
        public uint dwMaxNumOnHoldPendingCalls;
        public uint dwMaxNumConference;
        public uint dwMaxNumTransConf;
        public uint dwAddrCapFlags;
        public uint dwCallFeatures;
        public uint dwRemoveFromConfCaps;
        public uint dwRemoveFromConfState;
        public uint dwTransferModes;
        public uint dwParkModes;
        public uint dwForwardModes;
        public uint dwMaxForwardEntries;
        public uint dwMaxSpecificEntries;
        public uint dwMinFwdNumRings;
        public uint dwMaxFwdNumRings;
        public uint dwMaxCallCompletions;
        public uint dwCallCompletionConds;
        public uint dwCallCompletionModes;
        public uint dwNumCompletionMessages;
        public int dwCompletionMsgTextEntrySize;
        public int dwCompletionMsgTextSize;
        public int dwCompletionMsgTextOffset;
        public uint dwAddressFeatures;
        public uint dwPredictiveAutoTransferStates;
        public uint dwNumCallTreatments;
        public int dwCallTreatmentListSize;
        public int dwCallTreatmentListOffset;
        public int dwDeviceClassesSize;
        public int dwDeviceClassesOffset;
        public int dwMaxCallDataSize;
        public uint dwCallFeatures2;
        public uint dwMaxNoAnswerTimeout;
        public uint dwConnectedModes;
        public uint dwOfferingModes;
        public uint dwAvailableMediaModes;
            /// <summary>
            /// 228 + 1024 = 1252 bytes for the whole structure.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DataSize)]
            public byte[] Data;
        }

        // LINEADDRESSSTATUS followed by the one LINEFORWARD entry that dwForwardOffset points at
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LINEADDRESSSTATUS {
        public int dwTotalSize;
        public int dwNeededSize;
        public int dwUsedSize;
        public uint dwNumInUse;
        public uint dwNumActiveCalls;
        public uint dwNumOnHoldCalls;
        public uint dwNumOnHoldPendCalls;
        public uint dwAddressFeatures;
        public uint dwNumRingsNoAnswer;
        /// <summary>
        /// With the single forward entry spelled out below, the count is 1, dwForwardSize is 32
        /// (cLineForward) and dwForwardOffset is 64 (cLineAddressStatus).
        /// </summary>
        public uint dwForwardNumEntries;
        public int dwForwardSize;
        public int dwForwardOffset;
        public int dwTerminalModesSize;
        public int dwTerminalModesOffset;
        public int dwDevSpecificSize;
        public int dwDevSpecificOffset;
        /// <summary>
        /// The LINEFORWARD entry starts here at offset 64; its caller and destination address
        /// offsets are counted from the start of LINEADDRESSSTATUS, and with no Data here any such
        /// string lies past this struct's 96 bytes.
        /// </summary>
        public uint dwForwardMode;
        public int dwCallerAddressSize;
        public int dwCallerAddressOffset;
        public uint dwDestCountryCode;
        public int dwDestAddressSize;
        public int dwDestAddressOffset;
        public uint dwCallerAddressType;
        public uint dwDestAddressType;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LINECALLINFO {
        public int dwTotalSize;
        public int dwNeededSize;
        public int dwUsedSize;
        public uint hLine;
        public uint dwLineDeviceID;
        public uint dwAddressID;
        public uint dwBearerMode;
        public uint dwRate;
        public uint dwMediaMode;
        public uint dwAppSpecific;
        public int dwCallID;
        public uint dwRelatedCallID;
        public uint dwCallParamFlags;
        public uint dwCallStates;
        public uint dwMonitorDigitModes;
        public uint dwMonitorMediaModes;
        public LINEDIALPARAMS DialParams;
        public int dwOrigin;
        public uint dwReason;
        public uint dwCompletionID;
        public uint dwNumOwners;
        public uint dwNumMonitors;
        public uint dwCountryCode;
        public uint dwTrunk;
        /// <summary>
        /// These flags say which caller ID parts follow: with cIDFlags, both the number
        /// (dwCallerID) and the name (dwCallerIDName) pairs point into Data.
        /// </summary>
        public uint dwCallerIDFlags;
        public int dwCallerIDSize;
        public int dwCallerIDOffset;
        public int dwCallerIDNameSize;
        public int dwCallerIDNameOffset;
        public uint dwCalledIDFlags;
        public int dwCalledIDSize;
        public int dwCalledIDOffset;
        public int dwCalledIDNameSize;
        public int dwCalledIDNameOffset;
        public uint dwConnectedIDFlags;
        public int dwConnectedIDSize;
        public int dwConnectedIDOffset;
        public int dwConnectedIDNameSize;
        public int dwConnectedIDNameOffset;
        public uint dwRedirectionIDFlags;
        public int dwRedirectionIDSize;
        public int dwRedirectionIDOffset;
        public int dwRedirectionIDNameSize;
        public int dwRedirectionIDNameOffset;
        public uint dwRedirectingIDFlags;
        public int dwRedirectingIDSize;
        public int dwRedirectingIDOffset;
        public int dwRedirectingIDNameSize;
        public int dwRedirectingIDNameOffset;
        public int dwAppNameSize;
        public int dwAppNameOffset;
        public int dwDisplayableAddressSize;
        public int dwDisplayableAddressOffset;
        public int dwCalledPartySize;
        public int dwCalledPartyOffset;
        public int dwCommentSize;
        public int dwCommentOffset;
        public int dwDisplaySize;
        public int dwDisplayOffset;
        public int dwUserUserInfoSize;
        public int dwUserUserInfoOffset;
        public int dwHighLevelCompSize;
        public int dwHighLevelCompOffset;
        public int dwLowLevelCompSize;
        public int dwLowLevelCompOffset;
        public int dwChargingInfoSize;
        public int dwChargingInfoOffset;
        public int dwTerminalModesSize;
        public int dwTerminalModesOffset;
        public int dwDevSpecificSize;
        public int dwDevSpecificOffset;
        public uint dwCallTreatment;
        public int dwCallDataSize;
        public int dwCallDataOffset;
        public int dwSendingFlowspecSize;
        public int dwSendingFlowspecOffset;
        public int dwReceivingFlowspecSize;
        public int dwReceivingFlowspecOffset;
        public uint dwCallerIDAddressType;
        public uint dwCalledIDAddressType;
        public uint dwConnectedIDAddressType;
        public uint dwRedirectionIDAddressType;
        public uint dwRedirectingIDAddressType;
            /// <summary>
            /// 344 + 1024 = 1368 bytes for the whole structure.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DataSize)]
            public byte[] Data;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LINECALLSTATUS {
        public int dwTotalSize;
        public int dwNeededSize;
        public int dwUsedSize;
        /// <summary>
        /// Holds one CallState bit; the enum is uint and this field int, so assignments need a
        /// cast, which keeps the value because the highest state bit is 0x8000.
        /// </summary>
        public int dwCallState;
        public uint dwCallStateMode;
        public int dwCallPrivilege;
        /// <summary>
        /// An OR of CallFeature bits for what can be done to the call in its current state.
        /// </summary>
        public int dwCallFeatures;
        public int dwDevSpecificSize;
        public int dwDevSpecificOffset;
        public uint dwCallFeatures2;
        /// <summary>
        /// Time the call entered its current state; its 16 bytes end the structure at 56, with no
        /// Data after it.
        /// </summary>
        public SYSTEMTIME tStateEntryTime;
        }

        // tapi.h's fields up to dwDeviceClassesOffset: the 252 bytes that TSPI_lineGetDevCaps checks for (PermanentLineGuid on are left out)
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LINEDEVCAPS {
        /// <summary>
        /// The provider info, switch info, line name and other size/offset pairs point into Data,
        /// which begins at 252.
        /// </summary>
        public int dwTotalSize;
        public int dwNeededSize;
        public int dwUsedSize;
        public int dwProviderInfoSize;
        public int dwProviderInfoOffset;
        public int dwSwitchInfoSize;
        public int dwSwitchInfoOffset;
        public uint dwPermanentLineID;
        public int dwLineNameSize;
        public int dwLineNameOffset;
        /// <summary>
        /// A StringFormat value that holds for all of this line's strings.
        /// </summary>
        public uint dwStringFormat;
        public uint dwAddressModes;
        public uint dwNumAddresses;
        public uint dwBearerModes;
        public uint dwMaxRate;
        public uint dwMediaModes;
        public uint dwGenerateToneModes;
        public uint dwGenerateToneMaxNumFreq;
        public uint dwGenerateDigitModes;
        public uint dwMonitorToneMaxNumFreq;
        public uint dwMonitorToneMaxNumEntries;
        public uint dwMonitorDigitModes;
        public uint dwGatherDigitsMinTimeout;
        public uint dwGatherDigitsMaxTimeout;
        public int dwMedCtlDigitMaxListSize;
        public int dwMedCtlMediaMaxListSize;
        public int dwMedCtlToneMaxListSize;
        public int dwMedCtlCallStateMaxListSize;
        public uint dwDevCapFlags;
        public uint dwMaxNumActiveCalls;
        public uint dwAnswerMode;
        public uint dwRingModes;
        public uint dwLineStates;
        public int dwUUIAcceptSize;
        public int dwUUIAnswerSize;
        public int dwUUIMakeCallSize;
        public int dwUUIDropSize;
        public int dwUUISendUserUserInfoSize;
        public int dwUUICallInfoSize;
        public LINEDIALPARAMS MinDialParams;
        public LINEDIALPARAMS MaxDialParams;
        public LINEDIALPARAMS DefaultDialParams;
        public uint dwNumTerminals;
        public int dwTerminalCapsSize;
        public int dwTerminalCapsOffset;
        public int dwTerminalTextEntrySize;
        public int dwTerminalTextSize;
        public int dwTerminalTextOffset;
        public int dwDevSpecificSize;
        public int dwDevSpecificOffset;
        public uint dwLineFeatures;
        public uint dwSettableDevStatus;
        public int dwDeviceClassesSize;
        public int dwDeviceClassesOffset;
            /// <summary>
            /// 252 + 1024 = 1276 bytes for the whole structure.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DataSize)]
            public byte[] Data;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LINEDEVSTATUS {
        public int dwTotalSize;
        public int dwNeededSize;
        public int dwUsedSize;
        public uint dwNumOpens;
        public uint dwOpenMediaModes;
        public uint dwNumActiveCalls;
        public uint dwNumOnHoldCalls;
        public uint dwNumOnHoldPendCalls;
        public uint dwLineFeatures;
        public uint dwNumCallCompletions;
        public uint dwRingMode;
        public uint dwSignalLevel;
        public uint dwBatteryLevel;
        public uint dwRoamMode;
        public uint dwDevStatusFlags;
        public int dwTerminalModesSize;
        public int dwTerminalModesOffset;
        public int dwDevSpecificSize;
        public int dwDevSpecificOffset;
        public uint dwAvailableMediaModes;
        public int dwAppInfoSize;
        public int dwAppInfoOffset;
        }

        // LINETRANSLATECAPS followed by its one LINELOCATIONENTRY (dwLocationListOffset 44, dwLocationListSize 68)
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LINETRANSLATECAPS {
        public int dwTotalSize;
        public int dwNeededSize;
        public int dwUsedSize;
        /// <summary>
        /// With one location entry spelled out below, the count is 1, and dwCurrentLocationID names
        /// that entry through its dwPermanentLocationID.
        /// </summary>
        public uint dwNumLocations;
        public int dwLocationListSize;
        public int dwLocationListOffset;
        public uint dwCurrentLocationID;
        public uint dwNumCards;
        public int dwCardListSize;
        public int dwCardListOffset;
        public uint dwCurrentPreferredCardID;
        /// <summary>
        /// First field of the location entry, at offset 11 × 4 = 44.
        /// </summary>
        public uint dwPermanentLocationID;
        public int dwLocationNameSize;
        public int dwLocationNameOffset;
        public uint dwCountryCode;
        public int dwCityCodeSize;
        public int dwCityCodeOffset;
        public uint dwPreferredCardID;
        public int dwLocalAccessCodeSize;
        public int dwLocalAccessCodeOffset;
        public int dwLongDistanceAccessCodeSize;
        public int dwLongDistanceAccessCodeOffset;
        public int dwTollPrefixListSize;
        public int dwTollPrefixListOffset;
        public uint dwCountryID;
        public uint dwOptions;
        public int dwCancelCallWaitingSize;
        public int dwCancelCallWaitingOffset;
            /// <summary>
            /// 112 + 1024 = 1136 bytes for the whole structure.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DataSize)]
            public byte[] Data;
        }

        /// <summary>
        /// Four DWORDs in milliseconds, 16 bytes, embedded once in LINECALLINFO and three times in
        /// LINEDEVCAPS.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LINEDIALPARAMS {
        public uint dwDialPause;
        public uint dwDialSpeed;
        public uint dwDigitDuration;
        public uint dwWaitForDialtone;
        }

        /// <summary>
        /// Win32's SYSTEMTIME: eight 16-bit fields, 16 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SYSTEMTIME {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }

        /// <summary>
        /// TAPI's LINEEXTENSIONID: four DWORDs, 16 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct lineExtensionId {
            public uint dwExtensionID0;
            public uint dwExtensionID1;
            public uint dwExtensionID2;
            public uint dwExtensionID3;
        }

        /// <summary>
        /// With no Pack here, fields take their natural alignment, and hdDlgInst and the two
        /// strings are pointer-sized: the structure is 24 bytes in a 32-bit process and 48 in a
        /// 64-bit one (4, pad 4, 8, 4, pad 4, 8, 8, 4, pad 4).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct TUISPICREATEDIALOGINSTANCEPARAMS {
            public uint dwRequestID;
            public int* hdDlgInst;
            public uint htDlgInst;
            /// <summary>
            /// lpszUIDLLName is marshaled as a wide string and lpParams as ANSI, with dwSize giving
            /// the size of lpParams in bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszUIDLLName;
            [MarshalAs(UnmanagedType.LPStr)] public string lpParams;
            public int dwSize;
        }
    }
}
