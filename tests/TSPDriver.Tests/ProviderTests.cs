using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using UcFullDriver;
using Xunit;

namespace TSPDriver.Tests {
    public unsafe class ProviderTests : TapiHost {
        [Fact]
        public void StartUpGivesOneLineNamedByTheSettings() {
            Assert.Equal((0x20001, 1, 0), Init());
            Assert.Equal("Reception", LineName());
            Assert.Equal(0, TspDriver.TSPI_providerShutdown(0x20001, 1));
        }

        [Fact]
        public void LineAndAddressTellTheirCapabilitiesAndStatus() {
            Init();
            Assert.Equal(0, Fill<Tapi.LINEDEVCAPS>(p => TspDriver.TSPI_lineGetDevCaps(0, 0x20001, 0, (void*)p), out var caps, out var bytes));
            Assert.Equal("Integrator Tapi Driver", Text(bytes, caps.dwProviderInfoOffset, caps.dwProviderInfoSize));
            Assert.Equal("pbx.example", Text(bytes, caps.dwSwitchInfoOffset, caps.dwSwitchInfoSize));
            Assert.Equal("201", Address());
            Assert.Equal(0, Fill<Tapi.LINEADDRESSSTATUS>(p => TspDriver.TSPI_lineGetAddressStatus(null, 0, (void*)p), out var status, out _));
            Assert.Equal(Tapi.AddressFeature.LINEADDRFEATURE_MAKECALL, (Tapi.AddressFeature)status.dwAddressFeatures & Tapi.AddressFeature.LINEADDRFEATURE_MAKECALL);
            Assert.Equal(0, Fill<Tapi.LINEDEVSTATUS>(p => TspDriver.TSPI_lineGetLineDevStatus(null, (void*)p), out var devStatus, out _));
            Assert.Equal(Tapi.LINEDEVSTATUSFLAGS_CONNECTED | Tapi.LINEDEVSTATUSFLAGS_INSERVICE, devStatus.dwDevStatusFlags);
            Assert.Equal(0, Fill<Tapi.LINETRANSLATECAPS>(p => TspDriver.TSPI_lineGetTranslateCaps(null, 0x20001, (void*)p), out var translate, out bytes));
            Assert.Equal("My location", Text(bytes, translate.dwLocationNameOffset, translate.dwLocationNameSize));
            uint addresses;
            Assert.Equal(0, TspDriver.TSPI_lineGetNumAddressIDs(0, &addresses));
            Assert.Equal(1u, addresses);
            var extension = new Tapi.lineExtensionId { dwExtensionID0 = 7 };
            Assert.Equal(0, TspDriver.TSPI_lineGetExtensionID(0, 0x20001, &extension));
            Assert.Equal(0u, extension.dwExtensionID0);
        }

        [Fact]
        public void BufferTooSmallGetsBackTheSizeItNeeds() {
            Init();
            var calls = new (Type Structure, Func<IntPtr, long> Fill)[] {
                (typeof(Tapi.LINEDEVCAPS), p => TspDriver.TSPI_lineGetDevCaps(0, 0x20001, 0, (void*)p)),
                (typeof(Tapi.LINEADDRESSCAPS), p => TspDriver.TSPI_lineGetAddressCaps(0, 0, 0x20001, 0, (void*)p)),
                (typeof(Tapi.LINEADDRESSSTATUS), p => TspDriver.TSPI_lineGetAddressStatus(null, 0, (void*)p)),
                (typeof(Tapi.LINEDEVSTATUS), p => TspDriver.TSPI_lineGetLineDevStatus(null, (void*)p)),
                (typeof(Tapi.LINETRANSLATECAPS), p => TspDriver.TSPI_lineGetTranslateCaps(null, 0x20001, (void*)p))
            };
            foreach (var (structure, fill) in calls) {
                Assert.Equal(0, Fill<Tapi.LINEDEVSTATUS>(fill, out var header, out _, 12));
                Assert.Equal((Marshal.SizeOf(structure), 0), (header.dwNeededSize, header.dwUsedSize));
            }
        }

        [Fact]
        public void OpeningTheLineStartsTheIntegratorAndClosingItEndsIt() {
            Init();
            var integrator = Process.GetProcessById(Open());
            Assert.False(integrator.HasExited);
            Close();
            Assert.True(integrator.WaitForExit(5000));
        }

        [Fact]
        public void IntegratorThatExitsBeforeItConnectsIsNamedInTheLine() {
            Configure("not JSON"); // the Integrator cannot read its settings and exits
            Init();
            Assert.Equal(1, Open());
            Assert.EndsWith(": Client has exited: 1", LineName());
        }

        [Fact]
        public void SettingsEditedInTheIntegratorServeTheNextStart() {
            Init();
            WithConsoleInput("301\nDesk\n\n\n", () => Assert.Equal(0, TspDriver.TUISPI_providerConfig(HandOn, null, 1)));
            Init();
            Assert.Equal(("Desk", "301"), (LineName(), Address()));
        }

        [Fact]
        public void DriverWithoutJsonNetBesideItLoadsItFromTheIntegratorAndStartsUnconfigured() {
            var driverFolder = Path.Combine(DataFolder, "driver");
            Directory.CreateDirectory(driverFolder);
            // UC.Common stays beside the driver: Mono, unlike .NET Framework, loads the types of a class's fields
            // when it loads the class, before the static constructor that adds the AssemblyResolve handler
            foreach (var file in new[] { "TSPDriver.dll", "UC.Common.dll", "TSPDriver.Tests.dll" }) {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(driverFolder, file), true);
            }
            File.Delete(SettingsFile);
            // Mono keeps registry changes in memory for a while: the new domain reads the registry's files
            Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Integrator Tapi Driver").Flush();
            var domain = AppDomain.CreateDomain("TAPISRV", null, new AppDomainSetup { ApplicationBase = driverFolder });
            try {
                domain.DoCallBack(StartInThisDomain);
                Assert.Equal("Device not configured, -", domain.GetData("started"));
            } finally {
                AppDomain.Unload(domain);
            }
        }

        private static void StartInThisDomain() {
            int version, lines, phones;
            uint options;
            TspDriver.TSPI_lineNegotiateTSPIVersion(0, 0x20000, 0x20001, &version);
            TspDriver.TSPI_providerEnumDevices(1, &lines, &phones, new IntPtr(1), null, null);
            TspDriver.TSPI_providerInit(0x20001, 1, 0, 0, 1, 0, null, &options);
            AppDomain.CurrentDomain.SetData("started", $"{LineName()}, {Address()}");
        }

        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int fd2);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);

        // The Integrator reads its settings from the console it inherits from this process: that console gets the answers.
        private static void WithConsoleInput(string answers, Action action) {
            var file = Path.Combine(DataFolder, "answers.txt");
            File.WriteAllText(file, answers);
            var console = dup(0); // -1 where this process has no console input
            var input = open(file, 0);
            if (input != 0) {
                dup2(input, 0);
                close(input);
            }
            try {
                action();
            } finally {
                if (console >= 0) {
                    dup2(console, 0);
                }
                close(console >= 0 ? console : 0);
            }
        }
    }
}
