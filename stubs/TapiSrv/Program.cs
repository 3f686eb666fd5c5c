// Stand-in for Windows' telephony service (TAPISRV), which these machines lack. It loads the driver as TAPISRV does,
// hands it its callbacks, and takes a TAPI application's requests typed on its console, one a line.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UcFullDriver;

namespace TapiSrv {
    /// <summary>
    /// Runs the driver through startup, one open line, requests typed on the console and shutdown,
    /// printing each result and each event the driver raises.
    /// </summary>
    internal static unsafe class Program {
        private const uint ProviderId = 1;
        private const int BufferSize = 4096;
        private const string Commands = "Commands: caps | makecall [NUMBER] | answer H | drop H | hold H | unhold H | transfer H NUMBER | redirect H NUMBER"
                                        + " | setuptransfer H | completetransfer H CONSULT | info H | status H | closecall H | config | quit";

        // TAPI's handle for each call -> the driver's handle, H in the commands
        private static readonly Dictionary<int, int> DriverHandles = new Dictionary<int, int>();
        /// <summary>
        /// Completions are only printed here, whereas TAPISRV passes each one on to the application
        /// that made the request, as a LINE_REPLY message.
        /// </summary>
        private static readonly Tapi.AsyncCompletion_Delegate Completion = (request, result) => Console.WriteLine($"request {request} completed: {ResultName(result)}");
        private static readonly Tapi.LineEvent_Delegate LineEvent = OnLineEvent;
        private static readonly Tapi.TUISPIDLLCallback_Delegate UIDLLCallback = TspDriver.TSPI_providerGenericDialogData;
        private static int _lastTapiHandle = 1000;
        private static int _placingTapiHandle;           // the call that TSPI_lineMakeCall is placing,
        private static uint* _placingDriverHandle;      // whose events may come before it returns
        private static uint _lastRequest;

        private static void Main() {
            int version, lines, phones, hdLine;
            uint options;
            // TAPISRV makes this call with the device ID INITIALIZE_NEGOTIATION, while this stub
            // passes device 0.
            Print("TSPI_lineNegotiateTSPIVersion", TspDriver.TSPI_lineNegotiateTSPIVersion(0, 0x20000, 0x20001, &version), $"version 0x{version:X}");
            // The provider handle is fixed at 1 and both device-creation callbacks are null,
            // whereas TAPISRV passes its own handle and a callback for new lines and new phones.
            Print("TSPI_providerEnumDevices", TspDriver.TSPI_providerEnumDevices(ProviderId, &lines, &phones, new IntPtr(1), null, null), $"{lines} line(s), {phones} phone(s)");
            Print("TSPI_providerInit", TspDriver.TSPI_providerInit((uint)version, ProviderId, 0, 0, (uint)lines, (uint)phones, Completion, &options));
            // Only line device 0 is opened, once, with the fixed TAPI line handle 1, whereas
            // TAPISRV opens lines when applications ask for them and passes its own handle for
            // each.
            Print("TSPI_lineOpen", TspDriver.TSPI_lineOpen(0, new IntPtr(1), &hdLine, (uint)version, LineEvent), $"line handle {hdLine}");
            Console.WriteLine(Commands);
            string command;
            while ((command = Console.ReadLine()) != null && command.Trim() != "quit") {
                var words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && !Run(words, (uint)hdLine)) {
                    Console.WriteLine(Commands);
                }
            }
            Print("TSPI_lineClose", TspDriver.TSPI_lineClose((uint*)hdLine));
            Print("TSPI_providerShutdown", TspDriver.TSPI_providerShutdown((uint)version, ProviderId));
        }

        private static bool Run(string[] words, uint hdLine) {
            var hCall = words.Length > 1 && int.TryParse(words[1], out var h) ? (uint*)h : null;
            var consult = words.Length > 2 && int.TryParse(words[2], out var c) ? (uint*)c : null;
            var number = words.Length > 2 ? words[2] : null;
            switch (words[0]) {
                case "caps": Caps(hdLine); break;
                case "makecall" when words.Length <= 2: MakeCall(hdLine, words.Length == 2 ? words[1] : null); break;
                case "answer" when hCall != null: Print("TSPI_lineAnswer", TspDriver.TSPI_lineAnswer(++_lastRequest, hCall, null, 0)); break;
                case "drop" when hCall != null: Print("TSPI_lineDrop", TspDriver.TSPI_lineDrop(++_lastRequest, hCall, null, 0)); break;
                case "hold" when hCall != null: Print("TSPI_lineHold", TspDriver.TSPI_lineHold(++_lastRequest, hCall)); break;
                case "unhold" when hCall != null: Print("TSPI_lineUnhold", TspDriver.TSPI_lineUnhold(++_lastRequest, hCall)); break;
                case "transfer" when hCall != null && number != null: Print("TSPI_lineBlindTransfer", TspDriver.TSPI_lineBlindTransfer(++_lastRequest, hCall, number, 0)); break;
                case "redirect" when hCall != null && number != null: Print("TSPI_lineRedirect", TspDriver.TSPI_lineRedirect(++_lastRequest, hCall, number, 0)); break;
                case "setuptransfer" when hCall != null: Print("TSPI_lineSetupTransfer", TspDriver.TSPI_lineSetupTransfer(++_lastRequest, hCall, null, null, null)); break;
                case "completetransfer" when hCall != null && consult != null:
                    Print("TSPI_lineCompleteTransfer", TspDriver.TSPI_lineCompleteTransfer(++_lastRequest, hCall, consult, null, 0));
                    break;
                case "info" when hCall != null:
                    Fill<Tapi.LINECALLINFO>("TSPI_lineGetCallInfo", p => TspDriver.TSPI_lineGetCallInfo(hCall, (void*)p), (i, p) =>
                        $"caller {Text(p, i.dwCallerIDOffset, i.dwCallerIDSize)} \"{Text(p, i.dwCallerIDNameOffset, i.dwCallerIDNameSize)}\", "
                        + $"called {Text(p, i.dwCalledIDOffset, i.dwCalledIDSize)} \"{Text(p, i.dwCalledIDNameOffset, i.dwCalledIDNameSize)}\", origin 0x{i.dwOrigin:X}, call id {i.dwCallID}");
                    break;
                case "status" when hCall != null:
                    Fill<Tapi.LINECALLSTATUS>("TSPI_lineGetCallStatus", p => TspDriver.TSPI_lineGetCallStatus(hCall, (void*)p),
                        (s, p) => $"state {(Tapi.CallState)s.dwCallState}, features {(Tapi.CallFeature)s.dwCallFeatures}");
                    break;
                case "closecall" when hCall != null: Print("TSPI_lineCloseCall", TspDriver.TSPI_lineCloseCall(hCall)); break;
                case "config": Config(); break;
                default: return false;
            }
            return true;
        }

        private static void Caps(uint hdLine) {
            // These queries use the fixed version 0x20001 and extension version 0, whereas TAPISRV
            // passes the version it negotiated for the device.
            Fill<Tapi.LINEDEVCAPS>("TSPI_lineGetDevCaps", p => TspDriver.TSPI_lineGetDevCaps(0, 0x20001, 0, (void*)p), (c, p) =>
                $"line name \"{Text(p, c.dwLineNameOffset, c.dwLineNameSize)}\", provider info \"{Text(p, c.dwProviderInfoOffset, c.dwProviderInfoSize)}\", "
                + $"switch info \"{Text(p, c.dwSwitchInfoOffset, c.dwSwitchInfoSize)}\", addresses {c.dwNumAddresses}");
            Fill<Tapi.LINEADDRESSCAPS>("TSPI_lineGetAddressCaps", p => TspDriver.TSPI_lineGetAddressCaps(0, 0, 0x20001, 0, (void*)p),
                (c, p) => $"address \"{Text(p, c.dwAddressOffset, c.dwAddressSize)}\"");
            Fill<Tapi.LINEADDRESSSTATUS>("TSPI_lineGetAddressStatus", p => TspDriver.TSPI_lineGetAddressStatus((uint*)hdLine, 0, (void*)p),
                (s, p) => $"address features {(Tapi.AddressFeature)s.dwAddressFeatures}");
            Fill<Tapi.LINEDEVSTATUS>("TSPI_lineGetLineDevStatus", p => TspDriver.TSPI_lineGetLineDevStatus((uint*)hdLine, (void*)p),
                (s, p) => $"status flags 0x{s.dwDevStatusFlags:X}, line features 0x{s.dwLineFeatures:X}");
            Fill<Tapi.LINETRANSLATECAPS>("TSPI_lineGetTranslateCaps", p => TspDriver.TSPI_lineGetTranslateCaps(null, 0x20001, (void*)p),
                (c, p) => $"location \"{Text(p, c.dwLocationNameOffset, c.dwLocationNameSize)}\", country code {c.dwCountryCode}");
            uint addresses;
            Print("TSPI_lineGetNumAddressIDs", TspDriver.TSPI_lineGetNumAddressIDs(hdLine, &addresses), $"{addresses} address(es)");
            var extension = new Tapi.lineExtensionId();
            Print("TSPI_lineGetExtensionID", TspDriver.TSPI_lineGetExtensionID(0, 0x20001, &extension),
                $"{extension.dwExtensionID0}.{extension.dwExtensionID1}.{extension.dwExtensionID2}.{extension.dwExtensionID3}");
        }

        private static void MakeCall(uint hdLine, string number) {
            var htCall = ++_lastTapiHandle;
            uint hdCall = 0;
            _placingTapiHandle = htCall;
            _placingDriverHandle = &hdCall;
            var result = TspDriver.TSPI_lineMakeCall(++_lastRequest, (uint*)hdLine, (uint*)htCall, &hdCall, number, 0, null);
            if (result == Tapi.cSuccess) {
                DriverHandles[htCall] = (int)hdCall;
            }
            _placingTapiHandle = 0;
            Print("TSPI_lineMakeCall", result, $"call {hdCall}");
        }

        private static void Config() {
            var uiDll = new StringBuilder(260);
            Print("TSPI_providerUIIdentify", TspDriver.TSPI_providerUIIdentify(uiDll), uiDll.ToString());
            Print("TUISPI_providerConfig", TspDriver.TUISPI_providerConfig(UIDLLCallback, null, ProviderId), "the next TSPI_providerInit reads the new settings");
        }

        private static void OnLineEvent(IntPtr htLine, IntPtr htCall, uint msg, IntPtr param1, IntPtr param2, IntPtr param3) {
            switch (msg) {
                case (uint)Tapi.LineCallbackMessage.LINE_NEWCALL:
                    var tapiHandle = ++_lastTapiHandle;
                    DriverHandles[tapiHandle] = param1.ToInt32();
                    Marshal.WriteInt32(param2, tapiHandle);
                    Console.WriteLine($"LINE_NEWCALL call {param1}");
                    break;
                case (uint)Tapi.LineCallbackMessage.LINE_CALLSTATE:
                    Console.WriteLine($"LINE_CALLSTATE call {DriverHandle(htCall)} {(Tapi.CallState)param1.ToInt32()}");
                    break;
                case (uint)Tapi.LineCallbackMessage.LINE_CALLINFO:
                    Console.WriteLine($"LINE_CALLINFO call {DriverHandle(htCall)} {(Tapi.CallInfoState)param1.ToInt32()}");
                    break;
                case (uint)Tapi.LineCallbackMessage.LINE_CREATEDIALOGINSTANCE:
                    var dialog = (Tapi.TUISPICREATEDIALOGINSTANCEPARAMS)Marshal.PtrToStructure(param1, typeof(Tapi.TUISPICREATEDIALOGINSTANCEPARAMS));
                    Console.WriteLine($"LINE_CREATEDIALOGINSTANCE UI DLL {dialog.lpszUIDLLName}, params \"{dialog.lpParams}\"");
                    try {
                        // TAPI runs the UI DLL in the application's process: what it throws stays there
                        Print("TUISPI_providerGenericDialog", TspDriver.TUISPI_providerGenericDialog(null, (uint*)dialog.htDlgInst, dialog.lpParams, (uint)dialog.dwSize, null));
                    } catch (Exception e) {
                        Console.WriteLine($"TUISPI_providerGenericDialog failed: {e.GetType().Name}: {e.Message}");
                    }
                    break;
                default:
                    Console.WriteLine($"event {msg} call {DriverHandle(htCall)}");
                    break;
            }
        }

        private static int DriverHandle(IntPtr htCall) =>
            DriverHandles.TryGetValue(htCall.ToInt32(), out var hdCall) ? hdCall : htCall.ToInt32() == _placingTapiHandle ? (int)*_placingDriverHandle : 0;

        // Calls a TSPI function that fills a structure as a TAPI application does: first to learn the size it needs, then with that size.
        private static void Fill<T>(string name, Func<IntPtr, long> fill, Func<T, IntPtr, string> show) {
            var buffer = Marshal.AllocHGlobal(BufferSize);
            var needed = 12;
            long result = 0;
            for (var pass = 0; pass < 2 && result == Tapi.cSuccess; pass++) {
                Marshal.Copy(new byte[BufferSize], 0, buffer, BufferSize);
                Marshal.WriteInt32(buffer, needed);
                result = fill(buffer);
                needed = Marshal.ReadInt32(buffer, 4);
            }
            Print(name, result, result == Tapi.cSuccess ? show((T)Marshal.PtrToStructure(buffer, typeof(T)), buffer) : null);
            Marshal.FreeHGlobal(buffer);
        }

        private static string Text(IntPtr structure, int offset, int size) =>
            size == 0 ? "" : Marshal.PtrToStringUni(structure + offset, size / 2).TrimEnd('\0');

        private static string ResultName(long result) => result == Tapi.cSuccess ? "SUCCESS" : ((Tapi.TapiError)(int)result).ToString();

        private static void Print(string function, long result, string filled = null) {
            Console.WriteLine($"{function}: {ResultName(result)}{(filled == null ? "" : ", " + filled)}");
        }
    }
}
