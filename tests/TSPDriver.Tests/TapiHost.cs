using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using UcFullDriver;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TSPDriver.Tests {
    // Plays TAPISRV's part for each test: loads the driver, hands in its callbacks and keeps what they receive.
    // The driver's settings and the far end of the Integrator's line live in a folder of the test run's own.
    public abstract unsafe class TapiHost : IDisposable {
        private const string DriverKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Integrator Tapi Driver";
        protected const int TapiHandleBase = 100; // TAPI's handle for each new call is the driver's plus this
        /// <summary>
        /// Holds the process id, so test runs side by side never share settings or calls.txt.
        /// </summary>
        protected static readonly string DataFolder = Path.Combine(Path.GetTempPath(), $"tspdriver-tests-{Process.GetCurrentProcess().Id}");
        protected static readonly string SettingsFile = Path.Combine(DataFolder, "Integrator", "tapi.cfg");
        protected static readonly Tapi.TUISPIDLLCallback_Delegate HandOn = TspDriver.TSPI_providerGenericDialogData;
        /// <summary>
        /// Read before the constructor overwrites it, so Dispose can put it back; if it was absent,
        /// the test's value stays.
        /// </summary>
        private readonly object _installLocation = Registry.GetValue(DriverKey, "InstallLocation", null);
        private readonly List<(uint Msg, int HtCall, long Param1)> _events = new List<(uint, int, long)>();
        private readonly Tapi.LineEvent_Delegate _lineEvent;
        private readonly Tapi.AsyncCompletion_Delegate _completion;
        protected readonly List<(uint Request, int Result)> Completions = new List<(uint, int)>();
        protected string DialogParams;
        private int _hdLine = -1;

        protected TapiHost() {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // Clears far-end lines left by an earlier test.
            File.Delete(Path.Combine(DataFolder, "Integrator", "calls.txt"));
            Registry.SetValue(DriverKey, "InstallLocation", AppDomain.CurrentDomain.BaseDirectory);
            // TAPISRV loads the driver once a process: each test starts with no error left from another's line
            typeof(TspDriver).GetField("error", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Configure("{\"Tapi.DeviceNumber\": \"201\", \"Tapi.DeviceName\": \"Reception\", \"Tapi.EndpointName\": \"pbx.example\"}");
            // Kept in fields so one delegate instance outlives every call that hands it to the
            // driver.
            _lineEvent = OnLineEvent;
            // Completions can arrive on another thread, hence the lock.
            _completion = (request, result) => { lock (Completions) Completions.Add((request, result)); };
        }

        protected static void Configure(string settings) => File.WriteAllText(SettingsFile, settings);

        protected (int Version, int Lines, int Phones) Init() {
            int version, lines, phones;
            uint options;
            Assert.Equal(0L, TspDriver.TSPI_lineNegotiateTSPIVersion(0, 0x20000, 0x20001, &version));
            Assert.Equal(0L, TspDriver.TSPI_providerEnumDevices(1, &lines, &phones, new IntPtr(1), null, null));
            Assert.Equal(0, TspDriver.TSPI_providerInit((uint)version, 1, 0, 0, (uint)lines, (uint)phones, _completion, &options));
            return (version, lines, phones);
        }

        protected int Open() {
            int hdLine;
            Assert.Equal(0, TspDriver.TSPI_lineOpen(0, new IntPtr(1), &hdLine, 0x20001, _lineEvent));
            return _hdLine = hdLine;
        }

        protected void Close() {
            Assert.Equal(0, TspDriver.TSPI_lineClose((uint*)_hdLine));
            _hdLine = -1;
        }

        public void Dispose() {
            if (_hdLine != -1) {
                Close();
            }
            // Shut down after each test, so the next Init starts afresh.
            TspDriver.TSPI_providerShutdown(0x20001, 1);
            if (_installLocation != null) {
                Registry.SetValue(DriverKey, "InstallLocation", _installLocation);
            }
        }

        // Places a call that TAPI holds as htCall: the driver's result and its handle of the call.
        protected static (int Result, int HdCall) MakeCall(string number, int htCall) {
            uint hdCall = 0;
            return (TspDriver.TSPI_lineMakeCall(1, null, (uint*)htCall, &hdCall, number, 0, null), (int)hdCall);
        }

        // The far end of the Integrator's line: ring NUMBER [NAME], answer NUMBER, hangup NUMBER
        protected static void FarEnd(string line) => File.AppendAllText(Path.Combine(DataFolder, "Integrator", "calls.txt"), line + "\n");

        private void OnLineEvent(IntPtr htLine, IntPtr htCall, uint msg, IntPtr param1, IntPtr param2, IntPtr param3) {
            if (msg == (uint)Tapi.LineCallbackMessage.LINE_NEWCALL) {
                // TAPI's handle is derived from the driver's, so tests know it ahead: driver
                // handle 3 gives htCall 103. It is also recorded as the event's htCall.
                htCall = new IntPtr(TapiHandleBase + param1.ToInt32());
                // param2 points to where the driver expects TAPI's handle of the new call.
                Marshal.WriteInt32(param2, htCall.ToInt32());
            }
            if (msg == (uint)Tapi.LineCallbackMessage.LINE_CREATEDIALOGINSTANCE) {
                var dialog = (Tapi.TUISPICREATEDIALOGINSTANCEPARAMS)Marshal.PtrToStructure(param1, typeof(Tapi.TUISPICREATEDIALOGINSTANCEPARAMS));
                DialogParams = $"{dialog.lpszUIDLLName} {dialog.lpParams}";
            }
            lock (_events) {
                _events.Add((msg, htCall.ToInt32(), param1.ToInt64()));
            }
        }

        // Waits for an event that the driver sends on TAPI's handle of a call, after the event at index after, and gives its index.
        protected int Event(object msg, int htCall, object param1, int after = -1) {
            var wanted = (Convert.ToUInt32(msg), htCall, Convert.ToInt64(param1));
            // Polls every 50 ms for up to 10 s before failing.
            for (var waited = 0; waited < 10000; waited += 50) {
                lock (_events) {
                    // Searches only after index after; the default -1 searches from the start.
                    // Matching events repeat, so chain indexes to wait for a later one.
                    var index = _events.FindIndex(after + 1, e => e.Equals(wanted));
                    if (index >= 0) {
                        return index;
                    }
                }
                Thread.Sleep(50);
            }
            // Locked because the driver may still be adding events while the list is formatted.
            lock (_events) {
                throw new Xunit.Sdk.XunitException($"no event {wanted} in {string.Join(", ", _events)}");
            }
        }

        protected bool AnyEvent(object msg) {
            lock (_events) {
                return _events.Any(e => e.Msg == Convert.ToUInt32(msg));
            }
        }

        // Calls a TSPI function that fills a structure, with a buffer that says it holds totalSize bytes.
        protected static int Fill<T>(Func<IntPtr, long> fill, out T value, out byte[] bytes, int totalSize = 4096) {
            // Always allocates 4096 bytes, whatever totalSize says; a smaller totalSize only tells
            // the driver the buffer is short. A totalSize above 4096 would let the driver write
            // past the allocation.
            var buffer = Marshal.AllocHGlobal(4096);
            try {
                // Zeroed first, so any field the driver leaves unset reads as 0.
                Marshal.Copy(new byte[4096], 0, buffer, 4096);
                Marshal.WriteInt32(buffer, totalSize);
                var result = (int)fill(buffer);
                value = (T)Marshal.PtrToStructure(buffer, typeof(T));
                bytes = new byte[4096];
                Marshal.Copy(buffer, bytes, 0, 4096);
                return result;
            } finally {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Sizes are in bytes of UTF-16 and may include the terminating NUL, which is trimmed: 8
        /// bytes of "201\0" give "201".
        /// </summary>
        protected static string Text(byte[] bytes, int offset, int size) => Encoding.Unicode.GetString(bytes, offset, size).TrimEnd('\0');

        protected static string LineName() {
            Fill<Tapi.LINEDEVCAPS>(p => TspDriver.TSPI_lineGetDevCaps(0, 0x20001, 0, (void*)p), out var caps, out var bytes);
            return Text(bytes, caps.dwLineNameOffset, caps.dwLineNameSize);
        }

        protected static string Address() {
            Fill<Tapi.LINEADDRESSCAPS>(p => TspDriver.TSPI_lineGetAddressCaps(0, 0, 0x20001, 0, (void*)p), out var caps, out var bytes);
            return Text(bytes, caps.dwAddressOffset, caps.dwAddressSize);
        }
    }
}
