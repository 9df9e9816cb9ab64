// Stand-in for the Windows Installer API (WixToolset.Dtf.WindowsInstaller over msi.dll), which only
// Windows has: only the types and members that MsiLauncher calls. A package is a plain text file of
// "Property=Value" lines (its Property table; ProductCode, ProductName, ProductVersion, Manufacturer).
// Installing one records its product under the Uninstall registry key, per user when ALLUSERS=0,
// else per machine; ConfigureProduct(..., InstallState.Absent, ...) removes that record.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WixToolset.Dtf.WindowsInstaller
{
    public enum InstallUIOptions
    {
        NoChange = 0,
        Default = 1,
        Silent = 2,
    }

    [Flags]
    public enum InstallLogModes
    {
        None = 0,
        FatalExit = 1 << 0,
        Error = 1 << 1,
        Warning = 1 << 2,
        Info = 1 << 4,
        ActionStart = 1 << 8,
        ActionData = 1 << 9,
        Progress = 1 << 10,
        CommonData = 1 << 11,
        Terminate = 1 << 13,
    }

    public enum InstallMessage
    {
        FatalExit = 0x00000000,
        Error = 0x01000000,
        Warning = 0x02000000,
        Info = 0x04000000,
        ActionStart = 0x08000000,
        ActionData = 0x09000000,
        Progress = 0x0A000000,
        CommonData = 0x0B000000,
        Terminate = 0x0D000000,
    }

    public enum MessageButtons { OK = 0 }

    public enum MessageIcon { None = 0 }

    public enum MessageDefaultButton { Button1 = 0 }

    public enum MessageResult { None = 0, OK = 1, Cancel = 2 }

    public enum InstallState { Absent = 2, Local = 3 }

    public enum DatabaseOpenMode { ReadOnly = 0 }

    public delegate MessageResult ExternalUIRecordHandler(
        InstallMessage messageType,
        Record messageRecord,
        MessageButtons buttons,
        MessageIcon icon,
        MessageDefaultButton defaultButton);

    public class InstallerException : Exception
    {
        public InstallerException(string message)
            : base(message)
        {
        }
    }

    public class Record
    {
        private readonly object[] fields;

        public Record(params object[] fields)
        {
            this.fields = fields;
        }

        public int FieldCount => this.fields.Length;

        /// <summary>
        /// Field numbers start at 1 and map to the array from 0, so field 0, which a Windows
        /// Installer record reserves for its format template, throws here.
        /// </summary>
        public int GetInteger(int field) => Convert.ToInt32(this.fields[field - 1]);

        public string GetString(int field) => Convert.ToString(this.fields[field - 1]);

        public override string ToString() => string.Join(" ", this.fields.Select((f, i) => (i + 1) + ": " + f));
    }

    public class Database : IDisposable
    {
        internal Dictionary<string, string> Properties { get; }

        public Database(string filePath, DatabaseOpenMode mode)
        {
            this.Properties = ReadProperties(filePath);
        }

        internal static Dictionary<string, string> ReadProperties(string filePath)
        {
            var properties = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var line in File.ReadAllLines(filePath))
            {
                int index = line.IndexOf('=');
                if (index > 0)
                {
                    properties[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }
            }
            return properties;
        }

        /// <summary>
        /// Only queries of the Property table, optionally filtered by one property name.
        /// </summary>
        public View OpenView(string sql)
        {
            var query = Regex.Match(sql, @"FROM\s+`?Property`?(\s+WHERE\s+`?Property`?\s*=\s*'(?<name>[^']*)')?", RegexOptions.IgnoreCase);
            if (!query.Success)
            {
                throw new InstallerException("Only the Property table can be queried: " + sql);
            }
            var name = query.Groups["name"];
            return new View(this.Properties.Where(p => !name.Success || p.Key == name.Value).Select(p => p.Value));
        }

        /// <summary>
        /// Releases nothing and ignores the open mode, while the real Database closes its handle to
        /// the package.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class View : IDisposable
    {
        private readonly IEnumerable<string> values;
        private IEnumerator<string> cursor;

        internal View(IEnumerable<string> values)
        {
            this.values = values;
        }

        public void Execute()
        {
            this.cursor = this.values.ToList().GetEnumerator();
        }

        public Record Fetch()
        {
            return this.cursor.MoveNext() ? new Record(this.cursor.Current) : null;
        }

        public void Dispose()
        {
        }
    }

    public static class Installer
    {
        private const string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        private static InstallUIOptions uiLevel = InstallUIOptions.Default;
        private static ExternalUIRecordHandler uiHandler;
        private static InstallLogModes uiModes;

        /// <summary>
        /// The level is only stored and returned; nothing in this class reads it, so unlike msi.dll
        /// it never shows or hides any installer UI.
        /// </summary>
        public static InstallUIOptions SetInternalUI(InstallUIOptions uiOptions)
        {
            var previous = uiLevel;
            uiLevel = uiOptions;
            return previous;
        }

        public static ExternalUIRecordHandler SetExternalUI(ExternalUIRecordHandler uiHandler, InstallLogModes messageFilter)
        {
            var previous = Installer.uiHandler;
            Installer.uiHandler = uiHandler;
            uiModes = messageFilter;
            return previous;
        }

        public static void InstallProduct(string packagePath, string commandLine)
        {
            var properties = Database.ReadProperties(packagePath);
            foreach (Match property in Regex.Matches(commandLine ?? string.Empty, @"(\w+)=(""[^""]*""|\S*)"))
            {
                properties[property.Groups[1].Value] = property.Groups[2].Value.Trim('"');
            }
            if (!properties.TryGetValue("ProductCode", out var productCode) || !Guid.TryParse(productCode, out var code))
            {
                Send(InstallMessage.Error, "Package '" + packagePath + "' has no valid ProductCode");
                throw new InstallerException("Invalid package: " + packagePath);
            }

            // Only Progress, Error and Terminate messages are sent, with a fixed total of three
            // ticks; a real install also reports action starts, action data and info messages.
            const int ticks = 3;
            Send(InstallMessage.Progress, 3, ticks);
            properties.TryGetValue("ALLUSERS", out var allUsers);
            var hive = allUsers == "0" ? Registry.CurrentUser : Registry.LocalMachine;
            using (var key = hive.CreateSubKey(uninstallKey + code.ToString("B").ToUpperInvariant()))
            {
                Send(InstallMessage.Progress, 2, 1);
                properties.TryGetValue("ProductName", out var name);
                properties.TryGetValue("ProductVersion", out var version);
                properties.TryGetValue("Manufacturer", out var manufacturer);
                key.SetValue("DisplayName", name ?? string.Empty);
                key.SetValue("DisplayVersion", version ?? string.Empty);
                key.SetValue("Publisher", manufacturer ?? string.Empty);
                Send(InstallMessage.Progress, 2, 1);
                key.SetValue("WindowsInstaller", 1);
                key.SetValue("UninstallString", "MsiExec.exe /X" + code.ToString("B").ToUpperInvariant());
                Send(InstallMessage.Progress, 2, 1);
            }
            Send(InstallMessage.Terminate, 0);
        }

        /// <summary>
        /// installLevel and commandLine are ignored here, unlike msi.dll, which applies both to the
        /// product.
        /// </summary>
        public static void ConfigureProduct(string productCode, int installLevel, InstallState installState, string commandLine)
        {
            if (installState != InstallState.Absent)
            {
                throw new NotSupportedException("Only removal is supported by this stand-in");
            }
            string keyName = uninstallKey + Guid.Parse(productCode).ToString("B").ToUpperInvariant();
            bool removed = false;
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (var key = hive.OpenSubKey(keyName))
                {
                    if (key == null)
                    {
                        continue;
                    }
                }
                hive.DeleteSubKeyTree(keyName);
                removed = true;
            }
            if (!removed)
            {
                throw new InstallerException("Unknown product " + productCode);
            }
        }

        private static void Send(InstallMessage message, params object[] fields)
        {
            var modes = (InstallLogModes)(1 << ((int)message >> 24));
            if (uiHandler != null && (uiModes & modes) != 0)
            {
                uiHandler(message, new Record(fields), MessageButtons.OK, MessageIcon.None, MessageDefaultButton.Button1);
            }
        }
    }
}
