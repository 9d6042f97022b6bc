/*
 * Runs either as a command-line installer or as a browser native-messaging host that moves files
 * into the Windows Recycle Bin. Main picks the mode from the first argument. Install copies the
 * executable to a per-user folder, writes a host manifest and points a current-user registry key
 * at it. Any other first argument enters Serve, which reads length-prefixed JSON requests from
 * stdin. Each "trash" item goes through TrashOne, which resolves the real path, requires it under
 * a TVA root, applies folder, name, type and drive checks, and then calls Recycle; Handle
 * afterwards rescans the bin through BinOriginals to confirm each move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

// SYVIDOR tiny helper: Chrome native-messaging host that MOVES deleted files
// into the Windows Recycle Bin instead of deleting them on the spot.
//   --install    install exe + register host for Chrome (also the default with no args)
//   --uninstall  remove registry + install folder
//   --status     print install status
//   (other args) native-messaging serve loop (Chrome starts us this way)
static class SyvidorTrash
{
    // Allowed-origins list is written into generated host-manifest files that Chrome reads.
    static readonly string[] ORIGINS = new[] {
        "chrome-extension://EXTENSION_ID_1/",
        "chrome-extension://EXTENSION_ID_2/"
    };
    /// <summary>
    /// HOST is used as the manifest "name", the manifest file name and the last registry key
    /// segment, so all three stay in step.
    /// </summary>
    const string HOST = "com.syvidor.trash";
    /// <summary>
    /// Only reported back by the "ping" action.
    /// </summary>
    const string VERSION = "1";
    /// <summary>
    /// Opened under HKEY_CURRENT_USER; the key's default value holds the manifest path, which
    /// Install writes and Status reads.
    /// </summary>
    const string REG = @"Software\Google\Chrome\NativeMessagingHosts\" + HOST;
    /// <summary>
    /// The FOF_ values are OR'd together in Recycle, and ushort matches the fFlags field of both
    /// SHFILEOPSTRUCT layouts.
    /// </summary>
    const ushort FOF_SILENT = 0x0004, FOF_NOCONFIRMATION = 0x0010, FOF_ALLOWUNDO = 0x0040;
    const ushort FOF_NOERRORUI = 0x0400, FOF_WANTNUKEWARNING = 0x4000;
    /// <summary>
    /// TrashOne compares these with Path.GetExtension of the lower-cased final path, so entries
    /// must be lower case and keep the leading dot.
    /// </summary>
    static readonly string[] EXTS = new[] {
        ".mp4",".webm",".mov",".png",".jpg",".jpeg",".webp",".gif",".mp3",".wav",".m4a",".srt"
    };
    /// <summary>
    /// Matched exactly against each lower-cased folder segment below the root, so "backup" blocks
    /// "tva\backup\x.mp4" but not "tva\backups\x.mp4".
    /// </summary>
    static readonly string[] DENY_DIRS = new[] { "backup", "kcheck" };

    // test simulation switch, read from the environment
    static string SIM = (Environment.GetEnvironmentVariable("SYVIDOR_TRASH_SIM") ?? "").ToLowerInvariant();

    /// <summary>
    /// CreateFileW and GetFinalPathNameByHandleW are used together by FinalPath to turn a path into
    /// its resolved location.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr sec,
        uint disp, uint flags, IntPtr tmpl);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern uint GetFinalPathNameByHandleW(IntPtr h, StringBuilder buf, uint len, uint flags);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
    /// <summary>
    /// BinProblem casts the returned value straight to System.IO.DriveType.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern uint GetDriveTypeW(string root);
    /// <summary>
    /// Used by BinProblem to find the volume's braced name, which keys the per-volume BitBucket
    /// registry settings.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool GetVolumeNameForVolumeMountPointW(string mount, StringBuilder buf, uint len);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool GetVolumePathNameW(string path, StringBuilder buf, uint len);
    /// <summary>
    /// Used by KnownDownloads; on success the caller owns the returned buffer and frees it.
    /// </summary>
    [DllImport("shell32.dll")]
    static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags,
        IntPtr token, out IntPtr path);

    /// <summary>
    /// The main thread is a single-threaded apartment; the WinForms message box and the late-bound
    /// Shell.Application object in BinOriginals both run on it.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        string cmd = args.Length > 0 ? args[0] : "";
        // "--quiet" may appear in any position, and it routes Box output to the console. When
        // "--quiet" is the only argument, it is the first argument and falls through to Serve.
        bool quiet = Array.IndexOf(args, "--quiet") >= 0;
        try
        {
            // With no arguments at all, the program installs.
            if (cmd == "--install" || cmd == "") return Install(quiet);
            if (cmd == "--uninstall") return Uninstall(quiet);
            if (cmd == "--status") { Console.WriteLine(Status()); return 0; }
            // Every first argument not matched above starts the messaging loop.
            return Serve();
        }
        catch (Exception e)
        {
            // The error box appears only in command modes. In serve mode, exit code 1 is the only
            // signal.
            if (cmd.StartsWith("--") || cmd == "")
                Box("เกิดข้อผิดพลาด: " + e.Message, true, quiet);
            return 1;
        }
    }

    // ---------------- install / uninstall ----------------

    static string InstallDir()
    {
        // Install and Uninstall both build their paths from this, so they always agree on the
        // folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SYVIDOR", "trash-helper");
    }

    static int Install(bool quiet)
    {
        string dir = InstallDir();
        Directory.CreateDirectory(dir);
        string src = Assembly.GetExecutingAssembly().Location;
        string dst = Path.Combine(dir, "syvidor-trash.exe");
        // The copy is skipped when the program already runs from the install location, because
        // File.Copy onto the same file would throw. The paths are compared as full paths, ignoring
        // case.
        if (!string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
            File.Copy(src, dst, true);
        // "path" names the copied executable, not the one currently running, so the browser
        // launches the installed copy.
        var mf = new Dictionary<string, object> {
            { "name", HOST },
            { "description", "SYVIDOR TIKTOK AI - move deleted files to the Windows Recycle Bin" },
            { "path", dst },
            { "type", "stdio" },
            { "allowed_origins", ORIGINS }
        };
        string json = Path.Combine(dir, HOST + ".json");
        // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with the
        // JSON.
        File.WriteAllText(json, new JavaScriptSerializer().Serialize(mf),
            new UTF8Encoding(false));
        // The default value, named "", holds the manifest's full path.
        using (var k = Registry.CurrentUser.CreateSubKey(REG))
            k.SetValue("", json);
        Box("ติดตั้งตัวช่วยถังขยะเรียบร้อย\n"
          + "ต่อไปลบคลิป/รูปใน SYVIDOR แล้วไฟล์จะย้ายไปถังขยะ Windows (กู้คืนได้)\n\n"
          + "ไฟล์ที่รอไว้จะย้ายให้เองภายในไม่กี่นาที"
          , false, quiet);
        return 0;
    }

    static int Uninstall(bool quiet)
    {
        // Passing false means a missing key does not throw, so uninstalling an absent install
        // still succeeds.
        Registry.CurrentUser.DeleteSubKeyTree(REG, false);
        string dir = InstallDir();
        // A missing or locked manifest is ignored so the rest of uninstall proceeds.
        try { File.Delete(Path.Combine(dir, HOST + ".json")); } catch { }
        // the exe itself may be running us right now; leave it for the installer to replace
        try
        {
            string me = Assembly.GetExecutingAssembly().Location;
            string dst = Path.Combine(dir, "syvidor-trash.exe");
            // The installed copy is deleted only when it is a different file from the running one.
            if (!string.Equals(Path.GetFullPath(me), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
                File.Delete(dst);
        }
        catch { }
        Box("ถอนตัวช่วยถังขยะแล้ว\nลบใน SYVIDOR ยังทำได้ ไฟล์จะรอในคิว แล้วย้ายไปถังขยะให้หลังติดตั้งใหม่", false, quiet);
        return 0;
    }

    static string Status()
    {
        using (var k = Registry.CurrentUser.OpenSubKey(REG))
        {
            // A missing key and a key without a default value both report "not-installed".
            object v = k == null ? null : k.GetValue("");
            return v == null ? "not-installed" : "installed " + v;
        }
    }

    static void Box(string msg, bool err, bool quiet)
    {
        // In quiet mode the text goes to stdout instead of a dialog. Box is reached only from
        // command modes, where stdout is not the message channel.
        if (quiet) { Console.WriteLine(msg); return; }
        System.Windows.Forms.MessageBox.Show(msg, "SYVIDOR ตัวช่วยถังขยะ",
            System.Windows.Forms.MessageBoxButtons.OK,
            err ? System.Windows.Forms.MessageBoxIcon.Error
                : System.Windows.Forms.MessageBoxIcon.Information);
    }

    // ---------------- native messaging serve ----------------

    static int Serve()
    {
        Stream inp = Console.OpenStandardInput();
        Stream outp = Console.OpenStandardOutput();
        var js = new JavaScriptSerializer();
        // This limit matches the 8 MiB frame cap checked below, so any accepted frame can also be
        // parsed.
        js.MaxJsonLength = 8 * 1024 * 1024;
        while (true)
        {
            // Each frame is a 4-byte length, read with BitConverter in machine byte order,
            // followed by that many bytes of UTF-8 JSON.
            byte[] hdr = ReadN(inp, 4);
            if (hdr == null) return 0; // browser closed the pipe
            int len = BitConverter.ToInt32(hdr, 0);
            // A zero, negative or over-8 MiB length ends the loop with code 1, since the position
            // of the next frame can no longer be known. For example, header bytes 00 00 00 80
            // decode as a negative number.
            if (len <= 0 || len > 8 * 1024 * 1024) return 1;
            byte[] body = ReadN(inp, len);
            // A body cut short is treated like a closed pipe and exits with 0.
            if (body == null) return 0;
            object resp;
            try
            {
                // Exceptions from parsing or from Handle become a BAD_REQUEST reply, and the loop
                // keeps serving.
                var req = js.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
                resp = Handle(req);
            }
            catch (Exception e)
            {
                resp = new Dictionary<string, object> { { "ok", false }, { "error", "BAD_REQUEST" }, { "message", e.Message } };
            }
            byte[] data = Encoding.UTF8.GetBytes(js.Serialize(resp));
            // Replies use the same framing: a 4-byte length, then the UTF-8 JSON.
            outp.Write(BitConverter.GetBytes(data.Length), 0, 4);
            outp.Write(data, 0, data.Length);
            // Flushing sends the whole reply before the loop blocks reading the next header.
            outp.Flush();
        }
    }

    /// <summary>
    /// This loop is needed because Stream.Read may return fewer bytes than asked. End of stream
    /// returns null and discards any partial data.
    /// </summary>
    static byte[] ReadN(Stream s, int n)
    {
        byte[] b = new byte[n];
        int off = 0;
        while (off < n)
        {
            int r = s.Read(b, off, n - off);
            if (r <= 0) return null;
            off += r;
        }
        return b;
    }

    // ---------------- request handling ----------------

    static object Handle(Dictionary<string, object> req)
    {
        var res = new Dictionary<string, object>();
        // A missing "action" becomes "" through Str and ends up as UNKNOWN_ACTION.
        string act = Str(req, "action");
        if (act == "ping")
        {
            res["ok"] = true;
            res["host"] = "syvidor-trash";
            res["version"] = VERSION;
            return res;
        }
        if (act != "trash")
        {
            res["ok"] = false;
            res["error"] = "UNKNOWN_ACTION";
            return res;
        }
        // Roots are computed once per request and shared by every item.
        List<string> roots = TvaRoots(Str(req, "downloadsDir"));
        var results = new List<object>();
        // Each entry pairs an item's result dictionary with its resolved path, so its status can
        // be rewritten after the bin scan.
        var moved = new List<KeyValuePair<Dictionary<string, object>, string>>();
        DateTime since = DateTime.UtcNow.AddSeconds(-5);
        object oitems;
        // JavaScriptSerializer turns JSON arrays into ArrayList. A missing or non-array "items"
        // still yields ok true with empty results.
        if (req.TryGetValue("items", out oitems) && oitems is System.Collections.ArrayList)
        {
            int seen = 0;
            foreach (object o in (System.Collections.ArrayList)oitems)
            {
                // At most 500 entries are looked at, and later entries get no result at all.
                if (++seen > 500) break;
                var it = o as Dictionary<string, object>;
                // Non-object entries count toward the 500 but produce no result record.
                if (it == null) continue;
                var r = new Dictionary<string, object>();
                r["id"] = Str(it, "id");
                results.Add(r);
                string realp;
                // Exceptions thrown inside TrashOne, such as from File.GetAttributes, leave Handle
                // and turn the whole reply into BAD_REQUEST.
                string status = TrashOne(it, roots, r, out realp);
                r["status"] = status;
                if (status == "moved")
                    moved.Add(new KeyValuePair<Dictionary<string, object>, string>(r, realp));
            }
        }
        // Confirm each still-missing file landed in the Recycle Bin.
        // $I records older than this request are skipped.
        if (moved.Count > 0)
        {
            // One bin scan covers the whole batch.
            HashSet<string> binKeys = BinOriginals(since);
            foreach (var m in moved)
            {
                // A move is confirmed only when the file is gone from its path and its lower-cased
                // path appears in the bin set. SIM "noverify" forces every move to "unverified".
                bool ok = !File.Exists(m.Value) && binKeys.Contains(m.Value.ToLowerInvariant())
                          && SIM != "noverify";
                // Every "moved" status is replaced here, so callers only ever see "trashed" or
                // "unverified" for these items.
                m.Key["status"] = ok ? "trashed" : "unverified";
                if (!ok)
                    m.Key["message"] = File.Exists(m.Value)
                        ? "ย้ายไปถังขยะไม่สำเร็จ (ไฟล์ยังอยู่ที่เดิม)"
                        : "ไม่พบไฟล์ในถังขยะหลังย้าย";
            }
        }
        res["ok"] = true;
        res["results"] = results;
        return res;
    }

    /// <summary>
    /// A null dictionary, a missing key or a null value all give "". Other values go through
    /// Convert.ToString, so a JSON number arrives as its text.
    /// </summary>
    static string Str(Dictionary<string, object> d, string k)
    {
        object v;
        if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
        return Convert.ToString(v);
    }

    // ---------------- path validation ----------------

    static List<string> TvaRoots(string downloadsDir)
    {
        // Bases are collected in this order: the known folder, the profile's Downloads folder,
        // then the caller's downloadsDir if it is rooted and contains no "..".
        var bases = new List<string>();
        string kd = KnownDownloads();
        if (!string.IsNullOrEmpty(kd)) bases.Add(kd);
        bases.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
        // IndexOf("..") rejects any double dot, including inside names such as "a..b".
        if (!string.IsNullOrEmpty(downloadsDir) && Path.IsPathRooted(downloadsDir) && downloadsDir.IndexOf("..") < 0)
            bases.Add(downloadsDir);
        var roots = new List<string>();
        foreach (string b in bases)
        {
            // Only the TVA subfolder of each base counts, and only when it exists.
            string t = Path.Combine(b, "TVA");
            if (!Directory.Exists(t)) continue;
            // Roots are resolved, lower-cased and deduplicated, so they can be compared directly
            // with a file's resolved path. A resolved drive root such as "C:" has fewer than four
            // characters and is dropped.
            string f = FinalPath(t, true);
            if (f != null && f.Length > 3 && !roots.Contains(f.ToLowerInvariant()))
                roots.Add(f.ToLowerInvariant());
        }
        return roots;
    }

    // Validate BEFORE touching anything; resolve the real path BEFORE moving so the
    // containment check runs over the actual file location (links/junctions resolved),
    // never over the attacker-supplied path.
    static string TrashOne(Dictionary<string, object> it, List<string> roots,
        Dictionary<string, object> r, out string real)
    {
        // real stays null unless the item reaches "moved".
        real = null;
        string path = Str(it, "path");
        string rel = Str(it, "rel").Replace('/', '\\');
        // Both inputs are rejected if any segment is "..", before anything touches the disk.
        if (HasDotDot(path) || HasDotDot(rel))
        {
            r["message"] = "พาธมี .. (ไม่ปลอดภัย)";
            return "refused_outside_root";
        }
        string cand = null;
        // An absolute "path" is used only if something exists there; otherwise "rel" is tried.
        if (path.Length > 0 && Path.IsPathRooted(path) && (File.Exists(path) || Directory.Exists(path)))
            cand = path;
        // "rel" must begin with "TVA\". The remainder is joined to each root in turn. For example,
        // "TVA/clips/a.mp4" becomes "clips\a.mp4" under the first root holding it.
        if (cand == null && rel.Length > 0 && !Path.IsPathRooted(rel)
            && rel.StartsWith("TVA\\", StringComparison.OrdinalIgnoreCase))
        {
            foreach (string b in roots)
            {
                string c = Path.Combine(b, rel.Substring(4));
                if (File.Exists(c) || Directory.Exists(c)) { cand = c; break; }
            }
        }
        // "not_found" carries no message.
        if (cand == null) return "not_found";
        if (Directory.Exists(cand)) { r["message"] = "เป็นโฟลเดอร์ (ย้ายเฉพาะไฟล์)"; return "refused_not_file"; }
        // Only the candidate itself is checked for a reparse point. Links in its parent folders
        // are followed by FinalPath, and the result is checked against the roots below.
        FileAttributes attrs = File.GetAttributes(cand);
        if ((attrs & FileAttributes.ReparsePoint) != 0)
        {
            r["message"] = "เป็นทางลัด/ลิงก์ (ไม่ย้าย)";
            return "refused_not_file";
        }
        string fin = FinalPath(cand, false);
        if (fin == null) { r["message"] = "อ่านพาธจริงไม่ได้"; return "error"; }
        // Roots are already lower case, so the prefix match is case-insensitive.
        string fl = fin.ToLowerInvariant();
        string under = null;
        foreach (string b in roots)
            if (fl.StartsWith(b + "\\")) { under = fl.Substring(b.Length + 1); break; }
        if (under == null || under.Length == 0)
        {
            r["message"] = "ไม่ได้อยู่ใต้ Downloads\\TVA";
            return "refused_outside_root";
        }
        // Every part except the last is a folder; the last is the file name.
        string[] parts = under.Split('\\');
        string fname = parts[parts.Length - 1];
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (Array.IndexOf(DENY_DIRS, parts[i]) >= 0)
            {
                r["message"] = "อยู่ในโฟลเดอร์ที่ห้ามแตะ (" + parts[i] + ")";
                return "refused_protected";
            }
            // These prefix and name checks act on lower-cased segments, so they ignore case.
            if (parts[i].StartsWith("syvidor") || parts[i].StartsWith("tiktok-video-autom")
                || parts[i] == "site-src" || parts[i] == "extension" || parts[i] == ".git")
            {
                r["message"] = "อยู่ในโฟลเดอร์โปรแกรม/โค้ด";
                return "refused_protected";
            }
        }
        string ext = Path.GetExtension(fname);
        // These names get their own message before the type check runs.
        if (ext == ".json" || fname.StartsWith("tva-autobackup"))
        {
            r["message"] = "ไฟล์ .json (ห้ามแตะ)";
            return "refused_protected";
        }
        // The extension is "" when the name has none, which prints the "no extension" text.
        if (Array.IndexOf(EXTS, ext) < 0)
        {
            r["message"] = "ชนิดไฟล์ " + (ext.Length > 0 ? ext : "(ไม่มีนามสกุล)") + " ไม่อยู่ในรายการที่ย้ายได้";
            return "refused_type";
        }
        // The resolved file's size is passed to BinProblem and compared with the bin capacity.
        long size = new FileInfo(fin).Length;
        string bin = BinProblem(fin, size);
        if (bin == "too_big")
        {
            r["message"] = "ไฟล์ใหญ่เกินถังขยะของไดรฟ์ (ไม่ย้าย เพื่อไม่ให้ Windows ลบถาวร)";
            return "too_big";
        }
        if (bin != null)
        {
            r["message"] = bin;
            return "refused_drive";
        }
        // Recycle is reached only after every check has passed.
        int rc = Recycle(fin);
        if (rc != 0)
        {
            r["message"] = "Windows ย้ายไม่สำเร็จ (รหัส " + rc + ")";
            // A failure code with the file already gone is reported as "unverified" rather than
            // "error".
            return File.Exists(fin) ? "error" : "unverified";
        }
        real = fin;
        return "moved";
    }

    /// <summary>
    /// Segments are trimmed before comparing, so " .. " counts as a parent reference while "a..b"
    /// does not.
    /// </summary>
    static bool HasDotDot(string p)
    {
        string t = p.Replace('/', '\\');
        foreach (string s in t.Split('\\'))
            if (s.Trim() == "..") return true;
        return false;
    }

    // ---------------- Windows Recycle Bin pre-checks ----------------

    static string KnownDownloads()
    {
        // Any failure returns null, and TvaRoots then skips this base.
        try
        {
            IntPtr p;
            // Zero is success. The string is copied out before the buffer is freed.
            if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out p) == 0)
            {
                string s = Marshal.PtrToStringUni(p);
                Marshal.FreeCoTaskMem(p);
                return s;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Opens the path with no read or write access, asks for its final path, then strips the \\?\
    /// prefix. For example, \\?\C:\Users\x\Downloads\TVA becomes C:\Users\x\Downloads\TVA, and
    /// \\?\UNC\srv\share\f becomes \\srv\share\f. dir selects a different flags value for
    /// directories.
    /// </summary>
    static string FinalPath(string p, bool dir)
    {
        IntPtr h = CreateFileW(p, 0, 0x7, IntPtr.Zero, 3, dir ? 0x02000000u : 0, IntPtr.Zero);
        // A zero or -1 handle means the open failed.
        if (h == IntPtr.Zero || h == new IntPtr(-1)) return null;
        try
        {
            var sb = new StringBuilder(1024);
            uint n = GetFinalPathNameByHandleW(h, sb, 1024, 0);
            // When the buffer is too small the call returns the size it needs, so n >= 1024 means
            // the path did not fit.
            if (n == 0 || n >= 1024) return null;
            string s = sb.ToString();
            if (s.StartsWith(@"\\?\UNC\")) return @"\\" + s.Substring(8);
            if (s.StartsWith(@"\\?\")) s = s.Substring(4);
            // Trailing backslashes are removed so callers can append "\\" uniformly.
            return s.TrimEnd('\\');
        }
        finally { CloseHandle(h); }
    }

    // null = ok, otherwise a Thai reason why Recycle Bin will not take it (refuse, never hard-delete)
    static string BinProblem(string fin, long size)
    {
        var sbv = new StringBuilder(300);
        // Using the volume mount point keeps files on mounted folders tied to their own volume;
        // Path.GetPathRoot is the fallback.
        string root = GetVolumePathNameW(fin, sbv, 300) ? sbv.ToString() : Path.GetPathRoot(fin);
        DriveType typ = SIM == "removable" ? DriveType.Removable : (DriveType)GetDriveTypeW(root);
        // Every drive type other than Fixed is refused, and SIM "removable" forces Removable.
        if (typ != DriveType.Fixed) return "ไฟล์อยู่บนไดรฟ์ที่ไม่ใช่ฮาร์ดดิสก์ในเครื่อง (ไดรฟ์แบบนี้ไม่มีถังขยะ)";
        // The message means the machine is set to delete files immediately without using the bin.
        if (PolicyNoRecycle()) return "เครื่องนี้ตั้งให้ลบไฟล์ทันทีไม่ผ่านถังขยะ";
        long cap = -1;
        bool forceNuke = SIM == "nuke";
        var vkey = new StringBuilder(100);
        // The volume name has the form \\?\Volume{...}\, and the braced part, braces included,
        // names the BitBucket registry subkey.
        if (GetVolumeNameForVolumeMountPointW(root, vkey, 100))
        {
            string vn = vkey.ToString();
            int lb = vn.IndexOf('{');
            int rb = vn.IndexOf('}');
            if (lb >= 0 && rb > lb)
            {
                string bit = vn.Substring(lb, rb - lb + 1);
                using (var k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket\Volume\" + bit))
                {
                    if (k != null)
                    {
                        object nk = k.GetValue("NukeOnDelete");
                        object mc = k.GetValue("MaxCapacity");
                        // A nonzero NukeOnDelete makes this volume refuse files.
                        if (nk is int && (int)nk != 0) forceNuke = true;
                        // MaxCapacity is in megabytes. For example, 2048 becomes 2,147,483,648
                        // bytes, and the 1024L keeps the multiplication in 64 bits.
                        if (mc is int) cap = (int)mc * 1024L * 1024L;
                    }
                }
            }
        }
        if (forceNuke) return "ถังขยะของไดรฟ์นี้ตั้ง \"ลบทันทีไม่ผ่านถังขยะ\"";
        if (cap < 0)
        {
            // Without a registry value, the cap is 5% of the volume: a 500 GB drive allows 25 GB.
            // If DriveInfo throws, the cap is 0, so every non-empty file is "too_big".
            try { cap = new DriveInfo(root).TotalSize * 5 / 100; } catch { cap = 0; }
        }
        // "maxmb=N" can only lower the cap, never raise it.
        if (SIM.StartsWith("maxmb=")) { long mb; if (long.TryParse(SIM.Substring(6), out mb)) cap = Math.Min(cap, mb * 1024 * 1024); }
        // Windows SILENTLY hard-deletes (no undo) when one file is bigger than the bin cap.
        if (size > cap) return "too_big";
        return null;
    }

    /// <summary>
    /// Checks the current user's hive first, then the machine's. A nonzero integer in either means
    /// the bin is disabled, and read errors are ignored.
    /// </summary>
    static bool PolicyNoRecycle()
    {
        foreach (RegistryKey r in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using (var k = r.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer"))
                {
                    object v = k == null ? null : k.GetValue("NoRecycleFiles");
                    if (v is int && (int)v != 0) return true;
                }
            }
            catch { }
        }
        return false;
    }

    // ---------------- SHFileOperation move ----------------

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT32
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string pTo;
        /// <summary>
        /// FILEOP_FLAGS is 16 bits, which is why the FOF constants are ushort.
        /// </summary>
        public ushort fFlags;
        /// <summary>
        /// Marshaled as a 4-byte BOOL and read back after the call to detect an aborted operation.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string lpszProgressTitle;
    }
    // On 64-bit the struct uses natural alignment (no Pack=1).
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT64
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string lpszProgressTitle;
    }

    /// <summary>
    /// Both imports name the same entry point. Recycle picks one by IntPtr.Size so the struct
    /// layout matches the process bitness.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHFileOperationW")]
    static extern int SHFileOperation64(ref SHFILEOPSTRUCT64 op);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHFileOperationW")]
    static extern int SHFileOperation32(ref SHFILEOPSTRUCT32 op);

    // 0 = ok; else the SHFileOperation error code, or -1 when the operation was aborted.
    static int Recycle(string fin)
    {
        // FOF_ALLOWUNDO is what sends the file to the bin; the silent, no-confirmation and
        // no-error-UI flags keep any dialogs away.
        ushort flags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT
                     | FOF_NOERRORUI | FOF_WANTNUKEWARNING;
        // pFrom is a list ended by two NULs. The marshaler adds one terminator, and this explicit
        // "\0" supplies the other.
        string from = fin + "\0";
        if (IntPtr.Size == 8)
        {
            var op = new SHFILEOPSTRUCT64();
            op.wFunc = 0x3; op.pFrom = from; op.fFlags = flags;
            int rc = SHFileOperation64(ref op);
            // The result is 0 only when the call succeeded and nothing was aborted. An abort with
            // return code 0 is reported as -1.
            return (rc == 0 && !op.fAnyOperationsAborted) ? 0 : (rc != 0 ? rc : -1);
        }
        else
        {
            var op = new SHFILEOPSTRUCT32();
            op.wFunc = 0x3; op.pFrom = from; op.fFlags = flags;
            int rc = SHFileOperation32(ref op);
            return (rc == 0 && !op.fAnyOperationsAborted) ? 0 : (rc != 0 ? rc : -1);
        }
    }

    // ---- Recycle Bin enumeration for the positive confirmation ----
    // $I record layout: int64 version at offset 0, int64 original size, FILETIME at 16,
    // then the ORIGINAL path. Version 1: 260 wchars at offset 24; version 2+: int32 length at 24, path at 28.
    // Primary source is the Shell BitBucket namespace; the $I files are the fallback.

    static HashSet<string> BinOriginals(DateTime since)
    {
        var set = new HashSet<string>();

        try
        {
            // The calls are late-bound COM through InvokeMember. An exception partway through
            // stops the shell listing but keeps the entries already added.
            Type t = Type.GetTypeFromProgID("Shell.Application");
            object shell = Activator.CreateInstance(t);
            object bin = t.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { 10 /* CSIDL_BITBUCKET */ });
            object items = bin.GetType().InvokeMember("Items", BindingFlags.InvokeMethod, null, bin, null);
            int count = (int)items.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, items, null);
            for (int i = 0; i < count; i++)
            {
                object item = items.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, items, new object[] { i });
                if (item == null) continue;
                // The original path is rebuilt as the deleted-from folder plus the file name, with
                // the item's Name as the fallback for the name.
                string from = Convert.ToString(ExtendedProperty(item, "System.Recycle.DeletedFrom"));
                string fn = Convert.ToString(ExtendedProperty(item, "System.FileName"));
                if (string.IsNullOrEmpty(fn))
                    fn = Convert.ToString(item.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, item, null));
                // Paths are lower-cased because Handle looks them up using the lower-cased
                // FinalPath result.
                if (!string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(fn))
                    set.Add(Path.Combine(from, fn).ToLowerInvariant());
            }
        }
        catch { /* enumeration unavailable: fall through to $I scan */ }

        foreach (string k in DollarI(since))
            set.Add(k.ToLowerInvariant());

        return set;
    }

    static object ExtendedProperty(object item, string prop)
    {
        // Any failure yields null, which Convert.ToString turns into "".
        try { return item.GetType().InvokeMember("ExtendedProperty", BindingFlags.InvokeMethod, null, item, new object[] { prop }); }
        catch { return null; }
    }

    static List<string> DollarI(DateTime since)
    {
        var outp = new List<string>();
        // Each fixed drive's bin keeps a subfolder per user SID; only the current user's is read.
        string sid = WindowsIdentity.GetCurrent().User.Value;
        foreach (DriveInfo d in DriveInfo.GetDrives())
        {
            // Only fixed drives are scanned, matching BinProblem's refusal of every other drive
            // type.
            if (d.DriveType != DriveType.Fixed) continue;
            string bin = Path.Combine(d.RootDirectory.FullName, "$Recycle.Bin", sid);
            try
            {
                if (!Directory.Exists(bin)) continue;
                foreach (string f in Directory.GetFiles(bin, "$I*"))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(f) < since) continue;
                        byte[] b = File.ReadAllBytes(f);
                        // A record shorter than 28 bytes cannot hold a path and is skipped.
                        if (b.Length < 28) continue;
                        string orig;
                        // Version 2 and later store a character count at offset 24; it is doubled
                        // to bytes and clamped to the bytes left. A count of 30 reads 60 bytes
                        // from offset 28. Older records read at most 520 bytes from offset 24.
                        if (BitConverter.ToInt64(b, 0) >= 2)
                            orig = Encoding.Unicode.GetString(b, 28, Math.Min(BitConverter.ToInt32(b, 24) * 2, b.Length - 28));
                        else
                            orig = Encoding.Unicode.GetString(b, 24, Math.Min(520, b.Length - 24));
                        orig = orig.TrimEnd('\0');
                        // The path is cut at its first remaining NUL, so padding after it is
                        // dropped.
                        int z = orig.IndexOf('\0');
                        if (z >= 0) orig = orig.Substring(0, z);
                        if (orig.Length > 0) outp.Add(orig);
                    }
                    catch { }
                }
            }
            catch { }
        }
        return outp;
    }
}
