/*
 * Installs or removes a game translation whose files and settings ship inside the executable.
 * Cfg.Load reads an embedded manifest into an ordered list of actions, and Engine runs them
 * against a game folder using files taken from an embedded payload through Lzms. Main either runs
 * the command-line path or opens the SetupForm window. Every action kind has an install step in
 * Install and a reverse step in Remove. Patched and swapped files get a ".arabic_orig" backup that
 * Remove moves back. Engine reports only through its Log and Progress callbacks, so the CLI and
 * the window can share it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Text.RegularExpressions;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // The command-line form needs at least three arguments: "--cli", a verb, and the game
        // folder. Anything else starts the window, and the exit code then is always 0.
        if (args.Length >= 3 && args[0] == "--cli") return Cli.Run(args);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
        return 0;
    }
}

/* ---------------- configuration, shipped inside the exe ---------------- */

class Act { public string Kind, Src, Dst, Num, List, Vanilla; public string Root = "game"; }

/// <summary>
/// Settings and actions read from the manifest resource. Actions keep manifest order, and Install
/// and Remove run them in that order.
/// </summary>
class Cfg
{
    /// <summary>
    /// Credit keeps this default text unless the manifest has a "credit" line.
    /// </summary>
    public string Title = "", Subtitle = "", Credit = "تعريب: فريق الترجمة  —  الإصدار V1  —  جميع الحقوق محفوظة", Folder = "";
    public List<string> Markers = new List<string>();
    public List<string> Procs = new List<string>();
    public List<string> Notes = new List<string>();
    public List<Act> Acts = new List<Act>();

    /// <summary>
    /// First throws if no resource name ends with "manifest.txt". Each line is key=value, split at
    /// the first '=' only, so values may contain '='. Action values split further on '|'. Unknown
    /// keys are ignored. Too few fields for copy, patch, lang or reg throws out of Load. For
    /// example, "swap=a.bin|data/a.bin|12345" gives Src "a.bin", Dst "data/a.bin" and expected size
    /// "12345".
    /// </summary>
    public static Cfg Load()
    {
        var c = new Cfg();
        Assembly asm = Assembly.GetExecutingAssembly();
        string t;
        using (Stream s = asm.GetManifestResourceStream(asm.GetManifestResourceNames().First(x => x.EndsWith("manifest.txt"))))
            t = new StreamReader(s, Encoding.UTF8).ReadToEnd();
        foreach (string raw in t.Split('\n'))
        {
            // Strips CR from CRLF files, spaces, and a byte-order mark on the first line.
            string line = raw.Trim('\r', ' ', '\uFEFF');
            if (line.Length == 0 || line[0] == '#') continue;
            int e = line.IndexOf('=');
            if (e < 0) continue;
            string k = line.Substring(0, e), v = line.Substring(e + 1);
            string[] a = v.Split('|');
            switch (k)
            {
                case "title": c.Title = v; break;
                case "subtitle": c.Subtitle = v; break;
                case "credit": c.Credit = v; break;
                case "folder": c.Folder = v; break;
                case "marker": c.Markers.Add(v); break;
                case "proc": c.Procs.Add(v); break;
                case "copy": c.Acts.Add(new Act { Kind = "copy", Src = a[0], Dst = a[1] }); break;
                case "patch": c.Acts.Add(new Act { Kind = "patch", Src = a[0], Dst = a[1] }); break;
                case "swap": c.Acts.Add(new Act { Kind = "swap", Src = a[0], Dst = a[1], Num = a.Length > 2 ? a[2] : null }); break;
                case "tree": c.Acts.Add(new Act { Kind = "tree", Src = a[0], Dst = a[1], Root = a.Length > 2 ? a[2] : "game" }); break;
                // For lang: Dst is the settings file, Root is its base, Num is the index to set,
                // List is the LANGUAGE_LIST text to write, and Vanilla is the list to restore on
                // removal.
                case "lang": c.Acts.Add(new Act { Kind = "lang", Dst = a[0], Root = a[1], Num = a[2], List = a[3], Vanilla = a[4] }); break;
                case "note": c.Notes.Add(v); break;
                // For reg: Dst is a subkey under HKEY_CURRENT_USER, Src is the value name, Num is
                // the index set on install, and Vanilla is the index restored on removal.
                case "reg": c.Acts.Add(new Act { Kind = "reg", Dst = a[0], Src = a[1], Num = a[2], Vanilla = a[3] }); break;
            }
        }
        return c;
    }
}

/* ---------------- engine ---------------- */

class Engine
{
    public Cfg C;
    public string AppData;
    public Action<string, bool> Log;
    /// <summary>
    /// A no-op by default, so callers that do not show progress can leave it unset.
    /// </summary>
    public Action<int> Progress = delegate { };
    /// <summary>
    /// Payload contents keyed by backslash-normalized path, compared case-insensitively. It stays
    /// null until Load runs, and Payload and the tree steps rely on Load having run.
    /// </summary>
    Dictionary<string, byte[]> files;

    /// <summary>
    /// AppData is public so the CLI's --appdata option can redirect appdata-rooted actions after
    /// construction.
    /// </summary>
    public Engine(Cfg c, Action<string, bool> log) { C = c; Log = log; AppData = Environment.GetEnvironmentVariable("APPDATA"); }

    static string Norm(string s) { return s.Replace('/', '\\'); }
    /// <summary>
    /// A Root such as "appdata:Game\Config" resolves under AppData, after dropping the 8-character
    /// "appdata:" prefix. Any other Root, including the default "game", resolves to the game
    /// folder.
    /// </summary>
    public string BaseOf(Act a, string game)
    {
        if (a.Root != null && a.Root.StartsWith("appdata:")) return Path.Combine(AppData, a.Root.Substring(8));
        return game;
    }
    string Dest(Act a, string game) { return Path.GetFullPath(Path.Combine(BaseOf(a, game), Norm(a.Dst))); }

    /// <summary>
    /// Unpacks only once per Engine. Later calls return at once, so every public entry point can
    /// call it.
    /// </summary>
    void Load()
    {
        if (files != null) return;
        Assembly asm = Assembly.GetExecutingAssembly();
        byte[] raw;
        using (Stream s = asm.GetManifestResourceStream(asm.GetManifestResourceNames().First(x => x.EndsWith("payload.lzms"))))
        { var m = new MemoryStream(); s.CopyTo(m); raw = m.ToArray(); }
        files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Keys are normalized so manifest paths written with '/' match payload paths.
        foreach (var kv in Lzms.Unbundle(Lzms.Unpack(raw))) files[Norm(kv.Key)] = kv.Value;
    }

    // a missing single file may match the name parts of a file that was split for release
    byte[] Payload(string name)
    {
        // Without an exact entry, the parts are keys of the form name + "." + exactly three
        // digits, joined in sorted order. For example, "big.pak.000" and "big.pak.001" give
        // "big.pak". If neither form is found, it returns null.
        byte[] b;
        if (files.TryGetValue(Norm(name), out b)) return b;
        var parts = files.Keys.Where(k => k.StartsWith(Norm(name) + ".", StringComparison.OrdinalIgnoreCase)
            && Regex.IsMatch(k.Substring(name.Length + 1), @"^\d{3}$")).OrderBy(k => k).ToList();
        if (parts.Count == 0) return null;
        var joined = new MemoryStream();
        foreach (var p in parts) joined.Write(files[p], 0, files[p].Length);
        return joined.ToArray();
    }

    public bool ValidGame(string root)
    {
        // With no markers configured, any existing folder counts as a valid game. Otherwise at
        // least one marker must exist there as a file or a folder.
        return Directory.Exists(root) && (C.Markers.Count == 0 || C.Markers.Any(m =>
            File.Exists(Path.Combine(root, Norm(m))) || Directory.Exists(Path.Combine(root, Norm(m)))));
    }

    public bool GameRunning()
    {
        // Matches by process name as Process.GetProcessesByName expects it, without the ".exe"
        // extension.
        return C.Procs.Any(p => Process.GetProcessesByName(p).Length > 0);
    }

    /// <summary>
    /// The answer comes from the first action that can give one. Copy checks its target, patch and
    /// swap check the backup, and tree checks the first payload file under its prefix. A tree with
    /// no payload files, and lang and reg actions, fall through to the next action.
    /// </summary>
    public bool IsInstalled(string game)
    {
        foreach (Act a in C.Acts)
        {
            if (a.Kind == "copy") return File.Exists(Dest(a, game));
            if (a.Kind == "patch" || a.Kind == "swap") return File.Exists(Dest(a, game) + ".arabic_orig");
            if (a.Kind == "tree")
            {
                Load();
                string first = files.Keys.FirstOrDefault(x => x.StartsWith(Norm(a.Src) + "\\"));
                if (first != null) return File.Exists(Path.Combine(Dest(a, game), first.Substring(a.Src.Length + 1)));
            }
        }
        return false;
    }

    /// <summary>
    /// A failing action logs an error and clears ok, but later actions still run. The manifest
    /// notes are logged only when every action succeeded.
    /// </summary>
    public bool Install(string game)
    {
        Log("جارٍ تجهيز ملفات التعريب...", false);
        Load();
        bool ok = true;
        int done = 0;
        foreach (Act a in C.Acts)
        {
            try
            {
                if (a.Kind == "copy")
                {
                    byte[] data = Payload(a.Src);
                    string dst = Dest(a, game);
                    if (data == null) { Log("ملف مفقود: " + a.Src, true); ok = false; continue; }
                    // The length check runs first, so a differing file is told apart without
                    // reading it. An identical file is not rewritten.
                    if (File.Exists(dst) && new FileInfo(dst).Length == data.Length && File.ReadAllBytes(dst).SequenceEqual(data))
                        Log("• مثبت مسبقاً: " + Path.GetFileName(dst), false);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        File.WriteAllBytes(dst, data);
                        Log("تم تثبيت: " + Path.GetFileName(dst), false);
                    }
                }
                else if (a.Kind == "tree")
                {
                    string pre = Norm(a.Src) + "\\";
                    var keys = files.Keys.Where(k => k.StartsWith(pre, StringComparison.OrdinalIgnoreCase)).ToList();
                    int n = 0;
                    foreach (string key in keys)
                    {
                        string dst = Path.Combine(Dest(a, game), key.Substring(pre.Length));
                        byte[] data = files[key];
                        if (!File.Exists(dst) || new FileInfo(dst).Length != data.Length || !File.ReadAllBytes(dst).SequenceEqual(data))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(dst));
                            File.WriteAllBytes(dst, data);
                        }
                        n++;
                        // Inside a tree, progress is the share of that tree's files, reported
                        // every fifth file. With 40 files it reports 12, 25, 37 and so on.
                        if (n % 5 == 0) Progress(n * 100 / keys.Count);
                    }
                    Log("تم تثبيت " + keys.Count + " ملفاً.", false);
                }
                else if (a.Kind == "patch")
                {
                    if (!ApplyPatch(Payload(a.Src), Dest(a, game))) ok = false;
                }
                else if (a.Kind == "swap")
                {
                    byte[] data = Payload(a.Src);
                    string dst = Dest(a, game), backup = dst + ".arabic_orig";
                    // These continue statements skip done++, so overall progress stays where it
                    // was for a failed action.
                    if (data == null) { Log("ملف مفقود: " + a.Src, true); ok = false; continue; }
                    if (!File.Exists(dst)) { Log("ملف اللعبة غير موجود: " + Path.GetFileName(dst), true); ok = false; continue; }
                    long size = new FileInfo(dst).Length;
                    if (size == data.Length && File.ReadAllBytes(dst).SequenceEqual(data))
                        Log("• الترجمة مثبتة مسبقاً.", false);
                    else
                    {
                        // A backup is only made once, so repeated installs keep the first
                        // original. The expected size in Num is checked before backing up, so a
                        // mismatched game file is neither backed up nor overwritten.
                        if (!File.Exists(backup))
                        {
                            if (a.Num != null && size.ToString() != a.Num)
                            { Log("حجم " + Path.GetFileName(dst) + " مختلف عن المتوقع: نسخة اللعبة غير مطابقة. تحقق من ملفات اللعبة من ستيم ثم أعد المحاولة.", true); ok = false; continue; }
                            File.Copy(dst, backup);
                            Log("أُنشئت نسخة احتياطية: " + Path.GetFileName(backup), false);
                        }
                        File.WriteAllBytes(dst, data);
                        Log("تم تثبيت: " + Path.GetFileName(dst), false);
                    }
                }
                else if (a.Kind == "lang") SetLang(Dest(a, game), a.Num, a.List);
                else if (a.Kind == "reg") SetReg(a, true);
                done++;
                // Overall progress is the share of manifest actions completed, so it can drop back
                // after a tree's finer steps.
                Progress(done * 100 / C.Acts.Count);
            }
            catch (Exception ex) { Log("خطأ: " + ex.Message, true); ok = false; }
        }
        if (ok) foreach (string n in C.Notes) Log(n, false);
        Progress(100);
        return ok;
    }

    public bool Remove(string game)
    {
        Load();
        bool ok = true;
        foreach (Act a in C.Acts)
        {
            try
            {
                // Dest is computed for every kind. For lang it is the settings file, and for reg
                // it is unused.
                string dst = Dest(a, game);
                if (a.Kind == "copy")
                {
                    if (File.Exists(dst)) { File.Delete(dst); Log("تم حذف: " + Path.GetFileName(dst), false); }
                }
                else if (a.Kind == "patch" || a.Kind == "swap")
                {
                    string backup = dst + ".arabic_orig";
                    if (File.Exists(backup))
                    {
                        if (File.Exists(dst)) File.Delete(dst);
                        // The backup becomes the game file again, so a later install finds no
                        // backup and makes a new one.
                        File.Move(backup, dst);
                        Log("رُجّع " + Path.GetFileName(dst) + " إلى أصله.", false);
                    }
                    else Log("لا توجد نسخة احتياطية لـ " + Path.GetFileName(dst), false);
                }
                else if (a.Kind == "tree")
                {
                    string pre = Norm(a.Src) + "\\";
                    var folders = new HashSet<string>();
                    int n = 0;
                    foreach (string key in files.Keys.Where(k => k.StartsWith(pre, StringComparison.OrdinalIgnoreCase)))
                    {
                        string dst2 = Path.Combine(dst, key.Substring(pre.Length));
                        if (File.Exists(dst2)) { File.Delete(dst2); n++; }
                        // Records every folder between the file and the tree's root, not including
                        // the root, so folders the install created can be removed.
                        for (string p = Path.GetDirectoryName(dst2); p != null && p.Length > dst.Length; p = Path.GetDirectoryName(p)) folders.Add(p);
                    }
                    // Longest paths go first so child folders are deleted before their parents.
                    // Only empty folders are deleted, and any failure is ignored.
                    foreach (string d in folders.OrderByDescending(x => x.Length))
                        try { if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }
                    Log("تم حذف " + n + " ملفاً.", false);
                }
                else if (a.Kind == "lang") SetLang(dst, null, a.Vanilla, a.Num);
                else if (a.Kind == "reg") SetReg(a, false);
            }
            catch (Exception ex) { Log("خطأ: " + ex.Message, true); ok = false; }
        }
        Progress(100);
        return ok;
    }

    // Sets the game's language index in the registry; on removal the vanilla index is
    // put back only while the value is still the one we set.
    void SetReg(Act a, bool install)
    {
        // CreateSubKey opens the key or creates it. A non-numeric Num or Vanilla makes int.Parse
        // throw, and the caller logs that as an error.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(a.Dst))
        {
            if (install)
            {
                k.SetValue(a.Src, int.Parse(a.Num), RegistryValueKind.DWord);
                Log("مهم: العربية تعمل فقط عندما تكون لغة اللعبة «عربي» (خانة TUR التركية سابقاً) في الإعدادات > اللغة؛ ضبطها المثبّت لك تلقائياً.", false);
            }
            else
            {
                object v = k.GetValue(a.Src);
                // Restores the vanilla index only while the value still equals the installed one,
                // so a language the player chose later is kept.
                if (v != null && Convert.ToInt32(v) == int.Parse(a.Num))
                {
                    k.SetValue(a.Src, int.Parse(a.Vanilla), RegistryValueKind.DWord);
                    Log("أُعيدت لغة اللعبة إلى الإنجليزية.", false);
                }
            }
        }
    }

    void SetLang(string file, string num, string list, string ourNum = null)
    {
        // A missing settings file is logged as a normal message, not an error, and does not clear
        // ok.
        if (!File.Exists(file)) { Log("ملف الإعدادات غير موجود بعد (ستُضبط اللغة من داخل اللعبة).", false); return; }
        string t = File.ReadAllText(file, Encoding.UTF8);
        // Only the first LANGUAGE_LIST='...' is replaced. The pattern below cannot match it,
        // because it needs '=' right after "LANGUAGE".
        t = new Regex("LANGUAGE_LIST='[^']*'").Replace(t, "LANGUAGE_LIST='" + list + "'", 1);
        // Keeps the spacing and swaps only the digits. For example, "LANGUAGE = 3" with num "7"
        // becomes "LANGUAGE = 7".
        if (num != null) t = new Regex(@"(LANGUAGE\s*=\s*)(\d+)").Replace(t, m => m.Groups[1].Value + num, 1);
        // put back an index we set ourselves, but leave one chosen later alone
        else if (ourNum != null) t = new Regex(@"(LANGUAGE\s*=\s*)(\d+)").Replace(t, m =>
            m.Groups[2].Value == ourNum ? m.Groups[1].Value + "1" : m.Value, 1);
        // The file is written back as UTF-8 without a byte-order mark.
        File.WriteAllText(file, t, new UTF8Encoding(false));
        Log(num != null ? "ضُبطت لغة اللعبة." : "أُعيدت لغة اللعبة الأصلية.", false);
    }

    static uint[] crcT;
    /// <summary>
    /// Standard CRC-32 with the reflected polynomial 0xEDB88320, as zlib uses. The lookup table is
    /// built on the first call.
    /// </summary>
    static uint Crc(byte[] d, int off, int len)
    {
        if (crcT == null)
        {
            crcT = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : (c >> 1);
                crcT[n] = c;
            }
        }
        uint crc = 0xFFFFFFFFu;
        for (int j = off; j < off + len; j++) crc = crcT[(crc ^ d[j]) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }
    bool ApplyPatch(byte[] d, string target)
    {
        if (d == null) { Log("ملف الرقعة مفقود.", true); return false; }
        // A payload starting with "PK" is a zip archive, and its first non-folder entry is taken
        // as the patch.
        if (d.Length > 2 && d[0] == 0x50 && d[1] == 0x4B)
        {
            using (var zip = new ZipArchive(new MemoryStream(d)))
            {
                ZipArchiveEntry entry = zip.Entries.First(x => !x.FullName.EndsWith("/"));
                var m = new MemoryStream();
                using (Stream s = entry.Open()) s.CopyTo(m);
                d = m.ToArray();
            }
        }
        // The header is 80 bytes: "ABD1", then at offset 8 the original size, 16 the new size, 24
        // the op count, 28 the original's SHA-256, 60 the output CRC, 64 the compressed length,
        // and 72 the compressed data's CRC.
        if (d.Length < 80 || Encoding.ASCII.GetString(d, 0, 4) != "ABD1") { Log("صيغة الرقعة غير صالحة.", true); return false; }
        ulong expectOrig = BitConverter.ToUInt64(d, 8);
        ulong expectNew = BitConverter.ToUInt64(d, 16);
        uint count = BitConverter.ToUInt32(d, 24);
        byte[] expectSha = new byte[32];
        Buffer.BlockCopy(d, 28, expectSha, 0, 32);
        uint newCrc = BitConverter.ToUInt32(d, 60);
        ulong zlen = BitConverter.ToUInt64(d, 64);
        ulong zcrc = BitConverter.ToUInt64(d, 72);
        if (!File.Exists(target)) { Log("ملف اللعبة غير موجود: " + Path.GetFileName(target), true); return false; }
        ulong cur = (ulong)new FileInfo(target).Length;
        // A target already at the new size counts as patched, and nothing is checked further.
        if (cur != expectOrig)
        {
            if (cur == expectNew) { Log("• الترجمة مثبتة مسبقاً.", false); return true; }
            Log("حجم " + Path.GetFileName(target) + " مختلف عن المتوقع: نسخة اللعبة غير مطابقة.", true);
            return false;
        }
        byte[] orig = File.ReadAllBytes(target);
        using (SHA256 sh = SHA256.Create())
            if (!sh.ComputeHash(orig).SequenceEqual(expectSha)) { Log("ملف اللعبة لا يطابق النسخة المتوقعة (SHA-256).", true); return false; }
        // Ops start at offset 80, 17 bytes each: one op byte, an 8-byte offset and an 8-byte
        // length. The compressed data follows the last op.
        int pos = 80, dataStart = pos + (int)count * 17;
        if (Crc(d, dataStart, (int)zlen) != zcrc) { Log("بيانات الرقعة تالفة.", true); return false; }
        byte[] zdata;
        // The first two bytes of the compressed block are skipped, because DeflateStream reads raw
        // deflate data without a zlib header.
        using (var ms = new MemoryStream(d, dataStart + 2, (int)zlen - 2))
        using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
        using (var o = new MemoryStream()) { ds.CopyTo(o); zdata = o.ToArray(); }
        string backup = target + ".arabic_orig";
        // The backup is written before any output is built and only if none exists, so the first
        // original is kept.
        if (!File.Exists(backup)) { File.WriteAllBytes(backup, orig); Log("أُنشئت نسخة احتياطية: " + Path.GetFileName(backup), false); }
        var outms = new MemoryStream((int)expectNew);
        int zpos = 0;
        // Op 1 copies plen bytes of the original from poff. Any other op takes the next plen bytes
        // of inflated data in order. Ops (1, 0, 100) then (0, 0, 20) give the original's first 100
        // bytes followed by 20 new bytes.
        for (int i = 0; i < count; i++)
        {
            byte op = d[pos + i * 17];
            ulong poff = BitConverter.ToUInt64(d, pos + i * 17 + 1), plen = BitConverter.ToUInt64(d, pos + i * 17 + 9);
            if (op == 1) outms.Write(orig, (int)poff, (int)plen);
            else { outms.Write(zdata, zpos, (int)plen); zpos += (int)plen; }
        }
        byte[] output = outms.ToArray();
        // Size and CRC are checked before writing, so a bad result leaves the game file unchanged.
        if (output.Length != (long)expectNew || Crc(output, 0, output.Length) != newCrc)
        { Log("فشل التحقق من الرقعة؛ لم يُكتب شيء.", true); return false; }
        File.WriteAllBytes(target, output);
        Log("طُبّقت الرقعة: " + Path.GetFileName(target), false);
        return true;
    }
}

/// <summary>
/// Runs Install or Remove without the window and reports through an optional log file and the exit
/// code.
/// </summary>
static class Cli
{
    public static int Run(string[] a)
    {
        Cfg c = Cfg.Load();
        string log = null, appdata = null;
        // Options are scanned from the fourth argument on, each with a following value. An option
        // given as the last argument is ignored.
        for (int i = 3; i < a.Length - 1; i++) { if (a[i] == "--log") log = a[i + 1]; if (a[i] == "--appdata") appdata = a[i + 1]; }
        var sb = new StringBuilder();
        // Messages are collected in memory, with errors prefixed "ERR ", and written out together
        // at the end.
        var e = new Engine(c, delegate(string m, bool err) { sb.AppendLine((err ? "ERR " : "") + m); });
        if (appdata != null) e.AppData = appdata;   // redirect the appdata-rooted files
        bool ok = false;
        try
        {
            // Any verb other than "install" runs Remove.
            if (!e.ValidGame(a[2])) sb.AppendLine("ERR invalid game dir");
            else ok = a[1] == "install" ? e.Install(a[2]) : e.Remove(a[2]);
        }
        catch (Exception ex) { sb.AppendLine("ERR " + ex); }
        sb.AppendLine(ok ? "OK" : "FAILED");
        if (log != null) File.WriteAllText(log, sb.ToString(), new UTF8Encoding(false));
        // Exit code 0 means every action succeeded. 1 means an invalid folder, a failed action or
        // an exception.
        return ok ? 0 : 1;
    }
}
