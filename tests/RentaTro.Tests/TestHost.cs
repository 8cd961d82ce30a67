/*
 * Prepares the host state the tests read: registry keys under the local machine hive and the
 * readers file named by the WINSCARD_READERS_FILE environment variable. The static constructor
 * writes the sample middleware registry and then forces SmartCardOperations' static constructor,
 * so middleware detection sees that registry whichever test touches TestHost first. Tests
 * overwrite the readers file through WriteReaders and add registry keys with the helpers.
 * WriteSampleMiddlewareRegistry clears the three middleware paths before rewriting them.
 */
using System;
using System.IO;
using Microsoft.Win32;

// The registry, the readers file and SmartCardOperations' detection are process-wide.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RentaTro.Tests
{
    /// <summary>
    /// Writes the host state the tests run on: registry entries (in the run's own Mono registry)
    /// and the winscard stand-in's readers file.
    /// </summary>
    internal static class TestHost
    {
        public const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string DriverUpdates = @"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching\DriverUpdates";
        /// <summary>
        /// The card entries under this path are the ones whose ATR first byte SetJcopAtrFirstBytes
        /// changes.
        /// </summary>
        public const string Calais = @"SOFTWARE\Microsoft\Cryptography\Calais\SmartCards";
        public const string DeviceEnum = @"SYSTEM\CurrentControlSet\Enum";
        public const string GemaltoGuid = "{6A1E7C0B-3D42-4F5E-9B8A-2C7D1E0F4A11}";
        public const string AwpGuid = "{0B5D9E24-7A61-4C8F-A3E2-95F10C6B7D30}";
        // The package folder the build puts the driver-file stand-in in, under stubs/SystemRoot
        public const string DriverPackage = "civminidriver.inf_amd64_4f1c0d5a7e9b2c31";
        public const string Series10Cid = "cid_9655ffae-6c28-4376-886c-0b0c6db1ab51";

        /// <summary>
        /// Six sections, each a bracketed reader name followed by key = value lines; Gem Reader
        /// carries a full set of numbered attribute values, OT Reader only two, Empty Reader has no
        /// atr, TPM Reader has type 0x80, and Redirected Reader has neither instance nor atr.
        /// </summary>
        public const string SixReaders = @"
[Gem Reader]
type = 0x20
instance = USB\VID_08E6&PID_3437\GEM1
atr = 3B 7D 94 00 00 80 31 80 65 B0 83 01 01 90 83 00 90 00
0x00010100 = ""Gemalto""
0x00010101 = ""GemPC""
0x00010102 = 0x02010005
0x00010103 = ""GEM1""
0x00020110 = 0x00200001
0x00060150 = 0
0x00030120 = 3
0x00030121 = 4800
0x00030122 = 8000
0x00030123 = 12903
0x00030124 = 344086
0x00030125 = 254
0x00040131 = 1
0x00080202 = 4800
0x00080203 = 372
0x00080204 = 1
0x00080205 = 0
0x00080206 = 10
0x00080207 = 32
0x00080208 = 254
0x00080209 = 4
0x0008020A = 13
0x0008020B = 0
0x00090301 = 1
0x00090304 = 1
0x7FFF0001 = 0
[OT Reader]
type = 0x20
instance = USB\VID_076B&PID_3021\OT1
atr = 3B F9 18 00 00 81 31 FE 45 4A 43 4F 50 34 31 56 32 32 AF
0x00020110 = 0x00200002
0x00060150 = 0
[PIV Reader]
type = 0x20
instance = USB\VID_04E6&PID_5810\PIV1
atr = 3B F8 13 00 00 81 31 FE 15 59 75 62 69 6B 65 79 34 D4
[Empty Reader]
type = 0x20
instance = USB\VID_058F&PID_9540\EMPTY1
[TPM Reader]
type = 0x80
instance = ROOT\SMARTCARDREADER\0000
[Redirected Reader]
type = 0x20
";

        /// <summary>
        /// SmartCardOperations detects the middleware once per process: it does so here, on the
        /// full sample registry, before any test changes the registry.
        /// </summary>
        static TestHost()
        {
            WriteSampleMiddlewareRegistry();
            // RunClassConstructor runs a type's static constructor at most once, so a later first
            // use of SmartCardOperations does not redo detection on a changed registry.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(SmartCardOperations).TypeHandle);
        }

        public static RegistryKey LocalMachine
        {
            // Each access opens the machine hive's root anew; callers chain CreateSubKey or
            // DeleteSubKeyTree on the result.
            get { return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default); }
        }

        public static void ClearMiddlewareRegistry()
        {
            foreach (string path in new[] { Uninstall, DriverUpdates, Calais })
            {
                // The false argument makes a missing path a no-op, so clearing works on a registry
                // that never had these keys.
                LocalMachine.DeleteSubKeyTree(path, false);
            }
        }

        /// <summary>
        /// Gemalto Classic Client and AWP installed, the series 10 driver update with its file in
        /// place, and both JCOP 41 ATRs starting 0xFF.
        /// </summary>
        public static void WriteSampleMiddlewareRegistry()
        {
            // Clearing first removes entries earlier tests added, so the result holds only the
            // entries written below.
            ClearMiddlewareRegistry();
            AddUninstallEntry(GemaltoGuid, "Classic Client 6.2 Patch 1 64 bits", "Gemalto", "6.2.0.123", 6, 2);
            AddUninstallEntry(AwpGuid, "AWP 5.1.2 (64-bit)", "Oberthur Technologies", "5.1.2.4021", 5, 1);
            // The hardware id is scfilter, a backslash and the series 10 card id, tied to the
            // driver package folder named above.
            AddDriverUpdate("update1", @"scfilter\" + Series10Cid, DriverPackage, new DateTime(2024, 3, 15));
            SetJcopAtrFirstBytes(0xFF, 0xFF);
        }

        public static RegistryKey AddUninstallEntry(string guid, string name, string publisher, string version, int major, int minor)
        {
            RegistryKey key = LocalMachine.CreateSubKey(Uninstall + "\\" + guid);
            key.SetValue("DisplayName", name);
            key.SetValue("Publisher", publisher);
            key.SetValue("DisplayVersion", version);
            key.SetValue("versionMajor", major, RegistryValueKind.DWord);
            key.SetValue("versionMinor", minor, RegistryValueKind.DWord);
            return key;
        }

        public static void AddDriverUpdate(string name, string hardwareId, string package, DateTime installed)
        {
            RegistryKey key = LocalMachine.CreateSubKey(DriverUpdates + "\\" + name);
            key.SetValue("HardwareIds", new[] { hardwareId }, RegistryValueKind.MultiString);
            key.SetValue("DriverPackageIds", new[] { package }, RegistryValueKind.MultiString);
            // InstallDate is stored as the 8 bytes of the UTC FILETIME in the machine's byte
            // order.
            key.SetValue("InstallDate", BitConverter.GetBytes(installed.ToFileTimeUtc()), RegistryValueKind.Binary);
        }

        public static void SetJcopAtrFirstBytes(byte t1, byte t1Rfid)
        {
            // Only the first byte of each of the two ATR values varies; the remaining three bytes
            // are fixed.
            LocalMachine.CreateSubKey(Calais + @"\JCOP 41 T=1").SetValue("ATR", new byte[] { t1, 0x8A, 0x80, 0x01 }, RegistryValueKind.Binary);
            LocalMachine.CreateSubKey(Calais + @"\JCOP 41 T=1 RFID on OMNIKEY CardMan 5x21-CL").SetValue("ATR", new byte[] { t1Rfid, 0x89, 0x80, 0x01 }, RegistryValueKind.Binary);
        }

        public static void WriteReaders(string readers)
        {
            // The whole file is overwritten, so a test's readers replace any earlier ones rather
            // than adding to them.
            File.WriteAllText(Environment.GetEnvironmentVariable("WINSCARD_READERS_FILE"), readers);
        }
    }
}
