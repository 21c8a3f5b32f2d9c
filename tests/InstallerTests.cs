/*
 * Drives the installer end to end against fresh copies of the game and settings folders. It goes
 * through three entry points: the Lzms bundling functions, the command-line path `Cli.Run`, and
 * the `SetupForm` window. Each test gets its own temp tree from the constructor and loses it in
 * `Dispose`. Results are checked through the log file, the game and settings files, and one
 * registry value. That registry key is per-user and shared by all tests, so tests that run at the
 * same time can disturb each other's `Language` value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Each test installs into its own copy of the stand-in game and its settings folder.
public class InstallerTests : IDisposable
{
    const string Key = @"Software\Salim\SampleGame";
    /// <summary>
    /// Goes four levels up from the test binary's folder, so a base folder like
    /// tests/bin/Debug/&lt;framework&gt;/ resolves to the repository root, where stubs and
    /// src/payload are read.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. xUnit builds one instance per test, so
    /// each test gets its own folder.
    /// </summary>
    readonly string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly string game, appdata, settings, log;

    public InstallerTests()
    {
        game = Path.Combine(tmp, "SampleGame"); appdata = Path.Combine(tmp, "appdata"); log = Path.Combine(tmp, "log.txt");
        settings = Path.Combine(appdata, "SampleGame", "settings.ini");
        CopyDir(Path.Combine(Repo, "stubs", "SampleGame"), game);
        CopyDir(Path.Combine(Repo, "stubs", "appdata"), appdata);
    }

    /// <summary>
    /// Passing false makes the delete a no-op when the key was never written, as in the test where
    /// the CLI refuses the folder.
    /// </summary>
    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        Directory.Delete(tmp, true);
    }

    /// <summary>
    /// The relative part is found by cutting `from` off each path, so `from` must not end in a
    /// separator. For example, from=.../SampleGame and f=.../SampleGame/fonts/x.fnt gives to +
    /// "/fonts/x.fnt". Empty folders are not copied, and `File.Copy` throws if a target already
    /// exists.
    /// </summary>
    static void CopyDir(string from, string to)
    {
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string dst = to + f.Substring(from.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(f, dst);
        }
    }

    /// <summary>
    /// `--log` and `--appdata` send the log and the settings edits into the temp tree. The return
    /// code is 0 on success and 1 on failure, as the tests assert.
    /// </summary>
    int Run(string verb, string dir) { return Cli.Run(new[] { "--cli", verb, dir, "--log", log, "--appdata", appdata }); }
    string G(string name) { return Path.Combine(game, name); }
    byte[] Game(string name) { return File.ReadAllBytes(G(name)); }
    static byte[] Stub(string name) { return File.ReadAllBytes(Path.Combine(Repo, "stubs", "SampleGame", name)); }
    static byte[] Payload(string name) { return File.ReadAllBytes(Path.Combine(Repo, "src", "payload", name)); }
    /// <summary>
    /// Unboxing a missing value (null) to int throws `NullReferenceException`, so an absent value
    /// fails the test.
    /// </summary>
    static int RegValue() { return (int)Registry.GetValue(@"HKEY_CURRENT_USER\" + Key, "Language", null); }

    [Fact]
    public void PackedFolderUnpacksToEveryFileByteForByte()
    {
        // The trailing separator lets names be joined by plain concatenation. The bundle keys come
        // back relative to this folder, such as "a.txt" and sub/b.bin.
        string dir = Path.Combine(tmp, "payload") + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(dir + "sub");
        var big = new byte[100000];
        // The fixed seed makes the 100000 random bytes the same on every run.
        new Random(1).NextBytes(big);
        File.WriteAllText(dir + "a.txt", "نص عربي");
        File.WriteAllBytes(Path.Combine(dir, "sub", "b.bin"), big);

        // `ToDictionary` throws on a duplicate key, so two entries with the same path would fail
        // here.
        var got = Lzms.Unbundle(Lzms.Unpack(Lzms.Pack(Lzms.Bundle(dir)))).ToDictionary(kv => kv.Key, kv => kv.Value);

        Assert.Equal(2, got.Count);
        Assert.Equal(File.ReadAllBytes(dir + "a.txt"), got["a.txt"]);
        Assert.Equal(big, got[Path.Combine("sub", "b.bin")]);
    }

    [Fact]
    public void CliInstallsEveryActionThenRemoveRestoresTheGame()
    {
        Assert.Equal(0, Run("install", game));
        Assert.EndsWith("OK", File.ReadAllText(log).Trim());
        Assert.Equal(Payload("readme_ar.txt"), Game("readme_ar.txt"));
        Assert.Equal(Payload(Path.Combine("fonts", "arabic.fnt")), Game(Path.Combine("fonts", "arabic.fnt")));
        Assert.Equal(Payload(Path.Combine("fonts", "arabic_bold.fnt")), Game(Path.Combine("fonts", "arabic_bold.fnt")));
        // The installed strings.dat must equal the two payload parts .001 and .002 joined in that
        // order.
        Assert.Equal(Payload("strings.dat.001").Concat(Payload("strings.dat.002")), Game("strings.dat"));
        Assert.Equal("MENU_START=ابدأ اللعبة\nMENU_OPTIONS=الخيارات\nMENU_QUIT=خروج\n", File.ReadAllText(G("ui.dat")));
        // Each replaced file is kept beside the new one with the .arabic_orig suffix.
        Assert.Equal(Stub("strings.dat"), Game("strings.dat.arabic_orig"));
        Assert.Equal(Stub("ui.dat"), Game("ui.dat.arabic_orig"));
        Assert.Contains("LANGUAGE_LIST='ENG,FRE,GER,ARA'\nLANGUAGE = 4\n", File.ReadAllText(settings));
        Assert.Equal(4, RegValue());

        // A repeat install still returns 0. The log must then hold the already-installed notice
        // exactly twice.
        Assert.Equal(0, Run("install", game));
        Assert.Equal(2, Regex.Matches(File.ReadAllText(log), "• الترجمة مثبتة مسبقاً").Count);

        Assert.Equal(0, Run("remove", game));
        Assert.EndsWith("OK", File.ReadAllText(log).Trim());
        string stubs = Path.Combine(Repo, "stubs", "SampleGame");
        // File names are compared without folders, and only the game side is searched recursively.
        // Any file left in a subfolder such as fonts therefore shows up as an extra name.
        Assert.Equal(Directory.GetFiles(stubs).Select(Path.GetFileName).OrderBy(x => x),
            Directory.GetFiles(game, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(x => x));
        foreach (string f in Directory.GetFiles(stubs)) Assert.Equal(File.ReadAllBytes(f), Game(Path.GetFileName(f)));
        Assert.Equal(File.ReadAllText(Path.Combine(Repo, "stubs", "appdata", "SampleGame", "settings.ini")), File.ReadAllText(settings));
        Assert.Equal(1, RegValue());
    }

    [Fact]
    public void InstallRefusesGameFilesOfAnotherVersionAndLeavesThemAlone()
    {
        // strings.dat grows by one byte and fails the size check. ui.dat keeps its size but has
        // its first byte's low bit flipped, so only the SHA-256 check can catch it.
        File.AppendAllText(G("strings.dat"), "x");
        byte[] ui = Stub("ui.dat");
        ui[0] ^= 1;
        File.WriteAllBytes(G("ui.dat"), ui);

        Assert.Equal(1, Run("install", game));
        string l = File.ReadAllText(log);
        Assert.Contains("ERR حجم strings.dat مختلف عن المتوقع", l);
        Assert.Contains("ERR ملف اللعبة لا يطابق النسخة المتوقعة (SHA-256).", l);
        Assert.EndsWith("FAILED", l.Trim());
        Assert.Equal(Stub("strings.dat").Concat(new[] { (byte)'x' }), Game("strings.dat"));
        Assert.Equal(ui, Game("ui.dat"));
        Assert.False(File.Exists(G("strings.dat.arabic_orig")) || File.Exists(G("ui.dat.arabic_orig")));
    }

    [Fact]
    public void RemoveLeavesALanguageChosenLaterAlone()
    {
        Assert.Equal(0, Run("install", game));
        // The language is switched to 2 after install in both the settings file and the registry.
        // Remove must keep that choice while still restoring the language list.
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("LANGUAGE = 4", "LANGUAGE = 2"));
        Registry.SetValue(@"HKEY_CURRENT_USER\" + Key, "Language", 2);

        Assert.Equal(0, Run("remove", game));
        Assert.Contains("LANGUAGE_LIST='ENG,FRE,GER,TUR'\nLANGUAGE = 2\n", File.ReadAllText(settings));
        Assert.Equal(2, RegValue());
    }

    [Fact]
    public void CliRefusesAFolderWithoutTheGame()
    {
        Assert.Equal(1, Run("remove", appdata));
        Assert.Equal(new[] { "ERR invalid game dir", "FAILED" }, File.ReadAllLines(log));
    }

    /// <summary>
    /// Walks the control tree depth-first, yielding each child before its own children.
    /// </summary>
    static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }
    static void Pump(Func<bool> done)
    {
        // Pumps window messages every 10 ms until `done` holds or 30 seconds pass. It never fails
        // on timeout, so a later assert reports the problem. The last `DoEvents` flushes updates
        // posted after the condition became true.
        for (DateTime end = DateTime.Now.AddSeconds(30); !done() && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
        Application.DoEvents();
    }

    [Fact]
    public void WindowShowsTheManifestAndInstallsAndRemoves()
    {
        Environment.SetEnvironmentVariable("APPDATA", appdata);
        Cfg cfg = Cfg.Load();
        using (var form = new SetupForm())
        {
            form.Show();
            RichTextBox box = All(form).OfType<RichTextBox>().Single();
            Pump(() => box.Text.Contains("استعراض"));
            Assert.Equal(cfg.Title + " - سليم V1", form.Text);
            var labels = All(form).OfType<Label>().Select(x => x.Text).ToList();
            Assert.Contains(cfg.Title, labels); Assert.Contains(cfg.Subtitle, labels); Assert.Contains(cfg.Credit, labels);
            Assert.StartsWith("مرحباً بك في مثبت تعريب سليم.", box.Text);

            TextBox path = All(form).OfType<TextBox>().Single();
            Button install = All(form).OfType<Button>().Single(b => b.Text == "ثبّت التعريب");
            Button remove = All(form).OfType<Button>().Single(b => b.Text == "إزالة التعريب");
            // `Check` is private, so it is reached by reflection. If it is renamed, `GetMethod`
            // returns null and the call throws.
            Action check = () => typeof(SetupForm).GetMethod("Check", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            path.Text = appdata;
            check();
            install.PerformClick();
            Assert.EndsWith("هذا المجلد لا يحتوي على اللعبة.\nاختر مجلد اللعبة أولاً.\n", box.Text);

            path.Text = game;
            check();
            Assert.EndsWith("الحالة: التعريب غير مثبت.\n", box.Text);
            string proc = Path.Combine(tmp, "SampleGame.exe");
            // Copies /bin/sleep as SampleGame.exe, which needs a Unix host. The test waits until a
            // process by that name is visible, so the install click finds the game running.
            File.Copy("/bin/sleep", proc);
            using (Process p = Process.Start(new ProcessStartInfo(proc, "30") { UseShellExecute = false }))
            {
                Pump(() => Process.GetProcessesByName("SampleGame").Length > 0);
                install.PerformClick();
                p.Kill();
            }
            Assert.EndsWith("أغلق اللعبة أولاً ثم أعد المحاولة.\n", box.Text);

            install.PerformClick();
            // Install runs with its button disabled, and the test waits until the button is
            // enabled again before checking the result.
            Pump(() => install.Enabled);
            Assert.Contains(cfg.Notes[0] + "\nتم تثبيت التعريب بنجاح! استمتع باللعبة.\n", box.Text);
            // A finished install leaves the progress bar at 100.
            Assert.Equal(100, All(form).OfType<ProgressBar>().Single().Value);
            Assert.Equal(4, RegValue());
            check();
            Assert.EndsWith("الحالة: التعريب مثبت.\n", box.Text);

            remove.PerformClick();
            Pump(() => remove.Enabled);
            Assert.EndsWith("تمت إزالة التعريب. اللعبة عادت كما كانت.\n", box.Text);
            Assert.Equal(Stub("strings.dat"), Game("strings.dat"));
            Assert.False(File.Exists(G("readme_ar.txt")));
        }
    }
}
