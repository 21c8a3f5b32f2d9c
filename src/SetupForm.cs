/*
 * Shows the installer window and connects it to an Engine built from the loaded Cfg. Engine
 * messages and progress values are routed through UI(), which posts them onto the window's thread.
 * When the window first appears, and when the search button is pressed, AutoFind looks through
 * Steam registry entries, Steam library folders and common drive paths for a folder that Engine
 * accepts. Run checks the chosen folder and whether the game is running, then disables both action
 * buttons. It installs or removes the localization on a background thread and re-enables the
 * buttons once it finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// ================= واجهة المثبت =================
internal class SetupForm : Form
{
    /// <summary>
    /// Navy is the window and header background, Panel2 the input and log background, Gold the
    /// headings and install button, Gold2 the button borders and header gradient, and Red the
    /// remove button.
    /// </summary>
    static readonly Color Navy  = Color.FromArgb(11, 20, 38);
    static readonly Color Panel2= Color.FromArgb(18, 30, 56);
    static readonly Color Gold  = Color.FromArgb(222, 178, 84);
    static readonly Color Gold2 = Color.FromArgb(160, 118, 40);
    static readonly Color Txt   = Color.FromArgb(225, 230, 240);
    static readonly Color Red   = Color.FromArgb(150, 40, 40);

    TextBox path; RichTextBox log; ProgressBar bar;
    Button bInstall, bRemove;
    Cfg cfg; Engine eng;

    public SetupForm()
    {
        cfg = Cfg.Load();
        // The engine's error flag selects Salmon text; otherwise the log's default text colour is
        // used. Both go through UI because Run calls the engine from a worker thread.
        eng = new Engine(cfg, (m, err) => UI(() => Log(m, err ? Color.Salmon : (Color?)null)));
        // The value is clamped because a ProgressBar rejects values outside its 0 to 100 range.
        // For example, 130 becomes 100 and -5 becomes 0.
        eng.Progress = p => UI(() => bar.Value = Math.Max(0, Math.Min(100, p)));

        Text = cfg.Title + " - سليم V1";
        ClientSize = new Size(760, 560);
        BackColor = Navy; ForeColor = Txt;
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // With RightToLeftLayout on, the form mirrors child locations, so the X coordinates below
        // are measured from the right edge.
        RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
        Font = new Font("Segoe UI", 10f);
        // Res throws from First when no resource name matches, so a missing icon or logo only
        // leaves the default in place.
        try { Icon = new Icon(Res("app.ico")); } catch { }

        var head = new Panel { Dock = DockStyle.Top, Height = 190, BackColor = Navy };
        head.Paint += (s, e) => {
            // Draws a three-pixel gold gradient strip at the bottom of the 190-pixel header,
            // across the full form width.
            using (var b = new LinearGradientBrush(new Rectangle(0, 186, Width, 3), Gold2, Gold, 0f)) e.Graphics.FillRectangle(b, 0, 186, Width, 3);
        };
        var logo = new PictureBox { Size = new Size(150, 154), Location = new Point(18, 18), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        try { logo.Image = Image.FromStream(Res("logo.png")); } catch { }
        var title = new Label { Text = cfg.Title, Font = new Font("Segoe UI", 24f, FontStyle.Bold), ForeColor = Gold, AutoSize = true, Location = new Point(190, 34), BackColor = Color.Transparent };
        var sub = new Label { Text = cfg.Subtitle, Font = new Font("Segoe UI", 12f), ForeColor = Txt, AutoSize = true, Location = new Point(192, 88), BackColor = Color.Transparent };
        var credit = new Label { Text = cfg.Credit, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Gold, AutoSize = true, Location = new Point(192, 124), BackColor = Color.Transparent };
        head.Controls.AddRange(new Control[] { logo, title, sub, credit });

        var l1 = new Label { Text = "مجلد اللعبة:", AutoSize = true, Location = new Point(20, 208), ForeColor = Gold };
        // المسار الإنجليزي للعبة: يجب كتابته بالاتجاه الطبيعي لتفادي انقلاب الحروف في التحرير.
        path = new TextBox { Location = new Point(20, 234), Width = 480, BackColor = Panel2, ForeColor = Txt, BorderStyle = BorderStyle.FixedSingle, RightToLeft = RightToLeft.No };
        var bBrowse = Btn("استعراض...", Panel2, Txt, new Point(512, 231), 110);
        var bFind = Btn("بحث تلقائي", Panel2, Txt, new Point(630, 231), 110);
        bInstall = Btn("ثبّت التعريب", Gold, Navy, new Point(20, 280), 350); bInstall.Height = 50;
        bInstall.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        bRemove = Btn("إزالة التعريب", Red, Color.White, new Point(390, 280), 350); bRemove.Height = 50;
        bRemove.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        bar = new ProgressBar { Location = new Point(20, 342), Width = 720, Height = 10, Style = ProgressBarStyle.Continuous };
        log = new RichTextBox { Location = new Point(20, 362), Size = new Size(720, 180), BackColor = Panel2, ForeColor = Txt, BorderStyle = BorderStyle.None, ReadOnly = true, Font = new Font("Segoe UI", 10f) };

        Controls.AddRange(new Control[] { head, l1, path, bBrowse, bFind, bInstall, bRemove, bar, log });

        // The chosen folder is checked right away, so the log shows whether it holds the game and
        // whether the localization is installed.
        bBrowse.Click += (s, e) => { using (var f = new FolderBrowserDialog { Description = "اختر مجلد اللعبة" }) if (f.ShowDialog(this) == DialogResult.OK) { path.Text = f.SelectedPath; Check(); } };
        bFind.Click += (s, e) => AutoFind();
        bInstall.Click += (s, e) => Run(true);
        bRemove.Click += (s, e) => Run(false);
        // Runs once the window is visible, so the window handle exists and the log messages that
        // AutoFind posts are not dropped.
        Shown += (s, e) => { Log("مرحباً بك في مثبت تعريب سليم.", Gold); AutoFind(); };
    }

    Button Btn(string t, Color bg, Color fg, Point p, int w)
    {
        // Every button starts 30 pixels high with a flat gold border. The two main action buttons
        // then override the height and font.
        var b = new Button { Text = t, BackColor = bg, ForeColor = fg, FlatStyle = FlatStyle.Flat, Location = p, Width = w, Height = 30, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = Gold2;
        return b;
    }
    /// <summary>
    /// Embedded resource names carry a namespace prefix, so the resource is matched by name suffix,
    /// and the first match wins.
    /// </summary>
    static Stream Res(string n) { var asm = Assembly.GetExecutingAssembly(); return asm.GetManifestResourceStream(asm.GetManifestResourceNames().First(x => x.EndsWith(n))); }

    void Log(string s, Color? c = null)
    {
        // Moving the selection to the end and setting its colour before appending means only the
        // new line gets the colour.
        log.SelectionStart = log.TextLength;
        log.SelectionColor = c ?? Txt;
        log.AppendText(s + "\n");
        log.ScrollToCaret();
    }
    /// <summary>
    /// BeginInvoke queues the action without waiting. Before the handle exists the action is simply
    /// discarded.
    /// </summary>
    void UI(Action a) { if (IsHandleCreated) BeginInvoke(a); }

    void AutoFind()
    {
        var cands = new List<string>();
        // Registry values are read from both the per-user and the 32-bit machine Steam keys.
        // Forward slashes are normalised, and unreadable keys are ignored.
        foreach (var hive in new[] { "HKEY_CURRENT_USER\\Software\\Valve\\Steam", "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Valve\\Steam" })
            foreach (var val in new[] { "SteamPath", "InstallPath" })
            {
                try { var v = Registry.GetValue(hive, val, null) as string; if (v != null) cands.Add(v.Replace('/', '\\')); } catch { }
            }
        // Loops over a snapshot because the loop body adds library paths to cands.
        foreach (var c in cands.ToArray())
        {
            try
            {
                var vdf = Path.Combine(c, @"steamapps\libraryfolders.vdf");
                if (!File.Exists(vdf)) continue;
                // Captures every quoted "path" value in the library file and undoes its doubled
                // backslashes. For example, D:\\SteamLibrary becomes D:\SteamLibrary.
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)"""))
                    cands.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            }
            catch { }
        }
        // Only fixed drives that are ready are guessed, so removable or empty drives are never
        // probed.
        foreach (var d in DriveInfo.GetDrives())
            if (d.DriveType == DriveType.Fixed && d.IsReady)
            {
                cands.Add(Path.Combine(d.RootDirectory.FullName, "SteamLibrary"));
                cands.Add(Path.Combine(d.RootDirectory.FullName, @"Program Files (x86)\Steam"));
                cands.Add(Path.Combine(d.RootDirectory.FullName, "Games"));
            }

        // Duplicates are removed case-insensitively, and candidates are tried in order: registry,
        // then libraries, then drive guesses. Each base is tried with steamapps\common\Folder
        // before Folder directly, and the first folder that ValidGame accepts wins.
        foreach (var b in cands.Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var g in new[] { Path.Combine(b, @"steamapps\common\" + cfg.Folder), Path.Combine(b, cfg.Folder) })
                if (eng.ValidGame(g)) { path.Text = g; Log("تم العثور على اللعبة: " + g, Color.LightGreen); Check(); return; }
        Log("لم أجد اللعبة تلقائياً. اضغط \"استعراض\" واختر مجلدها.", Color.Orange);
    }

    string Root() { return path.Text.Trim(); }

    void Check()
    {
        if (!eng.ValidGame(Root())) { Log("هذا المجلد لا يحتوي على اللعبة.", Color.Orange); return; }
        // If IsInstalled throws, the exception is swallowed and the status line is skipped; only
        // the folder check has been reported.
        try { Log(eng.IsInstalled(Root()) ? "الحالة: التعريب مثبت." : "الحالة: التعريب غير مثبت."); } catch { }
    }

    void Run(bool install)
    {
        if (!eng.ValidGame(Root())) { Log("اختر مجلد اللعبة أولاً.", Color.Orange); return; }
        if (eng.GameRunning()) { Log("أغلق اللعبة أولاً ثم أعد المحاولة.", Color.Orange); return; }
        // Both buttons are disabled so a second install or remove cannot start while the worker
        // runs.
        bInstall.Enabled = bRemove.Enabled = false; bar.Value = 0;
        // The path is read here on the UI thread, because the worker thread must not touch the
        // TextBox.
        string root = Root();
        var th = new Thread(() =>
        {
            try
            {
                bool ok = install ? eng.Install(root) : eng.Remove(root);
                UI(() => {
                    if (ok) { Log(install ? "تم تثبيت التعريب بنجاح! استمتع باللعبة." : "تمت إزالة التعريب. اللعبة عادت كما كانت.", Color.LightGreen); if (install) Log("تعريب: سليم", Gold); }
                    else Log("انتهت العملية مع أخطاء، راجع الرسائل أعلاه.", Color.Salmon);
                });
            }
            catch (Exception ex) { UI(() => Log("خطأ: " + ex.Message + "\nلم يتضرر شيء، أعد المحاولة.", Color.Salmon)); }
            // Runs after success and after an exception alike. It is queued after the result
            // message, so the buttons come back only after the outcome is logged.
            UI(() => { bInstall.Enabled = bRemove.Enabled = true; });
        }) { IsBackground = true };
        // As a background thread it does not keep the process alive if the window is closed
        // mid-operation.
        th.Start();
    }
}
