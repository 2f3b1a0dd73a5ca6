/*
 * Runs Reg.exe under mono as a child process against a private registry store and checks its exit
 * codes, console output, exported XML and the keys it leaves behind. TempRegistry makes a fresh
 * folder and points this process's MONO_REGISTRY_PATH into it; RegTests receives that fixture, and
 * Run hands the same folder to each child as HOME, working directory and registry path. Tests seed
 * keys through Registry.LocalMachine, run a switch, then read back either the XML file (a WinCEReg
 * root with nested Key and Value elements) or the registry itself. All tests share one store, so
 * each works under its own top-level key names.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Reg.Tests
{
    /// <summary>
    /// Gives the run its own registry and working folder, and removes both at the end. Reg.exe
    /// runs under mono with HOME and MONO_REGISTRY_PATH pointing here; this process points
    /// MONO_REGISTRY_PATH at the same HKEY_LOCAL_MACHINE to set up and read back keys.
    /// </summary>
    public class TempRegistry : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every fixture gets a new, empty
        /// folder and no state is left over from earlier runs.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "reg-tests-" + Guid.NewGuid().ToString("N"));

        public TempRegistry()
        {
            Directory.CreateDirectory(Folder);
            // Set in the constructor so it is in place before any test touches
            // Registry.LocalMachine, because xUnit builds the class fixture before it creates the
            // test class.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "machine"));
        }

        public void Dispose()
        {
            // A recursive delete removes the registry store and every exported or hand-written XML
            // file together.
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// IClassFixture shares one TempRegistry across all tests in this class, so keys created by one
    /// test stay visible to the others.
    /// </summary>
    public class RegTests : IClassFixture<TempRegistry>
    {
        readonly string folder;

        public RegTests(TempRegistry registry)
        {
            folder = registry.Folder;
        }

        (int code, string output) Run(params string[] args)
        {
            // UseShellExecute must be false to redirect output and to set per-process environment
            // variables.
            var start = new ProcessStartInfo("mono")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Each argument is wrapped in double quotes so paths that contain spaces reach Reg.exe
            // as a single argument.
            start.Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reg.exe") + "\" "
                + string.Join(" ", args.Select(a => "\"" + a + "\""));
            start.EnvironmentVariables["HOME"] = folder;
            // This is the same path the fixture gave this process, so the child and the test read
            // and write one HKEY_LOCAL_MACHINE.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(folder, "machine");
            using (var process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit; waiting first could block if the
                // child fills the pipe buffer.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>
        /// This helper hides System.IO.File inside the class, which is why file calls below spell
        /// out the full namespace.
        /// </summary>
        string File(string name) => Path.Combine(folder, name);

        /// <summary>
        /// CreateSubKey opens the key if it already exists, and the caller must close or dispose
        /// the returned key.
        /// </summary>
        static RegistryKey Create(string path) => Registry.LocalMachine.CreateSubKey(path);

        /// <summary>
        /// Casting a missing attribute to string yields null rather than throwing.
        /// </summary>
        static string[] KeyNames(XElement parent) =>
            parent.Elements("Key").Select(k => (string)k.Attribute("Name")).ToArray();

        [Fact]
        public void UsageIsShownWithoutArgumentsAndForAnUnknownSwitch()
        {
            var (code, output) = Run();
            Assert.Equal(254, code); // Main returns -2
            Assert.Contains("REG /S | /S+ key [file]", output);

            (code, output) = Run("/X");
            // An unknown switch still prints usage but exits with 0, unlike the run with no
            // arguments.
            Assert.Equal(0, code);
            Assert.Contains("REG /R [file]", output);
        }

        [Fact]
        public void SaveExportsTheKeyTree()
        {
            using (var key = Create(@"Save\Top"))
            {
                key.SetValue("Name", "top");
                // A DWord of 7 is expected to appear in the Data attribute as the decimal text
                // "7".
                using (var sub = key.CreateSubKey("Inner")) sub.SetValue("Count", 7, RegistryValueKind.DWord);
            }

            var (code, output) = Run("/s", @"HKEY_LOCAL_MACHINE\Save\Top", File("save.xml"));

            Assert.Equal(0, code);
            Assert.Contains("Export operation, done.", output);
            var root = XDocument.Load(File("save.xml")).Root;
            Assert.Equal("WinCEReg", root.Name.LocalName);
            var top = root.Element("Key");
            Assert.Equal(@"HKEY_LOCAL_MACHINE\Save\Top", (string)top.Attribute("Name"), ignoreCase: true);
            var name = top.Element("Value");
            Assert.Equal(("Name", "1", "top"), ((string)name.Attribute("Name"), (string)name.Attribute("Type"), (string)name.Attribute("Data")));
            var inner = top.Element("Key");
            Assert.Equal(@"HKEY_LOCAL_MACHINE\Save\Top\Inner", (string)inner.Attribute("Name"), ignoreCase: true);
            Assert.Equal("7", (string)inner.Element("Value").Attribute("Data"));
        }

        [Fact]
        public void AppendAddsASecondKeyUnderTheSameRoot()
        {
            // Keys are closed at once because these tests only need them to exist.
            Create(@"Append\First").Close();
            Create(@"Append\Second").Close();
            Assert.Equal(0, Run("/S", @"HKEY_LOCAL_MACHINE\Append\First", File("append.xml")).code);

            // The dash prefix and the lower-case letter check that switch parsing accepts both
            // forms; "+" appends to the file written above.
            var (code, output) = Run("-S+", @"HKEY_LOCAL_MACHINE\Append\Second", File("append.xml"));

            Assert.Equal(0, code);
            Assert.Contains("Export operation, done.", output);
            var root = XDocument.Load(File("append.xml")).Root;
            Assert.Equal("WinCEReg", root.Name.LocalName);
            // The order is First then Second, so the appended key goes after the existing one
            // under the same WinCEReg root.
            Assert.Equal(new[] { @"HKEY_LOCAL_MACHINE\Append\First", @"HKEY_LOCAL_MACHINE\Append\Second" },
                KeyNames(root), StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void RestoreCreatesTheValues()
        {
            System.IO.File.WriteAllText(File("restore.xml"),
                "<WinCEReg><Key Name=\"HKEY_LOCAL_MACHINE\\Restore\\Keys\">" +
                "<Value Name=\"Port\" Type=\"4\" Data=\"21\" /><Value Name=\"Host\" Type=\"1\" Data=\"device\" />" +
                "</Key></WinCEReg>");

            var (code, output) = Run("-r", File("restore.xml"));

            Assert.Equal(0, code);
            Assert.Contains("Import operation, done.", output);
            using (var key = Registry.LocalMachine.OpenSubKey(@"Restore\Keys"))
            {
                // Type 4 with Data "21" must come back as the int 21, not as a string.
                Assert.Equal(21, key.GetValue("Port"));
                Assert.Equal("device", key.GetValue("Host"));
            }
        }

        [Fact]
        public void DefaultsExportTheListedKeysThatExistInListOrder()
        {
            // Ident is created first, but Loader comes first in the list; the other keys are missing.
            Create("Ident").Close();
            Create("Loader").Close();

            var (code, output) = Run("/D", File("settings.xml"));

            Assert.Equal(0, code);
            Assert.Contains("Export operation, done.", output);
            // The expected order is Loader, then Ident, even though Ident was created first, so
            // the output follows the list and not creation order.
            Assert.Equal(new[] { @"HKEY_LOCAL_MACHINE\Loader", @"HKEY_LOCAL_MACHINE\Ident" },
                KeyNames(XDocument.Load(File("settings.xml")).Root), StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void FactoryRestoreDeletesTheUserHiveAndResets()
        {
            // Without MONO_IOMAP the device path is a file of that name in the working folder.
            string hive = File(@"\Flash Disk\Windows\Registry\default\user.hv");
            System.IO.File.WriteAllText(hive, "hive");

            // The /F run must exit with 0 and remove the hive file.
            Assert.Equal(0, Run("/F").code);
            Assert.False(System.IO.File.Exists(hive));
        }

        [Fact]
        public void ExportThenImportGivesBackEachValueKind()
        {
            using (var key = Create(@"Kinds\All"))
            {
                // The non-ASCII characters check that text survives the XML encoding both ways.
                key.SetValue("String", "caf\u00e9 \u20ac", RegistryValueKind.String);
                key.SetValue("Expand", @"\Windows\x", RegistryValueKind.ExpandString);
                // The bytes include 0x00 and 0xFF, so both ends of the byte range must round-trip.
                key.SetValue("Binary", new byte[] { 0x0A, 0xFF, 0x00 }, RegistryValueKind.Binary);
                // The negative number checks that a DWord comes back as the signed int -5.
                key.SetValue("DWord", -5, RegistryValueKind.DWord);
                // 1L << 40 is 1099511627776, which only fits in a QWord, so it catches truncation
                // to 32 bits.
                key.SetValue("QWord", 1L << 40, RegistryValueKind.QWord);
                key.SetValue("Multi", new[] { "A", "\u00e9", "C" }, RegistryValueKind.MultiString);
            }
            Assert.Equal(0, Run("/S", @"HKEY_LOCAL_MACHINE\Kinds\All", File("kinds.xml")).code);
            // The tree is deleted so every value read below can only have come from the import.
            Registry.LocalMachine.DeleteSubKeyTree("Kinds");
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Kinds\All"));

            Assert.Equal(0, Run("/R", File("kinds.xml")).code);

            using (var key = Registry.LocalMachine.OpenSubKey(@"Kinds\All"))
            {
                Assert.Equal("caf\u00e9 \u20ac", key.GetValue("String"));
                Assert.Equal(RegistryValueKind.String, key.GetValueKind("String"));
                Assert.Equal(@"\Windows\x", key.GetValue("Expand"));
                Assert.Equal(RegistryValueKind.ExpandString, key.GetValueKind("Expand"));
                Assert.Equal(new byte[] { 0x0A, 0xFF, 0x00 }, key.GetValue("Binary"));
                Assert.Equal(-5, key.GetValue("DWord"));
                Assert.Equal(1L << 40, key.GetValue("QWord"));
                Assert.Equal(new[] { "A", "\u00e9", "C" }, key.GetValue("Multi"));
            }
        }

        [Fact]
        public void FailedOperationsReportAndReturnMinusOne()
        {
            // On Unix the exit status keeps only the low 8 bits, so -1 is seen as 255 (and -2 as
            // 254 above).
            Assert.Equal((255, ""), Run("/S")); // -1, with no message

            Assert.Contains("Export operation, failed.", Run("/S", @"HKEY_NOWHERE\Key", File("none.xml")).output);
            Assert.Contains("Export operation, failed.", Run("/S", @"HKEY_LOCAL_MACHINE\Missing", File("none.xml")).output);
            // Neither failed export may leave a file behind.
            Assert.False(System.IO.File.Exists(File("none.xml")));

            var (code, output) = Run("/R", File("missing.xml"));
            Assert.Equal(255, code);
            Assert.Contains("Import operation, failed.", output);

            // A key name over 255 chars cannot be created: its value must not land in the key before.
            System.IO.File.WriteAllText(File("bad.xml"),
                "<WinCEReg><Key Name=\"HKEY_LOCAL_MACHINE\\Good\" /><Key Name=\"HKEY_LOCAL_MACHINE\\" + new string('k', 300) + "\">" +
                "<Value Name=\"Stray\" Type=\"1\" Data=\"x\" /></Key></WinCEReg>");
            (code, output) = Run("/R", File("bad.xml"));
            Assert.Equal(255, code);
            Assert.Contains("Import operation, failed.", output);
            // Good is created before the oversized key fails, so it exists; the Stray value must
            // not appear in it.
            using (var key = Registry.LocalMachine.OpenSubKey("Good")) Assert.Null(key.GetValue("Stray"));

            Create("Other").Close();
            System.IO.File.WriteAllText(File("other.xml"), "<Other />");
            (code, output) = Run("/S+", @"HKEY_LOCAL_MACHINE\Other", File("other.xml"));
            Assert.Equal(255, code);
            Assert.Contains("Export operation, failed.", output);
            // The rejected append must leave the foreign file unchanged, with no Key added under
            // its root.
            Assert.Empty(XDocument.Load(File("other.xml")).Root.Elements());
        }
    }
}
