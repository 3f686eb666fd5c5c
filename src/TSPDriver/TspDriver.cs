/*
 * Implements a telephony service provider that relays line operations through a named-pipe client
 * to a separately started helper executable, and turns that process's call events back into line
 * and call callbacks. Setup has a fixed order. TSPI_providerInit stores the completion callback,
 * builds the call table and state map, and reads device names from a JSON settings file.
 * TSPI_providerEnumDevices stores the provider handle. TSPI_lineOpen starts the helper and stores
 * the event callback and line handle. Call-control entry points look a call up in the shared
 * static call table, send a pipe command and report completion at once, while the pipe event
 * handler turns call-list updates into new-call, state and info notifications.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UC.Common;
using UC.Common.Extensibility.Pipes;
using UC.Common.Extensibility.Pipes.DTO;
using UC.Common.Extensions;
using UC.Common.Windows.Misc;
using static UC.Common.Extensibility.Pipes.SimpleTapiCalls;

namespace UcFullDriver {
    /// <summary>
    /// All state is static, so one loaded instance serves the single line this provider reports.
    /// Each entry point reads fields set by earlier setup calls rather than receiving them as
    /// arguments.
    /// </summary>
    public class TspDriver {
        /// <summary>
        /// Set by TSPI_providerInit and invoked with (requestID, 0) by every asynchronous
        /// call-control method to report success for the request ID it was given.
        /// </summary>
        private static Tapi.AsyncCompletion_Delegate FnCompletionProc;
        /// <summary>
        /// Set in TSPI_lineOpen and used for every LINE_NEWCALL, LINE_CALLSTATE, LINE_CALLINFO and
        /// LINE_CREATEDIALOGINSTANCE notification, so no call events can be raised before the line
        /// is opened.
        /// </summary>
        private static Tapi.LineEvent_Delegate  FnEventProc;

        /// <summary>
        /// The line handle passed to TSPI_lineOpen, given as the first argument of call-related
        /// events so they are routed to this line.
        /// </summary>
        private static IntPtr HtLine;
        /// <summary>
        /// Provider handle stored by TSPI_providerEnumDevices; MakeCallThroughUi addresses dialog
        /// creation to it rather than to the line.
        /// </summary>
        private static IntPtr HProvider;
        /// <summary>
        /// Serializes log appends, because entry points, pipe event callbacks and the thread-pool
        /// work item in MakeCallAsync can all write to the same file at once.
        /// </summary>
        static object fileLock = new object();
        /// <summary>
        /// Set when TSPI_lineOpen cannot start the helper; TSPI_lineGetDevCaps then appends it to
        /// the reported line name so the failure shows in the device list.
        /// </summary>
        private static string error = null;
        /// <summary>
        /// Written as the driver line handle by TSPI_lineOpen when starting the helper throws an
        /// unexpected exception.
        /// </summary>
        private const int processError = -999;

        /// <summary>
        /// Created only after the helper process has started, holding its handle; disposed together
        /// with the pipe client in TSPI_lineClose.
        /// </summary>
        private static Job _job;
        /// <summary>
        /// Pipe connection to the helper process, created in InitSimpleClient; call-control methods
        /// send commands through it and its Event delivers call updates.
        /// </summary>
        private static SimplePipesClient _simpleClient;

        /// <summary>
        /// Device number, name and endpoint name from the settings file, read in TSPI_providerInit;
        /// the number and name get fallbacks there when missing, and all three are later copied
        /// into capability structures.
        /// </summary>
        private static string DeviceTel;
        private static string DeviceName;
        private static string ProviderName;
        /// <summary>
        /// Filled by SimpleClientOnEvent when the helper answers a make-call request with a URL,
        /// and read by TSPI_lineMakeCall after its wait on MakeCallEvent.
        /// </summary>
        private static string MakeCallUrl = null;
        /// <summary>
        /// Manual-reset event that TSPI_lineMakeCall resets before each request and the pipe event
        /// handler sets when a URL response arrives.
        /// </summary>
        private static ManualResetEvent MakeCallEvent = new ManualResetEvent(false);

        /// <summary>
        /// Runs before any static member is used, so the resolve handler is in place before the
        /// first entry point needs a dependency assembly.
        /// </summary>
        static TspDriver() {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainOnAssemblyResolve;
        }

        /// <summary>
        /// Resolves dependency assemblies from the registered install directory. The requested name
        /// is cut at its first comma, so "Newtonsoft.Json, Culture=neutral" becomes
        /// "Newtonsoft.Json.dll" there. Returning null lets normal resolution failure proceed when
        /// the file is absent.
        /// </summary>
        private static Assembly CurrentDomainOnAssemblyResolve(object sender, ResolveEventArgs args) {
            string resourceName = args.Name.Split(new char[]{','}, 2)[0] + ".dll";
            string loadPath = Path.Combine(GetInstalledDirectory(), resourceName);

            if (File.Exists(loadPath)) {
                return Assembly.LoadFile(loadPath);
            }
            return null;
        }

        /// <summary>
        /// Appends a timestamped line to a log file in the temp folder, under fileLock so
        /// concurrent writers do not interleave.
        /// </summary>
        private static void DebugOutput(string v) {
            lock (fileLock) {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "ucfull.log"), DateTime.Now.ToString() + ": " + v + " \r");
            }
        }

        /// <summary>
        /// Table of known calls, keyed by the driver-side call handle and also holding the single
        /// pending outgoing call; created in TSPI_providerInit.
        /// </summary>
        static SimpleTapiCalls _tapiCalls;
        /// <summary>
        /// Maps helper call states to line call-state constants; filled in TSPI_providerInit and
        /// read through TapiCallState.
        /// </summary>
        private static Dictionary<CallState, int> CallStateToIntMap;
        /// <summary>
        /// Logs the message with the code in hexadecimal and returns the same code, so callers can
        /// log and return an error in one statement.
        /// </summary>
        private static int ErrorOutput(string v, int ret) {
            lock (fileLock) {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "ucfull.log"), DateTime.Now.ToString() + ": Error: " + v + " = " + ret.ToString("X") +  " \r");
                return ret;
            }
        }

        /// <summary>
        /// Reports success without contacting the helper or checking the call handle.
        /// </summary>
        public static unsafe int TSPI_lineAccept(uint dwRequestID, uint* hCall, void* lpsUserUserInfo, uint dwSize) {
            DebugOutput($"#TSPI_lineAccept({(uint)hCall})");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_lineAddToConference(uint dwRequestID, uint* hConfCall, uint* hConsultCall) {
            DebugOutput("#TSPI_lineAddToConference()");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        /// <summary>
        /// Looks the call up by the handle's numeric value (the pointer is never dereferenced),
        /// asks the helper to answer it by its helper-side Id, then reports the request complete
        /// with result 0 at once, without waiting for the helper to confirm.
        /// </summary>
        public static unsafe int TSPI_lineAnswer(uint dwRequestID, uint* hCall, void* lpsUserUserInfo, uint dwSize) {
            DebugOutput($"+TSPI_lineAnswer({(uint)hCall})");
            
            // A null result from the table means the handle is unknown; it is rejected before any
            // pipe command or completion callback.
            var call = _tapiCalls[(int)hCall];
            if (call == null) {
                return ErrorOutput("-TSPI_lineAnswer(CallNotFound)", (int) Tapi.TapiError.LINEERR_INVALCALLHANDLE);
            }
            _simpleClient.Answer(call.Dto.Id);
                    
            FnCompletionProc(dwRequestID, 0);
            DebugOutput("-TSPI_lineAnswer()");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Same lookup, command and immediate-completion pattern as TSPI_lineAnswer, passing the
        /// destination string unchanged to the helper's blind transfer.
        /// </summary>
        public static unsafe int TSPI_lineBlindTransfer(uint dwRequestID, uint* hCall, [MarshalAs(UnmanagedType.LPWStr)] string lpszDestAddress, uint dwCountryCode) {
            DebugOutput($"+TSPI_lineBlindTransfer({(uint)hCall})");
            
            var call = _tapiCalls[(int)hCall];
            if (call == null) {
                return ErrorOutput("-TSPI_lineBlindTransfer(CallNotFound)", (int) Tapi.TapiError.LINEERR_INVALCALLHANDLE);
            }
            _simpleClient.TransferBlind(call.Dto.Id, lpszDestAddress);
                    
            FnCompletionProc(dwRequestID, 0);
            
            
            DebugOutput("-TSPI_lineBlindTransfer()");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Disposes the pipe client and the job created by InitSimpleClient. The null-conditional
        /// calls cover a line whose open failed before those objects were created.
        /// </summary>
        public static unsafe int TSPI_lineClose(uint* hLine) {
            _simpleClient?.Dispose();
            _job?.Dispose();
            DebugOutput($"#TSPI_lineClose({(uint)hLine})");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Drops the call from the table, after which any further request on that handle fails with
        /// LINEERR_INVALCALLHANDLE.
        /// </summary>
        public static unsafe int TSPI_lineCloseCall(uint* hdCall) {
            DebugOutput($"+TSPI_lineCloseCall({(uint)hdCall})");
            _tapiCalls.Remove((int)hdCall);
            DebugOutput("-TSPI_lineCloseCall()");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_lineCompleteCall(uint dwRequestID, uint* hCall, void* lpdwCompletionID, uint dwCompletionMode, uint dwMessageID) {
            DebugOutput($"#TSPI_lineCompleteCall({(uint)hCall})");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        /// <summary>
        /// Completes a consultation transfer by looking up the consultation call, not the original
        /// call, and sending that call's helper Id. The conference handle and transfer mode are
        /// only logged.
        /// </summary>
        public static unsafe int TSPI_lineCompleteTransfer(uint dwRequestID, uint* hCall, uint* hConsultCall, uint* lphConfCall, uint dwTransferMode) {
            DebugOutput($"+TSPI_lineCompleteTransfer({(uint)hCall}, {(uint)hConsultCall}, {dwTransferMode})");

            var call = _tapiCalls[(int)hConsultCall];
            if (call == null) {
                return ErrorOutput("-TSPI_lineCompleteTransfer(CallNotFound)", (int) Tapi.TapiError.LINEERR_INVALCALLHANDLE);
            }

            _simpleClient.TransferComplete(call.Dto.Id);
                    
            FnCompletionProc(dwRequestID, 0);

            DebugOutput("-TSPI_lineCompleteTransfer()");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_lineConditionalMediaDetection(uint* hdLine, uint dwMediaModes, void* lpCallParams) {
            DebugOutput($"#TSPI_lineConditionalMediaDetection({(uint)hdLine}, {dwMediaModes})");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        public static unsafe int TSPI_lineDevSpecific(uint dwRequestID, uint* hLine, uint dwAddressID, uint* hCall, void* lpParams, uint dwSize) {
            DebugOutput($"#TSPI_lineDevSpecific()");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        public static unsafe int TSPI_lineDial(uint dwRequestID, uint* hCall, [MarshalAs(UnmanagedType.LPWStr)] string lpszDestAddress, uint dwCountryCode) {
            DebugOutput($"#TSPI_lineDial({(uint)hCall}, {lpszDestAddress})");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        /// <summary>
        /// Hangs the call up through the helper and completes at once. The call stays in the table
        /// until the helper reports it gone or TSPI_lineCloseCall removes it.
        /// </summary>
        public static unsafe int TSPI_lineDrop(uint dwRequestID, uint* hCall, void* lpsUserUserInfo, uint dwSize) {
            DebugOutput($"+TSPI_lineDrop({(uint)hCall})");
            
            var call = _tapiCalls[(int)hCall];
            if (call == null) {
                return ErrorOutput("-TSPI_lineDrop(CallNotFound)", (int) Tapi.TapiError.LINEERR_INVALCALLHANDLE);
            }
            _simpleClient.Hangup(call.Dto.Id);
                    
            FnCompletionProc(dwRequestID, 0);
            
            DebugOutput("-TSPI_lineDrop()");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_lineForward(uint dwRequestID, uint* hLine, uint bAllAddresses, uint dwAddressID, void* lpForwardList, uint dwNumRingsNoAnswer, void* lphConsultCall, void* lpCallParams) {
            DebugOutput($"#TSPI_lineForward()");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        public static unsafe int TSPI_lineGenerateDigits(uint* hCall, uint dwEndToEndID, uint dwDigitMode, [MarshalAs(UnmanagedType.LPWStr)] string lpszDigits, uint dwDuration) {
            DebugOutput($"#TSPI_lineGenerateDigits({(uint)hCall}, {lpszDigits})");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        /// <summary>
        /// Fills the caller's LINEADDRESSCAPS in place. It first reads dwTotalSize from offset 0.
        /// If the managed structure is larger, it writes the required size into the dwNeededSize
        /// slot at offset 4 and returns success, so the caller can retry with a bigger buffer.
        /// </summary>
        public static unsafe int TSPI_lineGetAddressCaps(uint dwDeviceID, uint dwAddressID, uint dwAPIVersion, uint dwExtVersion, void* lpAddressCaps) {
            DebugOutput($"+TSPI_lineGetAddressCaps({dwDeviceID}, {dwAddressID})");
            int UsedSize = 0;
            int OffsetSize = 0;

            IntPtr lp = new IntPtr(lpAddressCaps);
            int dwTotalSize = Marshal.ReadInt32(lp);
            // The whole caller buffer is copied into the managed structure first, so fields this
            // method does not set keep whatever the caller sent.
            Tapi.LINEADDRESSCAPS Caps = (Tapi.LINEADDRESSCAPS)Marshal.PtrToStructure(lp, typeof(Tapi.LINEADDRESSCAPS));
            int FullSize = Marshal.SizeOf(Caps);
            if (FullSize > dwTotalSize) {
                Marshal.WriteInt32(lp, 4, FullSize);
                DebugOutput($"-TSPI_lineGetAddressCaps(NeededSize:{FullSize}/{dwTotalSize})");
                return Tapi.cSuccess;
            }
            Caps.dwAddressSharing = (uint)Tapi.AddressSharing.LINEADDRESSSHARING_PRIVATE;
            Caps.dwCallInfoStates = (uint)(Tapi.CallInfoState.LINECALLINFOSTATE_APPSPECIFIC |
                                           Tapi.CallInfoState.LINECALLINFOSTATE_CALLEDID |
                                           Tapi.CallInfoState.LINECALLINFOSTATE_CALLERID |
                                           Tapi.CallInfoState.LINECALLINFOSTATE_CALLID |
                                           Tapi.CallInfoState.LINECALLINFOSTATE_MEDIAMODE |
                                           Tapi.CallInfoState.LINECALLINFOSTATE_NUMMONITORS |
                                           Tapi.CallInfoState.LINECALLINFOSTATE_NUMOWNERDECR |
                                           Tapi.CallInfoState.LINECALLINFOSTATE_NUMOWNERINCR);
            Caps.dwCallerIDFlags = Tapi.cIDFlags;
            Caps.dwCalledIDFlags = Tapi.cIDFlags;
            Caps.dwCallStates = (uint)(Tapi.CallState.LINECALLSTATE_CONNECTED |
                                       Tapi.CallState.LINECALLSTATE_DIALING |
                                       Tapi.CallState.LINECALLSTATE_DIALTONE |
                                       Tapi.CallState.LINECALLSTATE_IDLE |
                                       Tapi.CallState.LINECALLSTATE_OFFERING |
                                       Tapi.CallState.LINECALLSTATE_ACCEPTED |
                                       Tapi.CallState.LINECALLSTATE_DISCONNECTED |
                                       Tapi.CallState.LINECALLSTATE_UNKNOWN |
                                       Tapi.CallState.LINECALLSTATE_PROCEEDING);

            Caps.dwDisconnectModes = (uint)(
                Tapi.DisconnectMode.LINEDISCONNECTMODE_NORMAL
                | Tapi.DisconnectMode.LINEDISCONNECTMODE_BUSY
                | Tapi.DisconnectMode.LINEDISCONNECTMODE_BLOCKED);
            
            // Fixed limits advertised to applications, independent of what the helper actually
            // supports.
            Caps.dwMaxNumActiveCalls = 10;
            Caps.dwMaxNumOnHoldCalls = 10;
            Caps.dwMaxNumOnHoldPendingCalls = 1;
            Caps.dwMaxNumConference = 1;
            Caps.dwAddrCapFlags = (uint)(Tapi.AddressCapFlags.LINEADDRCAPFLAGS_DIALED | Tapi.AddressCapFlags.LINEADDRCAPFLAGS_ORIGOFFHOOK);
            Caps.dwCallFeatures = (uint)(
                Tapi.CallFeature.LINECALLFEATURE_ANSWER
                | Tapi.CallFeature.LINECALLFEATURE_BLINDTRANSFER
                | Tapi.CallFeature.LINECALLFEATURE_COMPLETETRANSF
                | Tapi.CallFeature.LINECALLFEATURE_DIAL
                | Tapi.CallFeature.LINECALLFEATURE_DROP
                | Tapi.CallFeature.LINECALLFEATURE_GENERATEDIGITS
                | Tapi.CallFeature.LINECALLFEATURE_HOLD
                | Tapi.CallFeature.LINECALLFEATURE_MONITORDIGITS
                | Tapi.CallFeature.LINECALLFEATURE_REDIRECT
                | Tapi.CallFeature.LINECALLFEATURE_SETUPCONF
                | Tapi.CallFeature.LINECALLFEATURE_SETUPTRANSFER
                | Tapi.CallFeature.LINECALLFEATURE_SWAPHOLD
                | Tapi.CallFeature.LINECALLFEATURE_UNHOLD);
            Caps.dwAddressFeatures = (uint)(Tapi.AddressFeature.LINEADDRFEATURE_FORWARD | Tapi.AddressFeature.LINEADDRFEATURE_MAKECALL | Tapi.AddressFeature.LINEADDRFEATURE_PICKUP);
            
            // The device number is appended to the variable part only when the buffer exceeds this
            // size. Otherwise dwAddressOffset and dwAddressSize keep the values copied in from the
            // caller.
            if (dwTotalSize > 252) {
                // AddNextData returns the string's position inside Data, so the fixed header size
                // is added to get an offset from the start of the structure; OffsetSize receives
                // the string's byte length.
                Caps.dwAddressOffset = (int)Tapi.cLineAddressCaps + AddNextData(ref Caps.Data, ref UsedSize, ref OffsetSize, DeviceTel);
                Caps.dwAddressSize = OffsetSize;
            }
            // Used and needed sizes are the fixed header plus the bytes appended by AddNextData,
            // e.g. one 4-character number gives 10 bytes of UTF-16 with its terminator added to
            // the header size.
            Caps.dwUsedSize = (int)Tapi.cLineAddressCaps + UsedSize;
            Caps.dwNeededSize = Caps.dwUsedSize;

            Marshal.StructureToPtr(Caps, new IntPtr(lpAddressCaps), false);

            DebugOutput("-TSPI_lineGetAddressCaps("+Caps.SerializeToJson(Formatting.None)+")");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_lineGetAddressID(uint* hdLine, uint* lpdwAddressID, uint dwAddressMode, void* lpsAddress, uint dwSize) {
            DebugOutput($"#TSPI_lineGetAddressID({(uint)hdLine})");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        /// <summary>
        /// Reports address status with no active or held calls and a fixed feature set, using the
        /// same size check and in-place fill as the capability queries.
        /// </summary>
        public static unsafe int TSPI_lineGetAddressStatus(uint* hLine, uint dwAddressID, void* lpAddressStatus) {
            DebugOutput($"+TSPI_lineGetAddressStatus({(uint)hLine}, {dwAddressID})");
            IntPtr lp = new IntPtr(lpAddressStatus);
            int dwTotalSize = Marshal.ReadInt32(lp);
            Tapi.LINEADDRESSSTATUS Status = (Tapi.LINEADDRESSSTATUS)Marshal.PtrToStructure(lp, typeof(Tapi.LINEADDRESSSTATUS));
            int FullSize = Marshal.SizeOf(Status);
            if (FullSize > dwTotalSize) {
                Marshal.WriteInt32(lp, 4, FullSize);
                DebugOutput($"-TSPI_lineGetAddressStatus(NeededSize:{FullSize}/{dwTotalSize})");
                return Tapi.cSuccess;
            }
            string Divert = "";
            bool bDiverted = false;

            Status.dwNumActiveCalls = 0;
            Status.dwNumOnHoldCalls = 0;
            Status.dwAddressFeatures = (uint)(Tapi.AddressFeature.LINEADDRFEATURE_FORWARD | Tapi.AddressFeature.LINEADDRFEATURE_MAKECALL | Tapi.AddressFeature.LINEADDRFEATURE_PICKUP);
            Status.dwUsedSize = (int)Tapi.cLineAddressStatus;
            Status.dwNeededSize = Status.dwUsedSize;
            if (Divert.Length > 0) {
                Status.dwForwardNumEntries = 1;
                Status.dwForwardSize = (int)Tapi.cLineForward;
                Status.dwForwardOffset = (int)Tapi.cLineAddressStatus;
                Status.dwForwardMode = Tapi.cForwardModeEither;
            }
            if (bDiverted) {
                Status.dwForwardNumEntries = 1;
                Status.dwForwardSize = (int)Tapi.cLineForward;
                Status.dwForwardOffset = (int)Tapi.cLineAddressStatus;
                Status.dwForwardMode = Tapi.cForwardModeEither;
            }
            // dwTotalSize is written back as read, so copying the structure back does not change
            // the size the caller allocated.
            Status.dwUsedSize = (int)Tapi.cLineAddressStatus;
            Status.dwNeededSize = Status.dwUsedSize;
            Status.dwTotalSize = dwTotalSize;
            Marshal.StructureToPtr(Status, new IntPtr(lpAddressStatus), false);
            DebugOutput("-TSPI_lineGetAddressStatus("+Status.SerializeToJson(Formatting.None)+")");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_lineGetCallAddressID(uint* hdCall, uint* lpdwAddressID) {
            DebugOutput($"#TSPI_lineGetCallAddressID()");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        /// <summary>
        /// Returns caller and called identity for a known call, or for the pending outgoing call
        /// while TSPI_lineMakeCall's request is still open. A handle equal to PendingCallId is
        /// resolved through GetPendingCall with the system handle, because that call is not yet an
        /// ordinary table entry.
        /// </summary>
        public static unsafe int TSPI_lineGetCallInfo(uint* hCall, void* lpCallInfo) {
            DebugOutput($"+TSPI_lineGetCallInfo({(uint)hCall})");
            var call = _tapiCalls[(int)hCall];
            if ((int)hCall == _tapiCalls.PendingCallId) {
                call = _tapiCalls.GetPendingCall((int)hCall, _tapiCalls.PendingSystemId);
            } 
            if (call == null) {
                return ErrorOutput("-TSPI_lineGetCallInfo(CallNotFound)", (int) Tapi.TapiError.LINEERR_INVALCALLHANDLE);
            }

            // UsedSize is the running end of the string area and OffsetSize receives each string's
            // length, so the four strings land back to back in Data in this order.
            int OffsetSize = 0;
            int UsedSize = 0;
            IntPtr lp = new IntPtr(lpCallInfo);
            int dwTotalSize = Marshal.ReadInt32(lp);
            Tapi.LINECALLINFO Info = (Tapi.LINECALLINFO)Marshal.PtrToStructure(lp, typeof(Tapi.LINECALLINFO));
            int FullSize = Marshal.SizeOf(Info);
            if (FullSize > dwTotalSize) {
                Marshal.WriteInt32(lp, 4, FullSize);
                DebugOutput($"-TSPI_lineGetCallInfo(NeededSize:{FullSize}/{dwTotalSize})");
                return Tapi.cSuccess;
            }

            Info.dwCallerIDFlags = Tapi.cIDFlags;
            // An empty or null number yields offset 0 inside Data and size 0, so the field then
            // points at the end of the fixed header with zero length.
            Info.dwCallerIDOffset = (int)(Tapi.cLineCallInfo + AddNextData(ref Info.Data, ref UsedSize, ref OffsetSize, call.Dto.CallerTel));
            Info.dwCallerIDSize = OffsetSize;
            Info.dwCallerIDNameOffset = (int)(Tapi.cLineCallInfo + AddNextData(ref Info.Data, ref UsedSize, ref OffsetSize, call.Dto.CallerName));
            Info.dwCallerIDNameSize = OffsetSize;

            Info.dwCalledIDFlags = Tapi.cIDFlags;
            Info.dwCalledIDOffset = (int)(Tapi.cLineCallInfo + AddNextData(ref Info.Data, ref UsedSize, ref OffsetSize, call.Dto.CalledTel));
            Info.dwCalledIDSize = OffsetSize;
            Info.dwCalledIDNameOffset = (int)(Tapi.cLineCallInfo + AddNextData(ref Info.Data, ref UsedSize, ref OffsetSize, call.Dto.CalledName));
            Info.dwCalledIDNameSize = OffsetSize;

            Info.dwCallStates =
                (uint) Tapi.CallState.LINECALLSTATE_OFFERING | (uint) Tapi.CallState.LINECALLSTATE_DIALTONE | 
                (uint) Tapi.CallState.LINECALLSTATE_DIALING | (uint) Tapi.CallState.LINECALLSTATE_RINGBACK |
                (uint) Tapi.CallState.LINECALLSTATE_BUSY | (uint) Tapi.CallState.LINECALLSTATE_CONNECTED | 
                (uint) Tapi.CallState.LINECALLSTATE_ONHOLD | (uint) Tapi.CallState.LINECALLSTATE_CONFERENCED |
                (uint) Tapi.CallState.LINECALLSTATE_ONHOLDPENDTRANSFER | (uint) Tapi.CallState.LINECALLSTATE_DISCONNECTED;
            
            // The origin combines the direction mapping from TapiCallDirection with the
            // LINECALLPARAMFLAGS_BLOCKID value.
            Info.dwOrigin = TapiCallDirection(call.Dto.Direction) + (int)Tapi.CallParameterFlags.LINECALLPARAMFLAGS_BLOCKID;
            // The driver-side id is reported as the call id, which is also the key the table is
            // indexed by.
            Info.dwCallID = call.MyTapiId;
            Info.dwMediaMode = (uint) Tapi.MediaMode.LINEMEDIAMODE_INTERACTIVEVOICE;
            Info.dwLineDeviceID = 0;
            Info.dwBearerMode = (uint)Tapi.BearerMode.LINEBEARERMODE_VOICE;
            Info.dwReason = (uint) Tapi.CallReason.DIRECT;
            // dwNeededSize counts every appended string, while dwUsedSize is clamped to the
            // caller's total so it never claims more than the buffer holds.
            Info.dwNeededSize = (int)(Tapi.cLineCallInfo + UsedSize);
            Info.dwUsedSize = Math.Min(dwTotalSize, Info.dwNeededSize);
            Marshal.StructureToPtr(Info, new IntPtr(lpCallInfo), false);
            
            
            DebugOutput("-TSPI_lineGetCallInfo("+Info.SerializeToJson(Formatting.None)+")");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Reports the current state and the features currently allowed for the call. Both are
        /// taken from the helper's latest call data through TapiCallState and TapiCallFeatures, so
        /// they change as pipe updates arrive.
        /// </summary>
        public static unsafe int TSPI_lineGetCallStatus(uint* hCall, void* lpCallStatus) {
            DebugOutput($"+TSPI_lineGetCallStatus({(uint)hCall})");
            var call = _tapiCalls[(int)hCall];
            if (call == null) {
                return ErrorOutput("-TSPI_lineGetCallStatus(CallNotFound)", (int) Tapi.TapiError.LINEERR_INVALCALLHANDLE);
            }

            IntPtr lp = new IntPtr(lpCallStatus);
            int dwTotalSize = Marshal.ReadInt32(lp);
            Tapi.LINECALLSTATUS Status = (Tapi.LINECALLSTATUS)Marshal.PtrToStructure(lp, typeof(Tapi.LINECALLSTATUS));
            int FullSize = Marshal.SizeOf(Status);
            if (FullSize > dwTotalSize) {
                Marshal.WriteInt32(lp, 4, FullSize);
                DebugOutput($"-TSPI_lineGetCallStatus(NeededSize:{FullSize}/{dwTotalSize})");
                return Tapi.cSuccess;
            }
            Status.dwCallPrivilege = (int)(Tapi.CallPrivilege.LINECALLPRIVILEGE_MONITOR | Tapi.CallPrivilege.LINECALLPRIVILEGE_OWNER);
            Status.dwCallState = TapiCallState(call.Dto.CallState);
            // Features come from the helper's CallActions flags rather than the fixed set in
            // TSPI_lineGetAddressCaps, so a call only advertises what the helper says it can do
            // right now.
            Status.dwCallFeatures = TapiCallFeatures(call.Dto.CallActions);
            Status.dwCallStateMode = (uint) Tapi.CallStateMode.LINECALLSTATEMODE_IDLE;
            Status.dwUsedSize = (int)Tapi.cLineCallStatus;
            Status.dwNeededSize = Status.dwUsedSize;
            Status.dwTotalSize = dwTotalSize;
            Marshal.StructureToPtr(Status, new IntPtr(lpCallStatus), false);
            
            DebugOutput("-TSPI_lineGetCallStatus("+Status.SerializeToJson(Formatting.None)+")");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Builds the line's device capabilities. The display name comes from the registry with a
        /// fixed fallback, and the line name carries any startup error. Strings are appended only
        /// when the caller's buffer is larger than the fixed header.
        /// </summary>
        public static unsafe int TSPI_lineGetDevCaps(uint dwDeviceID, uint dwAPIVersion, uint dwExtVersion, void* lpLineDevCaps) {
            DebugOutput($"+TSPI_lineGetDevCaps({dwDeviceID})");
            int OffsetSize = 0;
            int UsedSize = 0;
            
            // Registry.GetValue returns the default "" when the value is missing and null when the
            // key is missing; both cases fall back to the fixed name below.
            var wellKnownAppName = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Integrator Tapi Driver", @"DisplayName", "");
            string Name = DeviceName;
            
            IntPtr lp = new IntPtr(lpLineDevCaps);
            Tapi.LINEDEVCAPS Caps = (Tapi.LINEDEVCAPS)Marshal.PtrToStructure(lp, typeof(Tapi.LINEDEVCAPS));
            int dwTotalSize = Caps.dwTotalSize;
            if (string.IsNullOrEmpty(wellKnownAppName)) {
                wellKnownAppName = "Integrator Tapi Driver";
            }
            // With a startup failure the name becomes, for example, "Device not configured: Client
            // has exited: 3", making the helper's exit code visible wherever the line name is
            // shown.
            if (!error.IsNullOrEmpty()) {
                Name = $"{Name}: {error}";
            }

            int FullSize = Marshal.SizeOf(Caps);
            if (dwTotalSize < FullSize) {
                Marshal.WriteInt32(lp, 4, FullSize);
                DebugOutput($"-TSPI_lineGetDevCaps(NeededSize:{FullSize}/{dwTotalSize})");
                return Tapi.cSuccess;
            }
            Caps.dwPermanentLineID = 0x1000001;
            Caps.dwStringFormat = (uint)(Tapi.StringFormat.STRINGFORMAT_ASCII | Tapi.StringFormat.STRINGFORMAT_UNICODE);
            Caps.dwAddressModes = (uint)(Tapi.AddressModes.LINEADDRESSMODE_ADDRESSID | Tapi.AddressModes.LINEADDRESSMODE_DIALABLEADDR);
            Caps.dwBearerModes = (uint)( Tapi.BearerMode.LINEBEARERMODE_VOICE);
            Caps.dwMediaModes = (uint)( Tapi.MediaMode.LINEMEDIAMODE_INTERACTIVEVOICE );
            Caps.dwNumAddresses = 1;
            Caps.dwDevCapFlags = 0;

            // Four active calls is advertised here, while TSPI_lineGetAddressCaps reports ten for
            // the address; both are fixed values.
            Caps.dwMaxNumActiveCalls = 4;
            Caps.dwRingModes = 1;
            Caps.dwLineStates = (uint)(Tapi.LineState.LINEDEVSTATE_OPEN | Tapi.LineState.LINEDEVSTATE_CLOSE | Tapi.LineState.LINEDEVSTATE_REINIT | Tapi.LineState.LINEDEVSTATE_TRANSLATECHANGE);
            
            Caps.dwLineFeatures = (uint)(
                Tapi.LineFeature.LINEFEATURE_MAKECALL
            );
            
            if (dwTotalSize > Tapi.cLineDevCaps) {
                DebugOutput("TSPI_lineGetDevCaps:Adding additional data");
                // The three strings go into Data in order (line name, provider info, switch info),
                // each offset being the fixed header size plus the running position returned by
                // AddNextData.
                Caps.dwLineNameOffset = (int)Tapi.cLineDevCaps + AddNextData(ref Caps.Data, ref UsedSize, ref OffsetSize, Name);
                Caps.dwLineNameSize = OffsetSize;
                Caps.dwProviderInfoOffset = (int)Tapi.cLineDevCaps + AddNextData(ref Caps.Data, ref UsedSize, ref OffsetSize, wellKnownAppName);
                Caps.dwProviderInfoSize = OffsetSize;
                Caps.dwSwitchInfoOffset = (int)Tapi.cLineDevCaps + AddNextData(ref Caps.Data, ref UsedSize, ref OffsetSize, ProviderName);
                Caps.dwSwitchInfoSize = OffsetSize;
            }
            
            // Only dwUsedSize is computed here; dwNeededSize keeps the value copied in from the
            // caller's buffer.
            Caps.dwUsedSize = (int)Tapi.cLineDevCaps + UsedSize;
            DebugOutput($"TSPI_lineGetDevCaps:Used: {Caps.dwUsedSize}, Needed: {Caps.dwNeededSize}, Struct size: {Marshal.SizeOf(Caps)}");
            Marshal.StructureToPtr(Caps, new IntPtr(lpLineDevCaps), false);
            DebugOutput("-TSPI_lineGetDevCaps("+Caps.SerializeToJson(Formatting.None)+")");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_lineGetDevConfig(uint dwDeviceID, void* lpDeviceConfig, void* lpszDeviceClass) {
            DebugOutput("#TSPI_lineGetDevConfig()");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Writes an all-zero extension id into the caller's buffer.
        /// </summary>
        public static unsafe int TSPI_lineGetExtensionID(uint dwDeviceID, uint dwTSPIVersion, void* lpExtensionID) {
            DebugOutput($"+TSPI_lineGetExtensionID({dwDeviceID})");
            Tapi.lineExtensionId ExtensionID;

            ExtensionID.dwExtensionID0 = 0;
            ExtensionID.dwExtensionID1 = 0;
            ExtensionID.dwExtensionID2 = 0;
            ExtensionID.dwExtensionID3 = 0;
            Marshal.StructureToPtr(ExtensionID, (IntPtr)lpExtensionID, false);
            DebugOutput("-TSPI_lineGetExtensionID()");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Refuses every device-class query with LINEERR_NODEVICE, so no media or other device ids
        /// are exposed for the line or its calls.
        /// </summary>
        public static unsafe int TSPI_lineGetID(uint* hdLine, uint dwAddressID, uint* hdCall, uint dwSelect, void* lpDeviceID, void* lpszDeviceClass, uint* hTargetProcess ) {
            DebugOutput($"#TSPI_lineGetID({(uint)hdLine})");
            return (int)Tapi.TapiError.LINEERR_NODEVICE;
        }

        /// <summary>
        /// Reports the line as in service and connected with no calls. The counts are fixed at
        /// zero, not taken from the call table.
        /// </summary>
        public static unsafe int TSPI_lineGetLineDevStatus(uint* hLine, void* lpLineDevStatus) {
            DebugOutput($"+TSPI_lineGetLineDevStatus({(uint)hLine})");
            IntPtr lp = new IntPtr(lpLineDevStatus);
            int dwTotalSize = Marshal.ReadInt32(lp);
            Tapi.LINEDEVSTATUS LineDev = (Tapi.LINEDEVSTATUS)Marshal.PtrToStructure(lp, typeof(Tapi.LINEDEVSTATUS));
            int FullSize = Marshal.SizeOf(LineDev);
            if (dwTotalSize < FullSize) {
                Marshal.WriteInt32(lp, 4, FullSize);
                DebugOutput($"-TSPI_lineGetLineDevStatus(NeededSize:{FullSize}/{dwTotalSize})");
                return Tapi.cSuccess;
            }

            LineDev.dwOpenMediaModes = (uint)Tapi.MediaMode.LINEMEDIAMODE_INTERACTIVEVOICE;
            LineDev.dwNumActiveCalls = 0;
            LineDev.dwNumOnHoldCalls = 0;
            LineDev.dwLineFeatures = (uint)Tapi.LineFeature.LINEFEATURE_MAKECALL;
            // The two flag constants are added rather than OR-ed, which gives the same result as
            // long as they are distinct single bits.
            LineDev.dwDevStatusFlags = Tapi.LINEDEVSTATUSFLAGS_INSERVICE + Tapi.LINEDEVSTATUSFLAGS_CONNECTED;
            LineDev.dwUsedSize = (int)Tapi.cLineDevStatus;
            LineDev.dwNeededSize = LineDev.dwUsedSize;
            LineDev.dwTotalSize = dwTotalSize;
            Marshal.StructureToPtr(LineDev, new IntPtr(lpLineDevStatus), false);
            DebugOutput("-TSPI_lineGetLineDevStatus("+LineDev.SerializeToJson(Formatting.None)+")");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Only one address exists on the line, matching dwNumAddresses in TSPI_lineGetDevCaps.
        /// </summary>
        public static unsafe int TSPI_lineGetNumAddressIDs(uint hdLine, uint* lpdwNumAddressIDs) {
            DebugOutput($"+TSPI_lineGetNumAddressIDs({hdLine})");
            *lpdwNumAddressIDs = 1;
            DebugOutput("-TSPI_lineGetNumAddressIDs()");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Returns a single fixed dialing location. Its name is a constant, and its city code and
        /// access codes are empty strings, which AddNextData records as offset 0 and size 0.
        /// </summary>
        public static unsafe int TSPI_lineGetTranslateCaps(uint* hLineApp, uint dwAPIVersion, void* lpTranslateCaps) {
            DebugOutput($"+TSPI_lineGetTranslateCaps({(uint)hLineApp})");
            int OffsetSize = 0;
            int UsedSize = 0;
            
            
            IntPtr lp = new IntPtr(lpTranslateCaps);
            int dwTotalSize = Marshal.ReadInt32(lp);
            Tapi.LINETRANSLATECAPS Caps = (Tapi.LINETRANSLATECAPS)Marshal.PtrToStructure(lp, typeof(Tapi.LINETRANSLATECAPS));
            int FullSize = Marshal.SizeOf(Caps);
            if (dwTotalSize < FullSize) {
                Marshal.WriteInt32(lp, 4, FullSize);
                DebugOutput($"-TSPI_lineGetTranslateCaps(NeededSize:{FullSize}/{dwTotalSize})");
                return Tapi.cSuccess;
            }

            Caps.dwNumLocations = 1;
            Caps.dwNumCards = 0;
            Caps.dwCurrentLocationID = 1;
            Caps.dwPermanentLocationID = 1;
            Caps.dwLocationNameOffset = (int)Tapi.cLineTranslateCaps + AddNextData(ref Caps.Data, ref UsedSize, ref OffsetSize, "My location");
            Caps.dwLocationNameSize = OffsetSize;
            Caps.dwCountryCode = 44;
            Caps.dwCityCodeOffset = (int)Tapi.cLineTranslateCaps + AddNextData(ref Caps.Data, ref UsedSize, ref OffsetSize, "");
            Caps.dwCityCodeSize = OffsetSize;
            Caps.dwLocalAccessCodeOffset = (int)Tapi.cLineTranslateCaps + AddNextData(ref Caps.Data, ref UsedSize, ref OffsetSize, "");
            Caps.dwLocalAccessCodeSize = OffsetSize;
            Caps.dwLongDistanceAccessCodeOffset = (int)Tapi.cLineTranslateCaps + AddNextData(ref Caps.Data, ref UsedSize, ref OffsetSize, "");
            Caps.dwLongDistanceAccessCodeSize = OffsetSize;
            Caps.dwTollPrefixListOffset = (int)Tapi.cLineTranslateCaps + AddNextData(ref Caps.Data, ref UsedSize, ref OffsetSize, "");
            Caps.dwTollPrefixListSize = OffsetSize;
            Caps.dwCountryID = 44;
            Caps.dwOptions = 0;
            Caps.dwCancelCallWaitingOffset = (int)Tapi.cLineTranslateCaps + AddNextData(ref Caps.Data, ref UsedSize, ref OffsetSize, "");
            Caps.dwCancelCallWaitingSize = OffsetSize;
            // These two location-list fields are fixed literals, not computed from the strings
            // appended above.
            Caps.dwLocationListOffset = 44;
            Caps.dwLocationListSize = 68;
            Caps.dwUsedSize = (int)Tapi.cLineTranslateCaps + UsedSize;
            Caps.dwNeededSize = Caps.dwUsedSize;
            Caps.dwTotalSize = dwTotalSize;
            Marshal.StructureToPtr(Caps, new IntPtr(lpTranslateCaps), false);
            DebugOutput("-TSPI_lineGetTranslateCaps("+Caps.SerializeToJson(Formatting.None)+")");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Places the call on hold through the helper and completes at once; the state change
        /// reaches applications later through OnCallUpdated.
        /// </summary>
        public static unsafe int TSPI_lineHold(uint dwRequestID, uint* hCall) {
            DebugOutput($"+TSPI_lineHold({(uint)hCall})");
            
            var call = _tapiCalls[(int)hCall];
            if (call == null) {
                return ErrorOutput("-TSPI_lineHold(CallNotFound)", (int) Tapi.TapiError.LINEERR_INVALCALLHANDLE);
            }

            _simpleClient.Hold(call.Dto.Id);
            
            FnCompletionProc(dwRequestID, 0);
            DebugOutput("-TSPI_lineHold()");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Starts an outgoing call. Only one make-call request may be pending, marked by
        /// PendingSystemId differing from int.MinValue. The driver handle returned to the caller
        /// comes from the call table's pending slot and stays pending until the helper reports the
        /// call or MakeCallAsync gives up.
        /// </summary>
        public static unsafe int TSPI_lineMakeCall(uint dwRequestID, uint* hLine, uint* htCall, uint* lphCall, [MarshalAs(UnmanagedType.LPWStr)] string lpszDestAddress, uint dwCountryCode, void* lpCallParams) {
            DebugOutput($"+TSPI_lineMakeCall({(uint)htCall}, {lpszDestAddress})");
            if (_tapiCalls.PendingSystemId != int.MinValue) {
                DebugOutput("-TSPI_lineMakeCall(MakeCallRequest in progress)");
                return (int)Tapi.TapiError.LINEERR_INUSE;
            }
          
            var pendingId = _tapiCalls.GetPendingId();
            // Stored before the pipe command so TSPI_lineGetCallInfo and the timeout in
            // MakeCallAsync can recognise the request by the system handle.
            _tapiCalls.PendingSystemId = (int)htCall; 

            *lphCall = (uint)pendingId;
            // A leading "T" or "P" is dropped from the destination, e.g. "T0123" is sent as
            // "0123".
            if (lpszDestAddress != null && (lpszDestAddress.StartsWith("T") 
                || lpszDestAddress.StartsWith("P")
                )) {
                lpszDestAddress = lpszDestAddress.Substring(1);
            }
            
            // Clearing the URL and resetting the event before sending keeps a response from an
            // earlier request from being taken as the answer to this one.
            MakeCallUrl = null;
            MakeCallEvent.Reset();
            
            // Requests the call through the helper; the call itself appears later in a call-list
            // update, not as a return value.
            _simpleClient.MakeCall(lpszDestAddress);
            
            // Wait for a response to see if the Integrator knows how to handle MakeCalls 
            if (MakeCallEvent.WaitOne(500) && MakeCallUrl != null) {
                // When the helper answers within 500 ms with a URL, the call is handed to a UI
                // dialog instead; without an answer the request continues as a normal pipe call.
                MakeCallThroughUi(dwRequestID, MakeCallUrl);
            }
            
            // Completion is reported before the call exists; a failed attempt shows up only as the
            // IDLE state sent by MakeCallAsync.
            FnCompletionProc(dwRequestID, 0);
            
            // Wait for a while to see if the call appears 
            ThreadPool.UnsafeQueueUserWorkItem(MakeCallAsync, new object[]{dwRequestID, (int)htCall, lpszDestAddress});
            
            DebugOutput("-TSPI_lineMakeCall()");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Timeout for a pending make-call. After five seconds, if the pending system handle still
        /// equals the one this work item was queued with, no call has claimed it. The pending
        /// markers are then cleared, which allows the next TSPI_lineMakeCall, and the call is
        /// reported IDLE on that system handle.
        /// </summary>
        private static void MakeCallAsync(object state) {
            DebugOutput($"+TSPI_lineMakeCall.Thread()");
            var args = (object[]) state;
            uint dwRequestId = (uint) args[0];
            Int32 systemId = (Int32) args[1];
            // The state array is unpacked in the order TSPI_lineMakeCall built it: request id,
            // system call handle as Int32, then destination.
            string destAddress = (string) args[2];
            DebugOutput($"TSPI_lineMakeCall.Thread({dwRequestId}, {systemId}, {destAddress})");

            Thread.Sleep(5000);
            if (_tapiCalls.PendingSystemId == systemId) {
                _tapiCalls.PendingCallId = int.MinValue;
                _tapiCalls.PendingSystemId = int.MinValue;
                FnEventProc(HtLine, new IntPtr(systemId), (uint)Tapi.LineCallbackMessage.LINE_CALLSTATE, (IntPtr)Tapi.CallState.LINECALLSTATE_IDLE, 
                    IntPtr.Zero, (IntPtr)Tapi.MediaMode.LINEMEDIAMODE_INTERACTIVEVOICE);
            } 
            DebugOutput($"-TSPI_lineMakeCall.Thread()");
        }

        /// <summary>
        /// Asks the telephony service to open a dialog from this assembly's UI side with the URL as
        /// its parameters. The service later calls TUISPI_providerGenericDialog with those
        /// parameters, which starts the URL.
        /// </summary>
        private static unsafe void MakeCallThroughUi(uint dwRequestID, string url) {
            DebugOutput($"+MakeCallThroughUi({dwRequestID}, {url})");
            
            Tapi.TUISPICREATEDIALOGINSTANCEPARAMS sess = new Tapi.TUISPICREATEDIALOGINSTANCEPARAMS();
          
            // The UI DLL name is this assembly's path, the same file TSPI_providerUIIdentify
            // reports.
            string UIDLLName = Assembly.GetExecutingAssembly().Location;
            sess.dwRequestID = dwRequestID;
            sess.hdDlgInst = (int*) 101;
            sess.lpszUIDLLName = UIDLLName;
            sess.lpParams = url;
            // dwSize holds the URL's character count, which TUISPI_providerGenericDialog uses to
            // cut lpParams back to exactly the URL.
            sess.dwSize = url.Length;
            // The structure is marshalled into unmanaged memory for the callback and freed as soon
            // as FnEventProc returns.
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(sess));
            Marshal.StructureToPtr(sess, ptr, false);
            FnEventProc(HProvider,
                IntPtr.Zero,
                (uint) Tapi.LineCallbackMessage.LINE_CREATEDIALOGINSTANCE,
                ptr, IntPtr.Zero, IntPtr.Zero);
            DebugOutput("-MakeCallThroughUi:FnEventProc()");
            Marshal.FreeHGlobal(ptr);
            DebugOutput("-MakeCallThroughUi()");
        }

        private static unsafe bool SendCommandToDialog_notused(uint dwRequestID, string command) {
            Tapi.TUISPICREATEDIALOGINSTANCEPARAMS sess = new Tapi.TUISPICREATEDIALOGINSTANCEPARAMS();
            DebugOutput("+SendCommandToDialog("+command+")");
            string UIDLLName = Assembly.GetExecutingAssembly().Location;
            sess.dwRequestID = dwRequestID;
            sess.hdDlgInst = (int*) 101;
            sess.lpszUIDLLName = UIDLLName;
            sess.lpParams = command;
            sess.dwSize = command.Length;
            
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(sess));
            Marshal.StructureToPtr(sess, ptr, false);
            DebugOutput("SendCommandToDialog:FnEventProc(64)");
            DebugOutput($"SendCommandToDialog:FnEventProc({dwRequestID}, \"{command}\")");
            DebugOutput($"SendCommandToDialog:FnEventProc({HProvider}, 64, {UIDLLName}, {sess.lpszUIDLLName}, {sess.lpParams})");
            FnEventProc(HProvider,
                IntPtr.Zero,
                (uint) Tapi.LineCallbackMessage.LINE_CREATEDIALOGINSTANCE,
                ptr, IntPtr.Zero, IntPtr.Zero);

            if (UIDLLName.Contains(@"\x64\")) {
                DebugOutput("SendCommandToDialog:FnEventProc(32)");
                UIDLLName = UIDLLName.Replace(@"\x64\", @"\x86\");
                sess.lpszUIDLLName = UIDLLName;
                sess.lpParams = command;
                sess.dwSize = command.Length;
                Marshal.StructureToPtr(sess, ptr, false);
                DebugOutput($"SendCommandToDialog:FnEventProc({dwRequestID}, \"{command}\")");
                DebugOutput($"SendCommandToDialog:FnEventProc({HProvider}, 32, {UIDLLName}, {sess.lpszUIDLLName}, {sess.lpParams})");
                FnEventProc(HProvider,
                    IntPtr.Zero,
                    (uint) Tapi.LineCallbackMessage.LINE_CREATEDIALOGINSTANCE,
                    ptr, IntPtr.Zero, IntPtr.Zero);
            }
            DebugOutput($"-SendCommandToDialog:FnEventProc()");
            
            Marshal.FreeHGlobal(ptr);
            DebugOutput("-SendCommandToDialog()");
            return true;
        }

        public static unsafe int TSPI_lineMonitorDigits(uint* hCall, uint dwDigitModes) {
            DebugOutput($"#TSPI_lineMonitorDigits({(uint)hCall})");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        /// <summary>
        /// Accepts any requested version range and writes back one fixed version. It also writes a
        /// blank line and a start marker to the log, which separates sessions in the appended file.
        /// </summary>
        public static unsafe long TSPI_lineNegotiateTSPIVersion(uint dwDeviceId, uint dwLowVersion, uint dwHighVersion, int* lpdwTspiVersion) {
            
            DebugOutput("");
            DebugOutput("Log started: 1.0.0.1");
            DebugOutput($"+TSPI_lineNegotiateTSPIVersion({dwDeviceId}, {dwLowVersion}, {dwHighVersion})");
            *lpdwTspiVersion = 0x20001;
            DebugOutput($"-TSPI_lineNegotiateTSPIVersion()");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Opens the line by starting the helper. The helper's process id becomes the driver line
        /// handle. Every branch returns success, so a failed start still leaves an open line whose
        /// device name carries the error text.
        /// </summary>
        public static unsafe int TSPI_lineOpen(uint dwDeviceID, IntPtr htLine, int* lphLine, uint dwTSPIVersion, Tapi.LineEvent_Delegate lpfnEventProc) {
            DebugOutput($"+TSPI_lineOpen({dwDeviceID}, {htLine})");
           
            int pid;
            try {
                pid = InitSimpleClient();
            } catch (IntegratorExitedWithCodeException e) {
                // When the helper has exited, its exit code is used as the line handle and also
                // shown in the device name.
                pid = e.ErrorCode;                
                error = $"Client has exited: {e.ErrorCode}";
            } catch (Exception e) {
                DebugOutput($"TSPI_lineOpen-Error:{e}");
                DebugOutput("-TSPI_lineOpen()");
                pid = processError;
                error = "Client has exited";
            }

            *lphLine = pid;
            // The line handle and event callback are stored after the helper start, on both
            // success and failure paths.
            HtLine = htLine;
            FnEventProc = lpfnEventProc;

            DebugOutput("-TSPI_lineOpen()");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Creates the pipe client for the helper executable, subscribes to its events and connects
        /// on a fresh pipe name. It returns the helper's process id, or 0 when Connect leaves no
        /// process.
        /// </summary>
        private static int InitSimpleClient() {
            DebugOutput("InitSimpleClient");
            var settingsFilePath = GetConfigurationFilePath();
            DebugOutput("Path: "+settingsFilePath);
            var exeFile = GetIntegratorExe();
            _simpleClient = new SimplePipesClient {IntegratorExe = exeFile};
            DebugOutput("Exe: "+_simpleClient.IntegratorExe);
            _simpleClient.Event += SimpleClientOnEvent;

            // GUID "N" format gives 32 hex digits with no dashes, so each opened line gets its own
            // pipe name.
            _simpleClient.PipeName = Guid.NewGuid().ToString("N");
            DebugOutput("Pipe: "+_simpleClient.PipeName);
            
            _simpleClient.Connect(settingsFilePath, true, true);

            if (_simpleClient.IntegratorProcess == null) {
                DebugOutput("-InitSimpleClient");
                return 0;
            }
            DebugOutput($"Handle: {_simpleClient.IntegratorProcess?.Handle}");
            // The helper's process handle is added to a job that TSPI_lineClose disposes.
            _job = new Job();
            _job.AddProcess(_simpleClient.IntegratorProcess.Handle);
            DebugOutput("-InitSimpleClient");
            return _simpleClient.IntegratorProcess.Id;
        }

        private static string GetIntegratorExe() {
            return Path.Combine(GetInstalledDirectory(), "Integrator.exe");
        }

        /// <summary>
        /// Returns the registered install directory, or "" when the registry key or value is
        /// absent; GetValue yields null for a missing key, which the ?? turns into "".
        /// </summary>
        private static string GetInstalledDirectory() {
            return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Integrator Tapi Driver", @"InstallLocation", "") ?? "";
        }

        /// <summary>
        /// Settings live in a tapi.cfg file under the user's local application data folder.
        /// Directory creation errors are ignored, so the path is returned even when the folder
        /// cannot be created; callers then fail on their own read or write.
        /// </summary>
        private static string GetConfigurationFilePath() {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Integrator");
            try {
                Directory.CreateDirectory(folder);
            }
            catch (Exception) {
                
            }
            return Path.Combine(folder, "tapi.cfg");
        }

        /// <summary>
        /// Runs on the pipe client's event path. A call-list response is diffed against the table,
        /// and added, updated and removed calls are dispatched in that order. A make-call URL
        /// response wakes the wait in TSPI_lineMakeCall.
        /// </summary>
        private static void SimpleClientOnEvent(object sender, SimplePipesClient.EventEventArgs e) {
            if (e.Command is CallsResponseDto dto) {
                // Update returns the three change sets; with an unchanged list all are empty and
                // no events are raised.
                var result = _tapiCalls.Update(dto.Payload.Calls);
                foreach (var call in result.Added) {
                    OnCallAdded(call);
                }
                foreach (var call in result.Updated) {
                    OnCallUpdated(call);
                }
                foreach (var call in result.Removed) {
                    OnCallRemoved(call);
                }
            }

            if (e.Command is MakeCallThroughUiDto uiDto) {
               MakeCallUrl = uiDto.Payload.Url;
               MakeCallEvent.Set();
            }
        }

        /// <summary>
        /// Announces a new call with LINE_NEWCALL, passing the driver id and a 4-byte buffer into
        /// which the service writes its own handle for the call. That handle is stored as
        /// SystemTapiId and used for every later event on the call. The call is then marked fully
        /// changed so OnCallUpdated sends its first state and info.
        /// </summary>
        private static void OnCallAdded(Call call) {
            DebugOutput($"Added: {call.MyTapiId}: {call.Dto.Id} : {call.SerializeToJson(Formatting.None)}");
            IntPtr hCall = Marshal.AllocHGlobal(4);
            FnEventProc(
                HtLine,
                IntPtr.Zero,
                (uint)Tapi.LineCallbackMessage.LINE_NEWCALL,
                new IntPtr(call.MyTapiId),
                hCall,             // dwParam2
                IntPtr.Zero);     // dwParam3
            call.SystemTapiId = Marshal.ReadInt32(hCall);  
            Marshal.FreeHGlobal(hCall);
            // The call is stored again after SystemTapiId is filled, so later lookups by driver id
            // see the system handle.
            _tapiCalls.Update(call);            
            call.Changes = CallChange.LINECALLINFO | CallChange.LINECALLSTATUS | CallChange.State;
            OnCallUpdated(call);
        }

        /// <summary>
        /// Turns a call's change flags and state difference into events. A state event is sent only
        /// when the helper state differs from LastCallState and maps to a known line state. Info
        /// flags are combined into one LINE_CALLINFO event sent after any state events.
        /// </summary>
        private static void OnCallUpdated(Call call) {
            DebugOutput($"Updated: {call.MyTapiId}: {call.Dto.Id} : {call.SerializeToJson(Formatting.None)}");
            var dwParam2 = 0;
            // Each change flag sets one info bit: LINECALLINFO sets CALLERID, LINECALLSTATUS sets
            // CALLEDID, and State sets ORIGIN, so a new call gets all three bits in a single
            // event.
            if ((call.Changes & CallChange.LINECALLINFO) != 0) {
                dwParam2 |= (int)Tapi.CallInfoState.LINECALLINFOSTATE_CALLERID;
            }

            if ((call.Changes & CallChange.LINECALLSTATUS) != 0) {
                dwParam2 |= (int)Tapi.CallInfoState.LINECALLINFOSTATE_CALLEDID;
            }

            if ((call.Changes & CallChange.State) != 0) {
                dwParam2 |= (int)Tapi.CallInfoState.LINECALLINFOSTATE_ORIGIN;
            }

            if (call.Dto.CallState != call.LastCallState) {
                var state = TapiCallState(call.Dto.CallState);
                // States missing from CallStateToIntMap, such as NONE, map to UNKNOWN and produce
                // no state event at all.
                if (state != (int) Tapi.CallState.LINECALLSTATE_UNKNOWN) {
                    // A call jumping from NONE straight to DIALING gets a DIALTONE event first, so
                    // applications see DIALTONE then DIALING.
                    if (state == (int) Tapi.CallState.LINECALLSTATE_DIALING && 
                        call.LastCallState == CallState.NONE) {
                        // Send dial tone event first
                        FnEventProc(HtLine, new IntPtr(call.SystemTapiId), (uint) Tapi.LineCallbackMessage.LINE_CALLSTATE, 
                            (IntPtr)Tapi.CallState.LINECALLSTATE_DIALTONE, IntPtr.Zero, (IntPtr)Tapi.MediaMode.LINEMEDIAMODE_INTERACTIVEVOICE);
                    }
                        
                    // A call jumping from DIALING straight to CONNECTED gets a RINGBACK event
                    // first, giving DIALING, RINGBACK, CONNECTED.
                    if (state == (int) Tapi.CallState.LINECALLSTATE_CONNECTED &&
                        call.LastCallState == CallState.DIALING) {
                        // Send ringback event first
                        FnEventProc(HtLine, new IntPtr(call.SystemTapiId), (uint) Tapi.LineCallbackMessage.LINE_CALLSTATE, 
                            (IntPtr)Tapi.CallState.LINECALLSTATE_RINGBACK, IntPtr.Zero, (IntPtr)Tapi.MediaMode.LINEMEDIAMODE_INTERACTIVEVOICE);
                    }
                        
                    FnEventProc(HtLine, new IntPtr(call.SystemTapiId), (uint) Tapi.LineCallbackMessage.LINE_CALLSTATE, 
                        (IntPtr)state, IntPtr.Zero, (IntPtr)Tapi.MediaMode.LINEMEDIAMODE_INTERACTIVEVOICE);
                }
            }

            if (dwParam2 != 0) {
                FnEventProc(HtLine, new IntPtr(call.SystemTapiId), (uint) Tapi.LineCallbackMessage.LINE_CALLINFO, (IntPtr) dwParam2, IntPtr.Zero, IntPtr.Zero);
            } 
        }

        /// <summary>
        /// A call that disappears from the helper's list is reported IDLE on its system handle. It
        /// is not removed from the table here.
        /// </summary>
        private static void OnCallRemoved(Call call) {
            DebugOutput($"Removed: {call.MyTapiId}: {call.Dto.Id} : {call.SerializeToJson(Formatting.None)}");
            FnEventProc(HtLine, new IntPtr(call.SystemTapiId), (uint) Tapi.LineCallbackMessage.LINE_CALLSTATE, 
                (IntPtr)Tapi.CallState.LINECALLSTATE_IDLE, IntPtr.Zero, (IntPtr)Tapi.MediaMode.LINEMEDIAMODE_INTERACTIVEVOICE);
        }

        /// <summary>
        /// Looks the helper state up in CallStateToIntMap; any state not in the map becomes
        /// LINECALLSTATE_UNKNOWN.
        /// </summary>
        private static int TapiCallState(CallState callState) {
            return CallStateToIntMap.GetValueOrDefault(callState, (int) Tapi.CallState.LINECALLSTATE_UNKNOWN);
        }

        /// <summary>
        /// Inbound maps to 0x80, outbound to 0x01, and any other direction to 0x10.
        /// </summary>
        private static int TapiCallDirection(CallDirection direction) {
            return  direction switch {
                CallDirection.INBOUND => 0x80,
                CallDirection.OUTBOUND => 0x01,
                _ => 0x10
            };
        }
        /// <summary>
        /// ORs one call-feature bit for each action flag the helper allows. ANSWER and ACCEPT both
        /// give the answer feature, and DEFLECT gives the redirect feature. For example,
        /// ANSWER|HANGUP yields ANSWER|DROP, and no flags yields 0.
        /// </summary>
        private static int TapiCallFeatures(CallAction callActions) {
            int ret = 0;
            
            if (callActions.HasFlag(CallAction.ANSWER)) {
                ret |= (int) Tapi.CallFeature.LINECALLFEATURE_ANSWER;
            }
            if (callActions.HasFlag(CallAction.DEFLECT)) {
                ret |= (int) Tapi.CallFeature.LINECALLFEATURE_REDIRECT;
            }
            if (callActions.HasFlag(CallAction.HANGUP)) {
                ret |= (int) Tapi.CallFeature.LINECALLFEATURE_DROP;
            }
            if (callActions.HasFlag(CallAction.HOLD)) {
                ret |= (int) Tapi.CallFeature.LINECALLFEATURE_HOLD;
            }
            if (callActions.HasFlag(CallAction.DTMF)) {
                ret |= (int) Tapi.CallFeature.LINECALLFEATURE_GENERATEDIGITS;
            }
            if (callActions.HasFlag(CallAction.TRANSFER_BLIND)) {
                ret |= (int) Tapi.CallFeature.LINECALLFEATURE_BLINDTRANSFER;
            }
            if (callActions.HasFlag(CallAction.ACCEPT)) {
                ret |= (int) Tapi.CallFeature.LINECALLFEATURE_ANSWER;
            }
            if (callActions.HasFlag(CallAction.TRANSFER_COMPLETE)) {
                ret |= (int) Tapi.CallFeature.LINECALLFEATURE_COMPLETETRANSF;
            }
            if (callActions.HasFlag(CallAction.TRANSFER_CONSULT)) {
                ret |= (int) Tapi.CallFeature.LINECALLFEATURE_SETUPTRANSFER;
            }
            if (callActions.HasFlag(CallAction.UNHOLD)) {
                ret |= (int)Tapi.CallFeature.LINECALLFEATURE_UNHOLD;            
            }
            
            return ret;
        }
        
        public static unsafe int TSPI_linePark(uint dwRequestID, uint* hCall, uint dwParkMode, void* lpszDirAddress, void* lpNonDirAddress) {
            DebugOutput($"#TSPI_linePark({(uint)hCall})");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        /// <summary>
        /// Reports success without creating a call or writing a call handle.
        /// </summary>
        public static unsafe int TSPI_linePickup(uint dwRequestID, uint* hdLine, uint dwAddressID, uint htCall, uint* lphdCall, [MarshalAs(UnmanagedType.LPWStr)] string lpszDestAddress, void* lpszGroupID) {
            DebugOutput($"#TSPI_linePickup({(uint)hdLine}, {lpszDestAddress})");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_linePrepareAddToConference(uint* hConfCall, uint* lphConsultCall, void* lpCallParams) {
            DebugOutput($"#TSPI_linePrepareAddToConference({(uint)hConfCall}, {(uint)lphConsultCall})");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        /// <summary>
        /// Deflects the call to the given destination through the helper and completes at once,
        /// following the same lookup and failure handling as the other call commands.
        /// </summary>
        public static unsafe int TSPI_lineRedirect(uint dwRequestID, uint* hCall, [MarshalAs(UnmanagedType.LPWStr)] string lpszDestAddress, uint dwCountryCode) {
            DebugOutput($"+TSPI_lineRedirect({(uint)hCall}, {lpszDestAddress})");
            
            var call = _tapiCalls[(int)hCall];
            if (call == null) {
                return ErrorOutput("-TSPI_lineRedirect(CallNotFound)", (int) Tapi.TapiError.LINEERR_INVALCALLHANDLE);
            }
            _simpleClient.Deflect(call.Dto.Id, lpszDestAddress);
                    
            FnCompletionProc(dwRequestID, 0);
            
            
            DebugOutput("-TSPI_lineRedirect()");

            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_lineSetCallData(uint* hCall, void* lpCallData, uint dwSize) {
            DebugOutput($"#TSPI_lineSetCallData()");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        public static unsafe int TSPI_lineSetCallParams(uint* hCall, uint dwBearerMode, uint dwMinRate, uint dwMaxRate, void* lpDialParams) {
            DebugOutput($"#TSPI_lineSetCallParams()");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        public static unsafe int TSPI_lineSetDefaultMediaDetection(uint* hdLine, uint dwMediaModes) {
            DebugOutput($"#TSPI_lineSetDefaultMediaDetection()");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_lineSetMediaMode(uint* hCall, uint dwMediaModes) {
            DebugOutput($"#TSPI_lineSetMediaMode()");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_lineSetStatusMessages(uint* hLine, uint dwLineStates, uint dwAddressStates) {
            DebugOutput($"#TSPI_lineSetStatusMessages({(uint)hLine}, {dwLineStates}, {dwAddressStates})");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_lineSetupConference(uint dwRequestID, uint* hCall, uint* hLine, void* lphConfCall, void* lphConsultCall, uint dwNumParties, void* lpCallParams) {
            DebugOutput($"#TSPI_lineSetupConference({(uint)hCall})");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        /// <summary>
        /// Validates the call handle and reports completion, but sends no pipe command; the
        /// consultation leg is left to the helper, and TSPI_lineCompleteTransfer acts on it later.
        /// </summary>
        public static unsafe int TSPI_lineSetupTransfer(uint dwRequestID, uint* hCall, uint* htConsultCall, void* lphConsultCall, void* lpCallParams) {
            DebugOutput($"+TSPI_lineSetupTransfer({(uint)hCall})");
            var call = _tapiCalls[(int)hCall];
            if (call == null) {
                return ErrorOutput("-TSPI_lineSetupTransfer(CallNotFound)", (int) Tapi.TapiError.LINEERR_INVALCALLHANDLE);
            }
            
            FnCompletionProc(dwRequestID, 0);
            DebugOutput("-TSPI_lineSetupTransfer()");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_lineShutdown(uint* hLineApp) {
            DebugOutput($"+TSPI_lineShutdown({(uint)hLineApp})");
            
            DebugOutput("-TSPI_lineShutdown()");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Resumes a held call through the helper, then completes at once.
        /// </summary>
        public static unsafe int TSPI_lineUnhold(uint dwRequestID, uint* hCall) {
            DebugOutput($"+TSPI_lineUnhold({(uint)hCall})");
            var call = _tapiCalls[(int)hCall];
            if (call == null) {
                return ErrorOutput("-TSPI_lineUnhold(CallNotFound)", (int) Tapi.TapiError.LINEERR_INVALCALLHANDLE);
            }
            
            _simpleClient.Unhold(call.Dto.Id);
            
            FnCompletionProc(dwRequestID, 0);
            DebugOutput("-TSPI_lineUnhold()");

            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_lineUnpark(uint dwRequestID, uint* hLine, uint dwAddressID, void* lphCall, void* lpszDestAddress) {
            DebugOutput($"#TSPI_lineUnpark()");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        /// <summary>
        /// Runs on the UI side when the service creates the dialog requested by MakeCallThroughUi.
        /// Only the first dwSize characters of lpParams are kept, and that text is handed to
        /// Process.Start, so the URL opens with whatever the system associates with it.
        /// </summary>
        public static unsafe long TUISPI_providerGenericDialog(
            void* lpfnUIDLLCallback,
            uint* htDlgInst,
            [MarshalAs(UnmanagedType.LPStr)] string lpParams,
            uint dwSize,
            uint* hEvent) {
            DebugOutput($"+TUISPI_providerGenericDialog({(uint)htDlgInst})");
            
            var msg = lpParams.Substring(0, (int) dwSize);
            DebugOutput($"TUISPI_providerGenericDialog([{dwSize}],{msg})");
            Process.Start(msg);
            
            DebugOutput("-TUISPI_providerGenericDialog()");
            return Tapi.cSuccess;
        }
        
        public static unsafe long TUISPI_providerGenericDialogData(
            uint* htDlgInst,
            void* lpParams,
            uint dwSize) {
            DebugOutput("+TUISPI_providerGenericDialogData()");

            DebugOutput("-TUISPI_providerGenericDialogData()");

            return Tapi.cSuccess;
        }

        // Provider Functions
        // These Provider Functions are publicly declared and are called directly from the TAPISRV module.
        public static unsafe int TSPI_providerInit(uint dwTspiVersion, uint dwPermanentProviderId, uint dwLineDeviceIdBase,
            uint dwPhoneDeviceIdBase, uint dwNumLines, uint dwNumPhones, Tapi.AsyncCompletion_Delegate lpfnCompletionProc,
            void* lpdwTspiOptions) {
            DebugOutput($"+TSPI_providerInit(" +
                        $"{lpfnCompletionProc}, " +
                        $"{dwPermanentProviderId}, " +
                        $"{dwLineDeviceIdBase})");

            // Must run before any line call: the completion callback, the call table and the state
            // map created here are used by nearly every other entry point.
            FnCompletionProc = lpfnCompletionProc;
            _tapiCalls = new SimpleTapiCalls();
            // Several helper states share a line state: RINGING and RINGING_ACK both report
            // OFFERING, and CONNECT_PENDING and ALERTING_INITIATED both report RINGBACK.
            CallStateToIntMap = new Dictionary<CallState, int>() {
                { CallState.BUSY, (int) Tapi.CallState.LINECALLSTATE_BUSY },
                { CallState.CONFERENCED, (int) Tapi.CallState.LINECALLSTATE_CONFERENCED },
                { CallState.CONNECTED, (int) Tapi.CallState.LINECALLSTATE_CONNECTED },
                { CallState.RINGING, (int) Tapi.CallState.LINECALLSTATE_OFFERING },
                { CallState.DIALING, (int) Tapi.CallState.LINECALLSTATE_DIALING },
                { CallState.DIALING_INITIATED, (int) Tapi.CallState.LINECALLSTATE_DIALTONE },
                { CallState.DISCONNECTED, (int) Tapi.CallState.LINECALLSTATE_DISCONNECTED },
                { CallState.HOLD, (int) Tapi.CallState.LINECALLSTATE_ONHOLD },
                { CallState.HOLD_PENDING_TRANSFER, (int) Tapi.CallState.LINECALLSTATE_ONHOLDPENDTRANSFER },
                { CallState.CONNECT_PENDING, (int) Tapi.CallState.LINECALLSTATE_RINGBACK },
                { CallState.RINGING_ACK, (int) Tapi.CallState.LINECALLSTATE_OFFERING },
                { CallState.ALERTING_INITIATED, (int) Tapi.CallState.LINECALLSTATE_RINGBACK }
            };

            try {
                // Value<string> looks up a top-level property whose name contains the dot, not a
                // nested path, so the settings file stores flat keys like "Tapi.DeviceNumber".
                var settings = JObject.Parse(File.ReadAllText(GetConfigurationFilePath()));
                DeviceTel = settings.Value<string>( "Tapi.DeviceNumber" );
                DeviceName = settings.Value<string>( "Tapi.DeviceName" );
                ProviderName = settings.Value<string>( "Tapi.EndpointName" );
            }
            catch {
                // A missing or unreadable settings file leaves the fields as they were; the
                // fallbacks below still apply.
                DebugOutput("First run. Configuration not set");
            }
            // An empty device number becomes "-" and an empty name becomes a not-configured label,
            // so the capability queries always have text to report for these two.
            if (DeviceTel.IsNullOrEmpty()) {
                DeviceTel = "-";
            }
            if (DeviceName.IsNullOrEmpty()) {
                DeviceName = "Device not configured";
            }
                
            DebugOutput("-TSPI_providerInit()");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_providerInstall(uint* hwndOwner, uint dwPermanentProviderID) {
            DebugOutput($"#TSPI_providerInstall({(uint)hwndOwner}. {dwPermanentProviderID})");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_providerConfig(uint* hwndOwner, uint dwPermanentProviderID) {
            DebugOutput($"#TSPI_providerConfig()");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_providerRemove(uint* hwndOwner, uint dwPermanentProviderID) {
            DebugOutput($"#TSPI_providerRemove()");
            return Tapi.cSuccess;
        }

        public static int TSPI_providerShutdown(uint dwTSPIVersion, uint dwPermanentProviderID) {
            DebugOutput($"#TSPI_providerShutdown({dwPermanentProviderID})");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Reports exactly one line and no phones, and stores the provider handle used later to
        /// address UI dialog requests.
        /// </summary>
        public static unsafe long TSPI_providerEnumDevices(uint dwPermanentProviderId, int* lpdwNumLines, int* lpdwNumPhones, IntPtr hProvider,
            void* lpfnLineCreateProc, void* lpfnPhoneCreateProc) {
            DebugOutput($"+TSPI_providerEnumDevices({dwPermanentProviderId}, {hProvider})");
            HProvider = hProvider;
            *lpdwNumLines = 1;
            *lpdwNumPhones = 0;
            DebugOutput("-TSPI_providerEnumDevices()");
            return Tapi.cSuccess;
        }

        public static unsafe int TSPI_providerCreateLineDevice(void* dwTempID, uint dwDeviceID) {
            DebugOutput("#TSPI_providerCreateLineDevice()");
            return (int)Tapi.TapiError.LINEERR_OPERATIONUNAVAIL;
        }

        public static int TSPI_providerUIIdentify([MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpszUIDLLName) {
            /* 
             * The TSPI_providerUIIdentify function returns the file name of the DLL that contains a service provider's
             * configuration dialog boxes. This function is also used to identify which UI DLL to host for a telephony device. 
             * TAPI calls this function to obtain the name of the UI DLL, then it loads the library and calls the 
             * TUISPI_providerGenericDialog function to get it to display the dialog box.
             *
             * https://docs.microsoft.com/en-us/windows/win32/tapi/tspi-provideruiidentify
             */
            DebugOutput("+TSPI_providerUIIdentify()");
            // The path is lower-cased before being returned; it names this same assembly as the UI
            // DLL.
            var path = Assembly.GetExecutingAssembly().Location.ToLower();
            DebugOutput($"TSPI_providerUIIdentify({path})");
            lpszUIDLLName.Clear();
            lpszUIDLLName.Append(path);
            DebugOutput("-TSPI_providerUIIdentify()");
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Service-side handler for configuration requests from the UI side. The first six
        /// characters select the command and the text from index 7 on is its data, skipping the
        /// separating colon. "GetCfg" replaces the buffer with the settings file content, or "" if
        /// it does not exist. "SetCfg" overwrites the settings file with the data. Any other
        /// command is ignored.
        /// </summary>
        public static unsafe int TSPI_providerGenericDialogData(uint* dwObjectID, uint dwObjectType, [MarshalAs(UnmanagedType.LPStr)] StringBuilder lpParams, uint dwSize) {
            var cmd = lpParams.ToString().Left(6);
            var data = lpParams.ToString().Substring(7);
            var settingsFilePath = GetConfigurationFilePath();
            
            switch (cmd) {
                case "GetCfg": {
                    string content = "";
                    if (File.Exists(settingsFilePath)) {
                        content = File.ReadAllText(settingsFilePath);
                    }
                    lpParams.Clear();
                    lpParams.Append(content);
                    break;
                }
                case "SetCfg": {
                    File.WriteAllText(settingsFilePath, data);
                    break;
                }
            }
            
            return Tapi.cSuccess;
        }

        /// <summary>
        /// Line configuration and provider configuration both run the same Configure flow,
        /// differing only in the object type and id passed to the callback.
        /// </summary>
        public static unsafe int TUISPI_lineConfigDialog(Tapi.TUISPIDLLCallback_Delegate lpfnUIDLLCallback, uint dwDeviceID, 
            uint* hwndOwner, string lpszDeviceClass) {
            DebugOutput($"+TUISPI_lineConfigDialog({dwDeviceID}, {lpszDeviceClass})");
            Configure(lpfnUIDLLCallback, (uint)Tapi.TUISPIDLLObjectType.TUISPIDLL_OBJECT_LINEID, dwDeviceID);
            DebugOutput("-TUISPI_lineConfigDialog()");
            return Tapi.cSuccess;
        }


        public static unsafe int TUISPI_providerConfig(Tapi.TUISPIDLLCallback_Delegate lpfnUIDLLCallback, uint* hwndOwner,
            uint dwPermanentProviderID) {
            DebugOutput($"+TUISPI_providerConfig({(uint)hwndOwner}, {dwPermanentProviderID})");
            Configure(lpfnUIDLLCallback, (uint)Tapi.TUISPIDLLObjectType.TUISPIDLL_OBJECT_PROVIDERID, dwPermanentProviderID);
            DebugOutput("-TUISPI_providerConfig()");
            return Tapi.cSuccess;
        }

        
        /// <summary>
        /// Runs the configuration round trip. A "GetCfg:" request padded with 10000 NUL characters
        /// gives the callback room to write the current settings back into the same buffer. Those
        /// settings go to a temporary tapi.cfg, and the helper runs in configuration mode against
        /// that file; the method blocks until it exits. The edited file is then sent back with
        /// "SetCfg:" and the temporary file is deleted.
        /// </summary>
        private static unsafe void Configure(Tapi.TUISPIDLLCallback_Delegate lpfnUIDLLCallback, uint dwObjectType, uint dwID) {
            StringBuilder sbConfig = new StringBuilder("GetCfg:");
            sbConfig.Append(new string('\0', 10000));
            lpfnUIDLLCallback((uint*)dwID, dwObjectType, sbConfig, (uint)sbConfig.Length);
            // The result can carry trailing NUL padding from the request buffer; it is written to
            // the temporary file as it is.
            string configuration = sbConfig.ToString();
            var tempSettingsFilePath = Path.Combine(Path.GetTempPath(), "tapi.cfg");
            File.WriteAllText(tempSettingsFilePath, configuration);

            var exeFile = GetIntegratorExe();
            DebugOutput("TUISPI_providerConfig:"+exeFile+", "+tempSettingsFilePath);
            var process = Process.Start(exeFile, "--tapiconfiguration --settingsfile=\""+tempSettingsFilePath+"\"");
            process.WaitForExit();

            configuration = File.ReadAllText(tempSettingsFilePath);

            sbConfig = new StringBuilder("SetCfg:");
            sbConfig.Append( configuration );
            lpfnUIDLLCallback((uint*)dwID, dwObjectType, sbConfig, (uint)sbConfig.Length);
            File.Delete(tempSettingsFilePath);
        }

        public static unsafe int TUISPI_providerInstall(void* lpfnUIDLLCallback, int hwndOwner, uint dwPermanentProviderID) {
            DebugOutput($"#TUISPI_providerInstall({dwPermanentProviderID})");
            return 0;
        }

        public static unsafe int TUISPI_providerRemove(void* lpfnUIDLLCallback, int hwndOwner, uint dwPermanentProviderID) {
            DebugOutput($"#TUISPI_providerRemove({dwPermanentProviderID})");
            return 0;
        }

        /// <summary>
        /// Appends sdata as null-terminated UTF-16 into data at the running position, advances that
        /// position, sets size to the byte count and returns where the string starts. For example,
        /// "123" becomes 8 bytes: at position 0 it returns 0, sets size 8 and moves the position to
        /// 8, and a following "Bob" returns 8. Null or empty input writes nothing, sets size 0 and
        /// returns 0.
        /// </summary>
        private static int AddNextData(ref byte[] data, ref int offset, ref int size, string sdata) {
            if (sdata.IsNullOrEmpty()) {
                size = 0;
                return 0;
            } 
            sdata += "\0";  
            byte[] bdata = Encoding.Unicode.GetBytes(sdata);
            int iRetVal = offset;
            size = bdata.Length;
            Array.Copy(bdata, 0, data, offset, size);
            offset += size;
            return iRetVal;
        }
    }
}
