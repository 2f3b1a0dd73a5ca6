/*
 * Exports Windows CE registry keys to XML files, imports them back, or resets the registry through
 * native calls and restarts the device. Main picks an operation from the first argument and drives
 * a Reg instance: SaveReg, AppendReg and SaveRegList walk a key tree with BrowseKey and write
 * nested Key and Value elements under a WinCEReg root. RestoreReg reads the file back as a flat
 * stream and writes each value under the key named by the latest Key element. GetValueData encodes
 * each value as text and RestoreReg decodes it by kind, so the two must change together.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Runtime.InteropServices;

namespace Reg
{
    class Program
    {

        const string REG_VERSION = "Version CE7 1.3";

        public const int ERROR_SUCCESS = 0;

        /// <summary>
        /// Pointer-sized values for the predefined roots; of these, only HKLM reaches native code,
        /// as the first argument of RegReplaceKey in the /F path.
        /// </summary>
        public static nuint HKCR = 0x80000000;
        public static nuint HKCU = 0x80000001;
        public static nuint HKLM = 0x80000002;
        public static nuint HKU = 0x80000003;


        /// <summary>
        /// Both imports take raw pointer-sized arguments, and Main passes zero for every pointer
        /// and size.
        /// </summary>
        [DllImport("coredll.dll")]
        public extern static int RegReplaceKey(nuint hKey, nuint lpSubKey, nuint lpNewFile, nuint lpOldFile);

        [DllImport("coredll.dll")]
        public extern static bool SetCurrentUser(nuint lpszUserName, nuint lpbUserSecret, int dwDataSize, bool bCreateIfNew);

        /// <summary>
        /// SetLastError lets a failure code be read after the call; the int result is handed back
        /// unchanged by ForcePower and SoftReset.
        /// </summary>
        [DllImport("coredll.dll", SetLastError = true)]
        static extern int SetSystemPowerState(string psState, int StateFlags, int Options);

        // Device State Power Flags
        const int POWER_STATE_ON = 0x00010000; // level 0 - full on
        const int POWER_STATE_OFF = 0x00020000; // level 4 - off, wake on input
        const int POWER_STATE_SUSPEND = 0x00200000; // level 3 - suspend
        const int POWER_FORCE = 0x00001000;
        const int POWER_STATE_RESET = 0x00800000;

        /// <summary>
        /// Requests the on state by flag alone, with no state name, and forces the change.
        /// </summary>
        static int ForcePower()
        {
            return SetSystemPowerState(null, POWER_STATE_ON, POWER_FORCE);
        }

        /// <summary>
        /// Forced reset through the same call; Main calls it only after RegReplaceKey returns
        /// ERROR_SUCCESS, and ignores its result.
        /// </summary>
        static int SoftReset()
        {
            return SetSystemPowerState(null, POWER_STATE_RESET, POWER_FORCE);
        }

        /// <summary>
        /// Keys exported by /D, each as its own top-level Key element; SaveRegList skips any entry
        /// whose key cannot be opened, so absent keys do not fail the export.
        /// </summary>
        static string[] DefaultBackupReg = {  @"HKEY_LOCAL_MACHINE\init\BootVars",
                                                @"HKEY_LOCAL_MACHINE\Loader",
                                                @"HKEY_LOCAL_MACHINE\Parameters",
                                                @"HKEY_LOCAL_MACHINE\Services",
                                                @"HKEY_LOCAL_MACHINE\Ident",
                                                @"HKEY_LOCAL_MACHINE\Snd",
                                                @"HKEY_LOCAL_MACHINE\Time",
                                                @"HKEY_LOCAL_MACHINE\HARDWARE\DEVICEMAP\TOUCH",
                                                @"HKEY_LOCAL_MACHINE\System\Explorer",
                                                @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Power\Timeouts",
                                                @"HKEY_LOCAL_MACHINE\Explorer",
                                                @"HKEY_LOCAL_MACHINE\Software\Microsoft\Shell",
                                                @"HKEY_LOCAL_MACHINE\Software\Microsoft\Clock",
                                                @"HKEY_LOCAL_MACHINE\Software\Microsoft\WZCSVC",
                                                @"HKEY_LOCAL_MACHINE\Comm\Autoras",
                                                @"HKEY_LOCAL_MACHINE\Comm\FTPD",
                                                @"HKEY_LOCAL_MACHINE\Comm\HTTPD",
                                                @"HKEY_LOCAL_MACHINE\Comm\EMAC1\Parms\TcpIp",
                                                @"HKEY_CURRENT_USER\Comm",
                                                @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main",
                                                @"HKEY_CURRENT_USER\ControlPanel",
                                                @"HKEY_CURRENT_USER\Control Panel"
                                            };


        /// <summary>
        /// Used by /R and /S when no file argument is given; /D uses defaultBackupFile instead.
        /// </summary>
        const string defaultSaveFile = @"\Flash Disk\ultraxreg.xml";
        const string defaultRegPath = @"\Flash Disk\";
        const string defaultRegFile = @"xsettings.xml";
        const string defaultBackupFile = @"\Flash Disk\xsettings.xml";
        /// <summary>
        /// Deleted by /F; any error from the delete is swallowed.
        /// </summary>
        const string defaultHiveRegistryFile = @"\Flash Disk\Windows\Registry\default\user.hv";

        /// <summary>
        /// Returns -2 when there are no arguments, -1 when an operation fails or /S lacks its key,
        /// and 0 otherwise, including after printing usage for an unknown option.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                UsageHelp();
                return -2;
            }

            Reg reg = new Reg();

            // Options are matched case-insensitively and accept either a slash or a dash prefix,
            // so "/f" and "-F" both select this branch.
            if (String.Compare(args[0], "/F", true) == 0 || String.Compare(args[0], "-F", true) == 0)
            {
                // The result of RegReplaceKey alone decides success; SetCurrentUser runs
                // regardless and its result is ignored.
                int ret = RegReplaceKey(HKLM, UIntPtr.Zero, UIntPtr.Zero, UIntPtr.Zero);
                SetCurrentUser(UIntPtr.Zero, UIntPtr.Zero, 0, false);
                // The delete runs before the success check, so the file is removed even when the
                // restore call fails.
                try
                {
                    File.Delete(defaultHiveRegistryFile);
                }
                catch
                {
                }
                if (ret == ERROR_SUCCESS)
                {
                    SoftReset();
                }
                else
                {
                    PrintMessage("Restore operation, failed.");
                    return -1;
                }
            }
            else if (String.Compare(args[0], "/R", true) == 0 || String.Compare(args[0], "-R", true) == 0)
            {
                string fname = defaultSaveFile;
                // The optional second argument replaces the default import file.
                if (args.Length > 1)
                {
                    fname = args[1];
                }
                if (!reg.RestoreReg(fname))
                {
                    PrintMessage("Import operation, failed.");
                    return -1;
                }
                PrintMessage("Import operation, done.");

            }
            else if (String.Compare(args[0], "/S", true) == 0 || String.Compare(args[0], "/S+", true) == 0 || String.Compare(args[0], "-S", true) == 0 || String.Compare(args[0], "-S+", true) == 0)
            {
                string fname = defaultSaveFile;
                // /S with no key argument returns -1 without printing a message or usage.
                if (args.Length < 2)
                {
                    return (-1);
                }
                string regkey = args[1];
                if (args.Length > 2)
                {
                    fname = args[2];
                }
                bool ret;
                // /S+ appends only when the target file already exists; otherwise it falls back to
                // SaveReg, which creates the file with a fresh root.
                if ((String.Compare(args[0], "/S+", true) == 0 || String.Compare(args[0], "-S+", true) == 0) && File.Exists(fname))
                {
                    ret = reg.AppendReg(regkey, fname);
                }
                else
                {
                    ret = reg.SaveReg(regkey, fname);
                }
                if (!ret)
                {
                    PrintMessage("Export operation, failed.");
                    return -1;
                }
                PrintMessage("Export operation, done.");
            }
            else if (String.Compare(args[0], "/D", true) == 0 || String.Compare(args[0], "-D", true) == 0)
            {
                // With no file argument the default backup path is used; both branches print the
                // same failure text.
                if (args.Length < 2)
                {
                    if (!reg.SaveRegList(DefaultBackupReg, defaultBackupFile))
                    {
                        PrintMessage("Export operation, failed.");
                        return -1;
                    }
                }
                else if (!reg.SaveRegList(DefaultBackupReg, args[1]))
                {
                    PrintMessage("Export operation, failed.");
                    return -1;
                }
                PrintMessage("Export operation, done.");
            }
            else
            {
                // An unrecognized option prints usage and then falls through to return 0.
                UsageHelp();
            }
            
            return (0);
        }

        /// <summary>
        /// The blank line first ends the row of progress dots that BrowseKey writes, so the message
        /// starts on its own line.
        /// </summary>
        private static void PrintMessage(string message)
        {
            Console.WriteLine();
            Console.WriteLine(message);
        }

        /// <summary>
        /// The help text names only the local machine and current user roots, though key parsing in
        /// Reg also accepts HKEY_CLASSES_ROOT.
        /// </summary>
        private static void UsageHelp()
        {
            Console.WriteLine("GalriTo WinCE registry utility");
            Console.WriteLine(REG_VERSION);
            Console.WriteLine();
            Console.WriteLine("REG /F");
            Console.WriteLine("REG /S | /S+ key [file]");
            Console.WriteLine("REG /R [file]");
            Console.WriteLine("REG /D [file]");
            Console.WriteLine();
            Console.WriteLine(" key\tWinCE registry key pathname. Key must starts with");
            Console.WriteLine("\tHKEY_LOCAL_MACHINE or with HKEY_CURRENT_USER");
            Console.WriteLine(" file\tComplete pathname\\filename.xml for import/export data");
            Console.WriteLine("\tIf not specified the default is \\Flash Disk\\ultraxreg.xml");
            Console.WriteLine("  /F\tRestore all the registry to factory default.");
            Console.WriteLine("  /S\tExport the key with all values and each subkeys.");
            Console.WriteLine("\tIf file already exist, it's erased");
            Console.WriteLine("  /S+\tExport the key as /S but append the key to file.");
            Console.WriteLine("  /R\tImport the key saved from the file");
            Console.WriteLine("\tIf not specified the default is \\Flash Disk\\ultraxreg.xml");
            Console.WriteLine("  /D\tExport user settings");
            Console.WriteLine("\tIf not specified the default is \\Flash Disk\\xsettings.xml");
            Console.WriteLine("\tImportant! For automatic settings restore the filename");
            Console.WriteLine("\tmust be equal to xsettings.xml");
            Console.WriteLine("\tand saved in \\Flash Disk\\ or \\Storage Card\\");
            Console.WriteLine();
            Console.WriteLine("Example:");
            Console.WriteLine("  REG /S HKEY_LOCAL_MACHINE\\Parameters \"\\Hard Disk\\params.xml\"");
            Console.WriteLine("\tExports HKEY_LOCAL_MACHINE\\Parameters keys and values");
            Console.WriteLine("\ton the USB drive in the params.xml file.");
        }


        /// <summary>
        /// Holds the export and import logic; the xmldoc field is used only by AppendReg and by the
        /// BrowseKey overload that builds DOM nodes.
        /// </summary>
        public class Reg
        {

            /// <summary>
            /// Name of the root element; AppendReg refuses a file whose root has any other name,
            /// while RestoreReg does not check it.
            /// </summary>
            const string REGHEADER = "WinCEReg";

            XmlDocument xmldoc = new XmlDocument();

            /// <summary>
            /// Picks the root by a case-sensitive prefix and rewrites key to the path below it, for
            /// example "HKEY_LOCAL_MACHINE\Comm\FTPD" gives LocalMachine and key "Comm\FTPD". It
            /// returns null, leaving key unchanged, for any other prefix.
            /// </summary>
            private RegistryKey FindRootKey(ref string key)
            {
                RegistryKey root;
                if (key.StartsWith("HKEY_LOCAL_MACHINE"))
                {
                    root = Microsoft.Win32.Registry.LocalMachine;
                }
                else if (key.StartsWith("HKEY_CURRENT_USER"))
                {
                    root = Microsoft.Win32.Registry.CurrentUser;
                }
                else if (key.StartsWith("HKEY_CLASSES_ROOT"))
                {
                    root = Microsoft.Win32.Registry.ClassesRoot;
                }
                else
                {
                    return null;
                }
                // A bare root such as "HKEY_CURRENT_USER", or one ending in a single backslash,
                // leaves key as an empty string.
                int sep = key.IndexOf('\\');
                if (sep != -1)
                {
                    string subkey = key.Substring(sep);
                    if (subkey.Length > 1)
                    {
                        key = (subkey.Substring(1));
                    }
                    else
                    {
                        key = "";
                    }
                }
                else
                {
                    key = "";
                }
                return (root);
            }

            /// <summary>
            /// Same prefix rules as FindRootKey, but opens the key itself; a bare root name returns
            /// the root key object.
            /// </summary>
            private RegistryKey FindSubKey(string key)
            {
                RegistryKey root;
                if (key.StartsWith("HKEY_LOCAL_MACHINE"))
                {
                    root = Microsoft.Win32.Registry.LocalMachine;
                }
                else if (key.StartsWith("HKEY_CURRENT_USER"))
                {
                    root = Microsoft.Win32.Registry.CurrentUser;
                }
                else if (key.StartsWith("HKEY_CLASSES_ROOT"))
                {
                    root = Microsoft.Win32.Registry.ClassesRoot;
                }
                else
                {
                    return null;
                }
                int sep = key.IndexOf('\\');
                if (sep != -1)
                {
                    string subkey = key.Substring(sep);
                    if (subkey.Length > 1)
                    {
                        // OpenSubKey opens read-only and returns null when the key does not exist,
                        // which every caller treats as a missing key.
                        return (root.OpenSubKey(subkey.Substring(1)));
                    }
                    else
                    {
                        return (root);
                    }
                }
                else
                {
                    return (root);
                }
            }

            /// <summary>
            /// Turns a value into the text stored in the Data attribute; RestoreReg must decode
            /// each kind the same way.
            /// </summary>
            string GetValueData(object value, RegistryValueKind valueKind)
            {
                StringBuilder sb;
                switch (valueKind)
                {
                    case RegistryValueKind.Binary:
                        byte[] bin = ((byte[])value);
                        sb = new StringBuilder(1024);
                        foreach (byte bbin in bin)
                        {
                            // Each byte becomes two lowercase hex digits, so bytes 0x01, 0xAB
                            // become "01ab".
                            sb.Append(String.Format("{0:x2}", bbin));
                        }
                        return (sb.ToString());

                    case RegistryValueKind.MultiString:
                        string[] strings = ((string[])value);
                        sb = new StringBuilder(1024);
                        foreach (string ss in strings)
                        {
                            // Strings are UTF-16 bytes in hex, with "0000", one null character,
                            // between them: ["ab","c"] becomes "61006200" + "0000" + "6300".
                            // RestoreReg splits on that null to get the strings back.
                            if (sb.Length > 0)
                            {
                                //First placeholder
                                sb.Append(String.Format("{0:x2}", 0x0));
                                //Second placeholder
                                sb.Append(String.Format("{0:x2}", 0x0));

                            }

                            byte[] bss = new UnicodeEncoding().GetBytes(ss);

                            foreach (byte bbss in bss)
                            {
                                sb.Append(String.Format("{0:x2}", bbss));
                            }
                        }
                        return (sb.ToString());

                    // A value whose kind could not be read is stored with empty data.
                    case RegistryValueKind.Unknown:
                        return (String.Empty);
                }
                // ASCII chars are written as they are. Any char at 0x80 or above becomes "&#" +
                // decimal + ";". For example, 'é' (233) becomes "&#233;". The XML writer then
                // escapes the '&', so the sequence reaches RestoreReg intact and is decoded there.
                if (valueKind == RegistryValueKind.String)
                {
                    string svalue = (string)value;
                    sb = new StringBuilder(1024);
                    foreach (char ch in svalue)
                    {
                        if (ch < 0x80)
                        {
                            sb.Append(ch);
                        }
                        else
                        {
                            sb.Append("&#" + String.Format("{0:d2}", (int)ch) + ";");
                        }
                    }
                    return (sb.ToString());
                }
                // Remaining kinds, such as DWord, QWord and ExpandString, use ToString, so a DWord
                // of 1000 is stored as the decimal text "1000".
                return value.ToString();
            }

            /// <summary>
            /// DOM form of the walk, used by AppendReg to add a key tree under an already loaded
            /// root. Unlike the writer form, a failing GetValueKind here is not caught.
            /// </summary>
            private void BrowseKey(RegistryKey key, XmlNode xmlnode)
            {
                XmlElement xmlkey;
                xmlkey = (xmldoc.CreateElement("Key"));
                xmlkey.SetAttribute("Name", key.Name);
                XmlNode child = xmlnode.AppendChild(xmlkey);
                Console.Write(".");
                // Values are added before subkeys so that, in file order, every Value element
                // follows its own Key start tag and comes before any child Key, which is how
                // RestoreReg assigns values to keys.
                string[] valuenames = key.GetValueNames();
                foreach (string valuename in valuenames)
                {
                    XmlElement valuexml;
                    valuexml = xmldoc.CreateElement("Value");
                    RegistryValueKind valuekind = key.GetValueKind(valuename);
                    valuexml.SetAttribute("Name", valuename);
                    valuexml.SetAttribute("Type", ((int)valuekind).ToString());
                    valuexml.SetAttribute("Data", GetValueData(key.GetValue(valuename), valuekind));
                    child.AppendChild(valuexml);
                }
                string[] subkeynames = key.GetSubKeyNames();
                foreach (string keyname in subkeynames)
                {
                    // Each subkey is disposed after its subtree is written; the recursion is as
                    // deep as the key tree.
                    using (RegistryKey subkey = key.OpenSubKey(keyname))
                    {
                        BrowseKey(subkey, child);
                    }
                }
            }

            /// <summary>
            /// Streaming form of the walk, used by SaveReg and SaveRegList. Each Key carries the
            /// full key name, so RestoreReg needs no nesting to rebuild paths.
            /// </summary>
            private void BrowseKey(RegistryKey key, XmlTextWriter xml)
            {
                xml.WriteStartElement("Key");
                xml.WriteAttributeString("Name", key.Name);
                Console.Write(".");
                // Key values
                string[] valuenames = key.GetValueNames();
                RegistryValueKind valuekind;
                foreach (string valuename in valuenames)
                {
                    xml.WriteStartElement("Value");
                    // A kind that cannot be read is recorded as Unknown, and GetValueData then
                    // writes empty data for it.
                    try
                    {
                        valuekind = key.GetValueKind(valuename);
                    }
                    catch
                    {
                        valuekind = RegistryValueKind.Unknown;
                    }
                    xml.WriteAttributeString("Name", valuename);
                    xml.WriteAttributeString("Type", ((int)valuekind).ToString());
                    xml.WriteAttributeString("Data", GetValueData(key.GetValue(valuename), valuekind));
                    xml.WriteEndElement();
                }

                string[] subkeynames = key.GetSubKeyNames();
                foreach (string keyname in subkeynames)
                {
                    using (RegistryKey subkey = key.OpenSubKey(keyname))
                    {
                        BrowseKey(subkey, xml);
                    }
                }
                // Closed only after all subkeys, so child Key elements nest inside their parent.
                xml.WriteEndElement();
            }

            /// <summary>
            /// Loads the whole file into xmldoc, appends one Key tree under its WinCEReg root and
            /// saves the file back. Main calls it only when the file exists.
            /// </summary>
            public bool AppendReg(string key, string file)
            {
                RegistryKey skey;
                bool ret = false;
                skey = FindSubKey(key);
                if (skey == null)
                {
                    return (false);
                }

                try
                {
                    // With no resolver, loading does not fetch external resources referenced by
                    // the document.
                    xmldoc.XmlResolver = null;
                    xmldoc.Load(file);
                    XmlNode root = xmldoc.DocumentElement;
                    // If the root has another name, nothing is appended and ret stays false.
                    if (String.Compare(root.Name, REGHEADER) == 0)
                    {
                        BrowseKey(skey, root);
                        ret = true;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine();
                    Console.WriteLine(e.Message);
                    ret = false;
                }
                // Closing the key and saving run after the load step whatever its outcome, and a
                // save error also makes the result false.
                try
                {
                    if (skey != null)
                    {
                        skey.Close();
                    }
                    xmldoc.Save(file);
                }
                catch (Exception e)
                {
                    Console.WriteLine();
                    Console.WriteLine(e.Message);
                    ret = false;
                }


                return (ret);
            }

            /// <summary>
            /// Writes one key tree to a new file under a WinCEReg root, replacing any existing
            /// file, and returns false if the key is missing or writing throws.
            /// </summary>
            public bool SaveReg(string key, string file)
            {
                RegistryKey skey;
                XmlTextWriter xmltxt = null;
                bool ret = false;
                skey = FindSubKey(key);
                if (skey == null)
                {
                    return (ret);
                }
                try
                {
                    // Creating the writer truncates an existing file, as the usage text says for
                    // /S.
                    xmltxt = new XmlTextWriter(file, Encoding.UTF8);
                    xmltxt.Formatting = System.Xml.Formatting.Indented;
                    xmltxt.WriteStartElement(REGHEADER);
                    BrowseKey(skey, xmltxt);
                    ret = true;
                }
                catch (Exception e)
                {
                    Console.WriteLine();
                    Console.WriteLine(e.Message);
                    ret = false;
                }
                finally
                {
                    // The finally block closes the registry key and, if a writer exists, closes
                    // the root element and flushes the file, on both success and failure.
                    skey.Close();
                    if (xmltxt != null)
                    {
                        xmltxt.WriteEndElement();
                        xmltxt.Flush();
                        xmltxt.Close();
                    }
                }
                return (ret);
            }

            /// <summary>
            /// Writes several key trees into one file under a single WinCEReg root, in list order.
            /// Keys that cannot be opened are skipped, but any exception stops the export and the
            /// result is false.
            /// </summary>
            public bool SaveRegList(string[] keylist, string file)
            {
                RegistryKey skey;
                XmlTextWriter xmltxt = null;
                bool ok = true;
                try
                {
                    xmltxt = new XmlTextWriter(file, Encoding.UTF8);
                    xmltxt.Formatting = Formatting.Indented;
                    xmltxt.WriteStartElement(REGHEADER);
                }
                catch (Exception e)
                {
                    Console.WriteLine();
                    Console.WriteLine("SaveRegList() " + e.Message);
                    ok = false;
                }

                if (ok)
                {
                    foreach (string key in keylist)
                    {
                        try
                        {
                            skey = FindSubKey(key);
                            // A missing key is silently skipped and the export goes on with the
                            // next entry.
                            if (skey == null) continue;
                            BrowseKey(skey, xmltxt);
                            skey.Close();
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine();
                            Console.WriteLine(e.Message);
                            // The first failure ends the loop, and the remaining keys are not
                            // exported.
                            ok = false;
                            break;
                        }
                    }
                }

                // The root is closed and the file flushed only when every step so far succeeded.
                if (ok && xmltxt != null)
                {
                    try
                    {
                        xmltxt.WriteEndElement();
                        xmltxt.Flush();
                        xmltxt.Close();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine();
                        Console.WriteLine(e.Message);
                        ok = false;
                    }
                }
                if (ok)
                {
                    return true;
                }

                // On failure the writer is closed without writing the end of the root element, and
                // errors from that close are ignored.
                if (xmltxt != null)
                {
                    try
                    {
                        xmltxt.Close();
                    }
                    catch
                    {
                    }
                }
                return (false);
            }

            /// <summary>
            /// Streams the file with XmlTextReader and applies each Value to the key named by the
            /// most recent Key element, creating keys as needed. Returns false on the first
            /// exception, and values written before it stay in the registry.
            /// </summary>
            public bool RestoreReg(string file)
            {
                string key = "";
                bool ret = true;
                RegistryKey rk = null;
                RegistryKey srk = null;
                XmlTextReader xmlr = new XmlTextReader(file);
                // Skipping whitespace nodes leaves only elements and other content for the read
                // loop.
                xmlr.WhitespaceHandling = WhitespaceHandling.None;
                xmlr.XmlResolver = null;
                try
                {
                    while (xmlr.Read())
                    {
                        if (xmlr.NodeType == XmlNodeType.Element)
                        {
                            // Elements are read in flat order, so the nesting written by BrowseKey
                            // is ignored and only the full Name attribute locates the key.
                            if (String.Compare(xmlr.Name, "Key") == 0)
                            {
                                key = xmlr.GetAttribute("Name");
                                // FindRootKey strips the root prefix in place, so key then holds
                                // the relative path passed to CreateSubKey.
                                rk = FindRootKey(ref key);
                                if (rk != null)
                                {

                                    // CreateSubKey also opens an existing key. Missing keys
                                    // are created before their values are set. The key of the
                                    // previous Key element is closed first. A key that cannot be
                                    // created throws and ends the import, so its values are not
                                    // written into the previous key.
                                    if (srk != null)
                                    {
                                        srk.Close();
                                    }
                                    srk = rk.CreateSubKey(key);
                                    // The root is flushed so the created key is committed, then
                                    // closed, since only srk is used afterwards.
                                    rk.Flush();
                                    rk.Close();
                                    Console.Write(".");
                                }
                            }
                            else if (String.Compare(xmlr.Name, "Value") == 0)
                            {
                                // srk is used only for its full Name: Registry.SetValue takes a
                                // key name string, opens or creates that key and writes the value.
                                if (srk.Name != null)
                                {
                                    // Type holds the integer value of RegistryValueKind as written
                                    // by BrowseKey.
                                    RegistryValueKind kind = (RegistryValueKind)int.Parse(xmlr.GetAttribute("Type"));
                                    string name = xmlr.GetAttribute("Name");
                                    string data = xmlr.GetAttribute("Data");
                                    int i;
                                    switch (kind)
                                    {

                                        case RegistryValueKind.Binary:
                                            // Two hex digits per byte: "01ab" gives a 2-byte array
                                            // of 0x01, 0xAB.
                                            byte[] bdata = new byte[data.Length / 2];
                                            i = 0;
                                            for (int h = 0; h < data.Length; h += 2)
                                            {
                                                bdata[i++] = Convert.ToByte(data.Substring(h, 2), 16);
                                            }
                                            Registry.SetValue(srk.Name, name, bdata, kind);
                                            break;

                                        case RegistryValueKind.MultiString:
                                            byte[] ddata = new byte[data.Length / 2];
                                            i = 0;
                                            for (int h = 0; h < data.Length; h += 2)
                                            {
                                                ddata[i++] = Convert.ToByte(data.Substring(h, 2), 16);
                                            }
                                            // The decoded UTF-16 text keeps the null separators
                                            // written by GetValueData, so "6100620000006300"
                                            // becomes "ab\0c" and splits into ["ab","c"].
                                            string text = Encoding.Unicode.GetString(ddata, 0, i);
                                            string[] strings = text.Split('\0');
                                            Registry.SetValue(srk.Name, name, strings, kind);
                                            break;

                                        case RegistryValueKind.Unknown:
                                            // Without a kind argument the empty string is written
                                            // as a plain string value.
                                            Registry.SetValue(srk.Name, name, "");
                                            break;

                                        case RegistryValueKind.String:
                                            StringBuilder dataconv = new StringBuilder(1024);
                                            int pos = 0, poso;
                                            // Decodes the "&#n;" sequences made by GetValueData.
                                            // For "a&#233;b": "a" is copied, pos moves past "&#"
                                            // to 3, the semicolon is 3 characters on, "233"
                                            // becomes 'é', and pos jumps to 7, after the
                                            // semicolon.
                                            while ((poso = data.IndexOf("&#", pos)) != -1)
                                            {
                                                dataconv.Append(data.Substring(pos, poso - pos));
                                                poso += 2;
                                                pos = poso;
                                                poso = data.IndexOf(';', pos) - pos;
                                                dataconv.Append((Char)int.Parse(data.Substring(pos, poso)));
                                                poso += 1;
                                                pos += poso;
                                            }
                                            // Copies whatever follows the last sequence, "b" in
                                            // the example, or the whole string when there is none.
                                            dataconv.Append(data, pos, data.Length - pos);
                                            Registry.SetValue(srk.Name, name,
                                                dataconv.ToString(), kind);
                                            break;

                                        // Expandable strings were exported with ToString and are
                                        // written back as stored text with the same kind.
                                        case RegistryValueKind.ExpandString:
                                            Registry.SetValue(srk.Name, name,
                                                data, kind);
                                            break;
                                        default:
                                            // DWord, QWord and other kinds reach here as the
                                            // decimal or plain text GetValueData wrote, passed
                                            // with the kind read from the file.
                                            Registry.SetValue(srk.Name, name, data, kind);
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Any parse or registry error ends the import with false, and keys and values
                    // written earlier are kept.
                    ret = false;
                }
                finally
                {
                    // The reader is closed whether or not the import succeeded.
                    xmlr.Close();
                }

                return (ret);
            }
        }
    }
}
