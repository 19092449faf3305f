using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace solbeto.Helper
{
    /// <summary>
    /// A small UTF-8 text file holding one entry per line, under
    /// <c>%LocalAppData%\OBLAREX\</c>.
    /// </summary>
    public sealed class BeamQrLineFile
    {
        private readonly string _path;

        public BeamQrLineFile(string path)
        {
            _path = path;
        }

        public static string DefaultPath(string fileName)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OBLAREX", fileName);
        }

        /// <summary>
        /// True while the last Read found the file but could not read it. Write then leaves the
        /// file as it is, so a list built without its lines does not replace them.
        /// </summary>
        public bool Unreadable { get; private set; }

        /// <summary>Every non-blank line; a missing or unreadable file is empty (see Unreadable).</summary>
        public List<string> Read()
        {
            var lines = new List<string>();
            try
            {
                Unreadable = false;
                if (!File.Exists(_path)) return lines;
                // ReadAllLines reads everything before the loop starts, so a read error leaves the
                // list empty.
                foreach (string line in File.ReadAllLines(_path, Utf8NoBom))
                    if (!string.IsNullOrWhiteSpace(line)) lines.Add(line.TrimEnd());
            }
            catch (Exception)
            {
                // Unreadable — the list is empty, and Unreadable tells it from an empty file.
                Unreadable = true;
            }
            return lines;
        }

        /// <summary>False when the file could not be written, or the last Read could not read it.</summary>
        public bool Write(IEnumerable<string> lines)
        {
            if (Unreadable) return false;
            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Same write-temp-then-swap as WebStorageMirrorFile, for the same reason.
                string temp = _path + ".tmp";
                // The lines are enumerated during the write. If that enumeration throws, the
                // result is false and the file is left as it was.
                File.WriteAllLines(temp, lines, Utf8NoBom);
                if (File.Exists(_path)) File.Replace(temp, _path, null);
                else File.Move(temp, _path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
    }
}
