// Stand-in for the Windows Script Host shortcut object (COM library IWshRuntimeLibrary), which only
// Windows has. A shortcut is a plain text file at its path, one "Name=value" line per property.
using System.Collections.Generic;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    public class WshShell
    {
        /// <summary>
        /// Returns the shortcut at that path, read back from the file when it exists; nothing is
        /// written until Save.
        /// </summary>
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }

        private sealed class WshShortcut : IWshShortcut
        {
            private readonly string path;

            public WshShortcut(string path)
            {
                this.path = path;
                if (File.Exists(path))
                {
                    var values = new Dictionary<string, string>();
                    foreach (var line in File.ReadAllLines(path))
                    {
                        int index = line.IndexOf('=');
                        if (index > 0)
                        {
                            values[line.Substring(0, index)] = line.Substring(index + 1);
                        }
                    }
                    values.TryGetValue(nameof(this.TargetPath), out var target);
                    values.TryGetValue(nameof(this.WorkingDirectory), out var workingDirectory);
                    values.TryGetValue(nameof(this.IconLocation), out var icon);
                    this.TargetPath = target;
                    this.WorkingDirectory = workingDirectory;
                    this.IconLocation = icon;
                }
            }

            public string TargetPath { get; set; }
            public string WorkingDirectory { get; set; }
            public string IconLocation { get; set; }

            /// <summary>
            /// Creates the folder first: on Windows the desktop and Start-menu folders always exist.
            /// </summary>
            public void Save()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(this.path)));
                File.WriteAllLines(this.path, new[]
                {
                    nameof(this.TargetPath) + "=" + this.TargetPath,
                    nameof(this.WorkingDirectory) + "=" + this.WorkingDirectory,
                    nameof(this.IconLocation) + "=" + this.IconLocation,
                });
            }
        }
    }
}
