/*
 * Checks and moves a fixed set of module folders between the game's Modules directory and the
 * project's Modules directory on one NTFS volume, and links them back with directory junctions.
 * Native keeps open handles on every directory it has checked and shares them without delete
 * access, so those paths cannot be renamed or removed while the object lives. Each move, mount or
 * unmount is checked against a file identity the caller got from an earlier Inspect. Main exposes
 * only Inspect through a line-based JSON loop on standard input and output.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace Zalvono.ProjectMigration
{
    /// <summary>
    /// Snapshot that Inspect returns for one module slot. Identity is the volume serial plus the
    /// 64-bit file index; Target is filled only when the slot is a junction.
    /// </summary>
    public sealed class Entry
    {
        public string Path;
        public string Identity;
        public string Volume;
        public bool Reparse;
        public string Target;
    }

    /// <summary>
    /// Construction validates and pins the game root; Dispose releases every pinned handle. Later
    /// calls add more pinned directories to the same held list.
    /// </summary>
    public sealed class Native : IDisposable
    {
        /// <summary>
        /// Access rights, flags, attribute bits, the mount-point reparse tag and the get/set
        /// reparse control codes, used through the Win32 calls below.
        /// </summary>
        const uint ReadAttributes = 0x80;
        const uint Delete = 0x00010000;
        const uint GenericWrite = 0x40000000;
        const uint Backup = 0x02000000;
        const uint OpenReparse = 0x00200000;
        const uint ReparseAttribute = 0x00000400;
        const uint MountTag = 0xA0000003;
        const uint GetReparse = 0x000900a8;
        const uint SetReparse = 0x000900a4;
        /// <summary>
        /// Only these folder names can be resolved by Slot, so no other folder can be touched.
        /// </summary>
        static readonly string[] Names = { "Bannerlord.Harmony", "Bannerlord.ButterLib", "Bannerlord.UIExtenderEx", "Bannerlord.MBOptionScreen", "ROT-Core", "ROT-Content", "ROT-Map", "ROT-Dragon", "Coop", "ZalvonoRP" };
        readonly string game;
        readonly string project;
        /// <summary>
        /// held owns the pinned handles; locked holds their normalized paths so each directory is
        /// opened only once.
        /// </summary>
        readonly List<SafeFileHandle> held = new List<SafeFileHandle>();
        readonly HashSet<string> locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Laid out as BY_HANDLE_FILE_INFORMATION. Serial is the volume serial, and
        /// IndexHigh/IndexLow form the file index that Id uses.
        /// </summary>
        struct Info
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
            public uint Serial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle file, out Info info);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle file, uint control, byte[] input, uint inputSize, byte[] output, uint outputSize, out uint returned, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFileInformationByHandle(SafeFileHandle file, int type, IntPtr data, uint size);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateDirectory(string path, IntPtr security);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string source, string target, uint flags);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetVolumePathName(string file, StringBuilder volume, uint length);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetVolumeInformation(string root, StringBuilder name, uint nameSize, out uint serial, out uint maxName, out uint flags, StringBuilder fs, uint fsSize);

        static void Win(bool ok)
        {
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        static string Full(string path)
        {
            // Refuses UNC paths, relative paths and any colon after the drive letter, such as
            // alternate data streams.
            if (String.IsNullOrEmpty(path) || path.StartsWith(@"\\") || !Path.IsPathRooted(path) || path.IndexOf(':', 2) >= 0)
                throw new IOException("Only absolute local paths are accepted");
            var result = Path.GetFullPath(path);
            // Strips a trailing backslash except on a drive root: "C:\Games\" becomes "C:\Games",
            // but "C:\" stays unchanged. This keeps the keys in locked consistent.
            return result.Length == 3 ? result : result.TrimEnd('\\');
        }

        static bool Same(string a, string b) { return String.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        static SafeFileHandle Open(string path, uint extra)
        {
            // Share mode 3 is read|write without delete, so the object cannot be renamed or
            // deleted by others while the handle is open. Disposition 3 opens only an existing
            // object. Backup semantics allow opening directories, and the reparse flag opens a
            // link itself rather than where it points.
            var handle = CreateFile(path, ReadAttributes | extra, 3u, IntPtr.Zero, 3u, Backup | OpenReparse, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                var error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(error);
            }
            return handle;
        }

        static Info Read(SafeFileHandle h)
        {
            Info info;
            Win(GetFileInformationByHandle(h, out info));
            // Attribute 0x10 is the directory bit, so any caller that goes through Read rejects
            // plain files.
            if ((info.Attributes & 0x10) == 0) throw new IOException("Expected directory");
            return info;
        }

        /// <summary>
        /// Gives a 25-character key: 8 hex digits of volume serial, a colon, then the 16-hex-digit
        /// file index. It stays the same across renames within the volume.
        /// </summary>
        static string Id(Info i) { return i.Serial.ToString("X8") + ":" + i.IndexHigh.ToString("X8") + i.IndexLow.ToString("X8"); }

        static string Volume(string path)
        {
            var root = new StringBuilder(1024);
            Win(GetVolumePathName(path, root, 1024));
            var fs = new StringBuilder(64);
            var name = new StringBuilder(256); uint serial, max, flags;
            Win(GetVolumeInformation(root.ToString(), name, 256, out serial, out max, out flags, fs, 64));
            if (fs.ToString() != "NTFS") throw new IOException("Migration requires NTFS");
            // Returns a key such as "C:\|" followed by the eight-digit serial, so two paths can be
            // compared for being on the same volume.
            return root.ToString().ToUpperInvariant() + "|" + serial.ToString("X8");
        }

        static string LinkTarget(SafeFileHandle h)
        {
            var buffer = new byte[16 * 1024]; uint n;
            Win(DeviceIoControl(h, GetReparse, null, 0, buffer, (uint)buffer.Length, out n, IntPtr.Zero));
            // The reparse buffer starts with the tag. Any reparse type other than a mount point,
            // such as a symbolic link, is refused.
            if (n < 16 || BitConverter.ToUInt32(buffer, 0) != MountTag) throw new IOException("Only an exact directory junction is accepted");
            var subOffset = BitConverter.ToUInt16(buffer, 8); var subLength = BitConverter.ToUInt16(buffer, 10);
            // Offsets and lengths are byte counts of UTF-16 text, so they must be even. At least 8
            // bytes are needed for the "\??\" prefix, and the name must fit inside the 16-byte
            // header plus the returned data.
            if (((subOffset | subLength) % 2) != 0 || subLength < 8 || 16 + subOffset + subLength > n) throw new IOException("Invalid junction data");
            var target = Encoding.Unicode.GetString(buffer, 16 + subOffset, subLength);
            if (!target.StartsWith(@"\??\") || target.StartsWith(@"\??\UNC\", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Non-local junction rejected");
            // Drops the four-character NT prefix, so "\??\C:\X" yields "C:\X", and then applies
            // the same local-path rules as Full.
            return Full(target.Substring(4));
        }

        /// <summary>
        /// Pins one directory. It refuses any reparse point so the path cannot be redirected
        /// through a link. If the check throws, the handle is closed.
        /// </summary>
        void HoldPlain(string path)
        {
            path = Full(path);
            if (locked.Contains(path)) return;
            var h = Open(path, 0);
            try
            {
                if ((Read(h).Attributes & ReparseAttribute) != 0) throw new IOException("Reparse ancestor rejected: " + path);
                held.Add(h); locked.Add(path);
            }
            catch { h.Dispose(); throw; }
        }

        void HoldAncestors(string path)
        {
            var chain = new List<string>();
            // Walks up until GetDirectoryName returns null at the root. "C:\A\B" gives C:\A\B,
            // C:\A, C:\. After the reverse, the root is pinned first and each parent is fixed
            // before its child is opened.
            for (var current = Full(path); current != null; current = Path.GetDirectoryName(current)) chain.Add(current);
            chain.Reverse();
            foreach (var directory in chain) HoldPlain(directory);
        }

        string Slot(string name, bool destination)
        {
            if (Array.IndexOf(Names, name) < 0) throw new IOException("Unmanaged module folder");
            // For example, Slot("Coop", true) gives project\Modules\Coop, and Slot("Coop", false)
            // gives game\Modules\Coop.
            return Path.Combine(destination ? project : game, "Modules", name);
        }

        public Native(string gameRoot, string projectRoot)
        {
            game = Full(gameRoot); project = Full(projectRoot);
            // Because the project sits directly under the game root, pinning the game's ancestors
            // also pins every ancestor of the project.
            if (!Same(project, Path.Combine(game, "Zalvono RP"))) throw new IOException("Project must be the exact Zalvono RP child of GameRoot");
            // Volume is called here only for its NTFS check. Any failure closes the handles held
            // so far before the exception leaves the constructor.
            try { HoldAncestors(game); HoldPlain(Path.Combine(game, "Modules")); Volume(game); }
            catch { Dispose(); throw; }
        }

        public void PrepareDirectories()
        {
            // Parents come before children in this order, so each CreateDirectory call has an
            // existing and already pinned parent.
            foreach (var directory in new[] { project, Path.Combine(project, "Modules"), Path.Combine(project, "State") })
            {
                if (!Directory.Exists(directory)) Win(CreateDirectory(directory, IntPtr.Zero));
                HoldPlain(directory); if (Volume(directory) != Volume(game)) throw new IOException("Cross-volume project rejected");
            }
        }

        public Entry Inspect(string name, bool destination)
        {
            var path = Slot(name, destination);
            // Pins the project folders so the destination slot's parent cannot change during the
            // check.
            if (destination) { HoldPlain(project); HoldPlain(Path.Combine(project, "Modules")); }
            try
            {
                // The handle is opened with the reparse flag, so a junction slot reports its own
                // identity, not the target's. A non-junction reparse point makes LinkTarget throw.
                using (var h = Open(path, 0)) { var i = Read(h); return new Entry { Path = path, Identity = Id(i), Volume = Volume(Path.GetDirectoryName(path)), Reparse = (i.Attributes & ReparseAttribute) != 0, Target = (i.Attributes & ReparseAttribute) != 0 ? LinkTarget(h) : null }; }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 2 || ex.NativeErrorCode == 3) { return null; }
        }

        public void Move(string name, bool forward, string identity)
        {
            HoldPlain(project); HoldPlain(Path.Combine(project, "Modules"));
            // forward=true moves from the game slot to the project slot, and forward=false moves
            // back.
            var source = Slot(name, !forward); var target = Slot(name, forward);
            if (Volume(Path.GetDirectoryName(source)) != Volume(Path.GetDirectoryName(target))) throw new IOException("Cross-volume move rejected");
            using (var h = Open(source, Delete))
            {
                // The rename goes through this same handle, so the object whose identity was just
                // checked is the one that moves.
                var before = Read(h); if ((before.Attributes & ReparseAttribute) != 0 || Id(before) != identity) throw new IOException("Source identity changed");
                // Builds FILE_RENAME_INFO. Its name length field sits at offset 16 on 64-bit and 8
                // on 32-bit, and the name follows 4 bytes later.
                var nameOffset = IntPtr.Size == 8 ? 20 : 12; var bytes = Encoding.Unicode.GetBytes(target);
                var data = Marshal.AllocHGlobal(nameOffset + bytes.Length + 2);
                try
                {
                    // Zero-fills the whole block. This leaves ReplaceIfExists false and
                    // RootDirectory null, so the rename fails if the target exists. It also adds a
                    // two-byte terminator.
                    Marshal.Copy(new byte[nameOffset + bytes.Length + 2], 0, data, nameOffset + bytes.Length + 2);
                    Marshal.WriteInt32(data, IntPtr.Size == 8 ? 16 : 8, bytes.Length);
                    Marshal.Copy(bytes, 0, IntPtr.Add(data, nameOffset), bytes.Length);
                    // Class 3 is FileRenameInfo.
                    Win(SetFileInformationByHandle(h, 3, data, (uint)(nameOffset + bytes.Length + 2)));
                }
                finally { Marshal.FreeHGlobal(data); }
                if (Id(Read(h)) != identity) throw new IOException("Moved identity changed");
            }
        }

        public Entry Mount(string name, string identity)
        {
            HoldPlain(project); HoldPlain(Path.Combine(project, "Modules"));
            var mount = Slot(name, false); var target = Slot(name, true);
            using (var t = Open(target, 0))
            {
                var info = Read(t); if ((info.Attributes & ReparseAttribute) != 0 || Id(info) != identity) throw new IOException("Mount target identity changed");
                // Fails if anything already exists at the game slot, so a junction is only ever
                // created in an empty place.
                Win(CreateDirectory(mount, IntPtr.Zero));
                using (var m = Open(mount, Delete | GenericWrite))
                {
                    var substitute = @"\??\" + target; var printable = target;
                    var substituteBytes = Encoding.Unicode.GetBytes(substitute); var printableBytes = Encoding.Unicode.GetBytes(printable);
                    // Mount-point layout: tag, data length, reserved, then offset and length pairs
                    // for the substitute and print names. Each name ends with a two-byte null. For
                    // a 10-character target, the print name is 20 bytes and the substitute is 28
                    // bytes. That makes 68 bytes in total, with a data length of 60 and a print
                    // offset of 30. The substitute offset stays 0.
                    var data = new byte[16 + substituteBytes.Length + 2 + printableBytes.Length + 2];
                    Array.Copy(BitConverter.GetBytes(MountTag), 0, data, 0, 4);
                    Array.Copy(BitConverter.GetBytes((ushort)(data.Length - 8)), 0, data, 4, 2);
                    Array.Copy(BitConverter.GetBytes((ushort)substituteBytes.Length), 0, data, 10, 2);
                    Array.Copy(BitConverter.GetBytes((ushort)(substituteBytes.Length + 2)), 0, data, 12, 2);
                    Array.Copy(BitConverter.GetBytes((ushort)printableBytes.Length), 0, data, 14, 2);
                    Array.Copy(substituteBytes, 0, data, 16, substituteBytes.Length);
                    Array.Copy(printableBytes, 0, data, 18 + substituteBytes.Length, printableBytes.Length);
                    uint returned; Win(DeviceIoControl(m, SetReparse, data, (uint)data.Length, null, 0, out returned, IntPtr.Zero));
                    // Reads the new junction back through LinkTarget to confirm it points at the
                    // expected folder.
                    if (!Same(LinkTarget(m), target)) throw new IOException("Created mount differs");
                }
            }
            return Inspect(name, false);
        }

        public void Unmount(string name, string identity, string mountIdentity)
        {
            HoldPlain(project); HoldPlain(Path.Combine(project, "Modules"));
            var mount = Slot(name, false); var target = Slot(name, true);
            using (var t = Open(target, 0))
            using (var m = Open(mount, Delete))
            {
                var beforeMount = Read(m); var beforeTarget = Read(t);
                // The mount must still be a junction with the recorded identity and must point at
                // the target. The target must still be a plain directory with the recorded
                // identity; otherwise nothing is deleted.
                if ((beforeMount.Attributes & ReparseAttribute) == 0 || Id(beforeMount) != mountIdentity || !Same(LinkTarget(m), target)
                    || (beforeTarget.Attributes & ReparseAttribute) != 0 || Id(beforeTarget) != identity)
                    throw new IOException("Mount identity/target changed; preserved");
                var pointer = Marshal.AllocHGlobal(1);
                // Class 4 is FileDispositionInfo. Because the handle was opened on the reparse
                // point itself, only the junction is marked for deletion. It goes when m closes at
                // the end of the using block, and the target's contents are untouched.
                try { Marshal.WriteByte(pointer, 1); Win(SetFileInformationByHandle(m, 4, pointer, 1)); } finally { Marshal.FreeHGlobal(pointer); }
            }
        }

        public void CommitRecord(string record, string temporaryName)
        {
            // Each record key maps to one fixed file, so callers cannot name an arbitrary
            // destination.
            string final; switch (record)
            {
            case "journal": final = Path.Combine(project, "State", "migration.json"); break;
            case "layout": final = Path.Combine(project, "install-layout.json"); break;
            case "addonSlot": final = Path.Combine(project, "State", "addon-slot.json"); break;
            case "update": final = Path.Combine(project, "State", "module-update.json"); break;
            default: throw new IOException("Unknown metadata record");
            }
            var prefix = Path.GetFileName(final) + ".";
            // The temporary name must be "<final name>.<guid>.tmp", for example "migration.json."
            // followed by a GUID and then ".tmp". The GUID text is the part between the prefix and
            // the last four characters.
            if (!temporaryName.StartsWith(prefix, StringComparison.Ordinal) || !temporaryName.EndsWith(".tmp", StringComparison.Ordinal) || !Guid.TryParse(temporaryName.Substring(prefix.Length, temporaryName.Length - prefix.Length - 4), out _))
                throw new IOException("Unexpected metadata temporary name");
            HoldPlain(project); HoldPlain(Path.GetDirectoryName(final));
            var temporary = Path.Combine(Path.GetDirectoryName(final), temporaryName);
            // The temporary file must exist, or Open throws. Directories and reparse points are
            // refused for both it and any existing final file.
            using (var h = Open(temporary, 0)) { Info info; Win(GetFileInformationByHandle(h, out info)); if ((info.Attributes & (ReparseAttribute | 0x10)) != 0) throw new IOException("Linked or non-file metadata rejected"); }
            if (File.Exists(final)) using (var h = Open(final, 0)) { Info info; Win(GetFileInformationByHandle(h, out info)); if ((info.Attributes & (ReparseAttribute | 0x10)) != 0) throw new IOException("Linked metadata target rejected"); }
            // Flags 0x1|0x8 replace an existing file and do not return until the move is written
            // through to disk.
            Win(MoveFileEx(temporary, final, 0x1 | 0x8));
        }

        /// <summary>
        /// Closes handles in reverse of pinning, children before parents. Clearing locked lets a
        /// later HoldPlain open them again.
        /// </summary>
        public void Dispose() { for (var i = held.Count - 1; i >= 0; i--) held[i].Dispose(); held.Clear(); locked.Clear(); }
    }

    static class ProjectInspect
    {
        static int Main(string[] args)
        {
            // UTF-8 without a byte order mark keeps every output line plain JSON.
            Console.InputEncoding = new UTF8Encoding(false); Console.OutputEncoding = new UTF8Encoding(false);
            // MaxJsonLength caps both request parsing and response serialization.
            var js = new JavaScriptSerializer { MaxJsonLength = 8192 };
            try
            {
                if (args.Length != 2) throw new ArgumentException("Game and project roots required.");
                using (var native = new Native(args[0], args[1]))
                {
                    // Signals that the roots passed validation and are pinned before any request
                    // is read.
                    Console.WriteLine("{\"ready\":true}");
                    string line;
                    // One request per line until end of input. A failing request writes an error
                    // line and the loop continues.
                    while ((line = Console.ReadLine()) != null)
                        try
                        {
                            var request = js.Deserialize<Request>(line);
                            if (request == null || request.action != "inspect") throw new ArgumentException("Only inspection is available.");
                            // entry is null when the slot does not exist.
                            Console.WriteLine(js.Serialize(new { ok = true, entry = native.Inspect(request.name, request.destination) }));
                        }
                        catch (Exception ex) { Console.WriteLine(js.Serialize(new { ok = false, error = ex.Message })); }
                }
                return 0;
            }
            catch (Exception ex) { Console.WriteLine(js.Serialize(new { ok = false, error = ex.Message })); return 1; }
        }

        /// <summary>
        /// Lower-case property names match the JSON keys that JavaScriptSerializer binds.
        /// </summary>
        public sealed class Request { public string action { get; set; } public string name { get; set; } public bool destination { get; set; } }
    }
}
