/*
 * Sets up a game client for one fixed realm through a single WinForms window. The user either has
 * a client archive downloaded and unpacked into a chosen folder, or points at a folder that
 * already holds the client. RunInstall does the work on a thread-pool task in a fixed order:
 * optional download, then extraction, then locating Wow.exe, then writing the embedded patch file,
 * then writing the realmlist files. Log and SetProgress are called from that worker, so they
 * marshal onto the UI thread. The located folder is kept in clientRoot, which the Launch button
 * later uses.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrariLia;

public class MainForm : Form
{
    /// <summary>
    /// The CLIENT_ZIP_URL environment variable, when set, replaces the built-in archive address; it
    /// is read once, when the class is first used.
    /// </summary>
    private static readonly string ClientZipUrl = Environment.GetEnvironmentVariable("CLIENT_ZIP_URL") ?? "https://files.realmhost.example/wow-3.3.5a-client.zip";
    private const string RealmName = "ZalmeVik";
    private const string RealmlistHost = "play.realmhost.example";
    /// <summary>
    /// Built from the host constant at compile time; this exact text plus a newline is what every
    /// realmlist file receives.
    /// </summary>
    private const string RealmlistLine = "set realmlist " + RealmlistHost;

    /// <summary>
    /// The null! initializers only silence nullable warnings; every control is created in the
    /// constructor before anything reads it.
    /// </summary>
    private RadioButton rbDownload = null!;
    private RadioButton rbExisting = null!;
    private TextBox txtPath = null!;
    private TextBox txtLog = null!;
    private Button btnBrowse = null!;
    private Button btnInstall = null!;
    private Button btnLaunch = null!;
    private ProgressBar progress = null!;
    private Label lblPath = null!;
    /// <summary>
    /// Assigned on the worker thread inside RunInstall, then read on the UI thread by the Launch
    /// handler and by the post-install enable check.
    /// </summary>
    private string? clientRoot;

    public MainForm()
    {
        Text = RealmName + "  —  WoW 3.3.5a Setup";
        Width = 620;
        Height = 520;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9F);

        var title = new Label
        {
            Text = RealmName,
            Left = 20, Top = 15, Width = 560, Height = 30,
            Font = new Font("Segoe UI", 16F, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 90, 160)
        };
        var sub = new Label
        {
            Text = "World of Warcraft 3.3.5a client installer  •  realmlist: " + RealmlistHost,
            Left = 22, Top = 48, Width = 560, Height = 20,
            ForeColor = Color.Gray
        };

        // In WinForms a doubled ampersand displays as a single literal ampersand rather than
        // marking a mnemonic key.
        rbDownload = new RadioButton
        {
            Text = "Download && install the game client (recommended)",
            Left = 20, Top = 85, Width = 560, Checked = true
        };
        rbExisting = new RadioButton
        {
            Text = "I already have a 3.3.5a client (just patch && set realmlist)",
            Left = 20, Top = 110, Width = 560
        };
        // Both radio buttons raise CheckedChanged when the selection moves, so the label is
        // refreshed twice; the second pass is harmless.
        rbDownload.CheckedChanged += (s, e) => UpdatePathLabel();
        rbExisting.CheckedChanged += (s, e) => UpdatePathLabel();

        lblPath = new Label { Left = 20, Top = 150, Width = 560, Height = 18 };
        txtPath = new TextBox { Left = 20, Top = 170, Width = 470 };
        btnBrowse = new Button { Text = "Browse...", Left = 500, Top = 168, Width = 80 };
        btnBrowse.Click += (s, e) => Browse();

        btnInstall = new Button
        {
            Text = "Install", Left = 20, Top = 205, Width = 560, Height = 34,
            BackColor = Color.FromArgb(30, 90, 160), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10F, FontStyle.Bold)
        };
        // RunInstall catches its own exceptions, so nothing escapes this async void handler.
        btnInstall.Click += async (s, e) => await RunInstall();

        progress = new ProgressBar { Left = 20, Top = 248, Width = 560, Height = 18 };

        txtLog = new TextBox
        {
            Left = 20, Top = 275, Width = 560, Height = 165,
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Color.FromArgb(245, 245, 245)
        };

        btnLaunch = new Button
        {
            Text = "Launch Game", Left = 460, Top = 448, Width = 120, Height = 28,
            Enabled = false
        };
        btnLaunch.Click += (s, e) =>
        {
            // Setting the working directory to the client folder lets the game resolve its
            // relative Data paths. clientRoot is non-null here because this button is enabled only
            // after a successful install found Wow.exe.
            try { Process.Start(new ProcessStartInfo(Path.Combine(clientRoot!, "Wow.exe")) { UseShellExecute = true, WorkingDirectory = clientRoot }); }
            catch (Exception ex) { Log("Launch failed: " + ex.Message); }
        };

        Controls.AddRange(new Control[] { title, sub, rbDownload, rbExisting, lblPath,
            txtPath, btnBrowse, btnInstall, progress, txtLog, btnLaunch });
        // Fills the path label once at startup, because CheckedChanged does not fire for the
        // initial Checked = true.
        UpdatePathLabel();
    }

    private void UpdatePathLabel()
    {
        lblPath.Text = rbDownload.Checked
            ? "Install location (the client will be downloaded and extracted here):"
            : "Path to your existing 3.3.5a client folder (the one containing Wow.exe):";
    }

    private void Browse()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = lblPath.Text,
            ShowNewFolderButton = true
        };
        if (dlg.ShowDialog() == DialogResult.OK) txtPath.Text = dlg.SelectedPath;
    }

    private void Log(string msg)
    {
        // Invoke blocks until the UI thread has appended the text, so log lines keep the order in
        // which the worker produced them.
        if (txtLog.InvokeRequired) { txtLog.Invoke(new Action(() => Log(msg))); return; }
        txtLog.AppendText(msg + Environment.NewLine);
    }

    private void SetProgress(int pct)
    {
        if (progress.InvokeRequired) { progress.Invoke(new Action(() => SetProgress(pct))); return; }
        // Clamps the value, because ProgressBar.Value throws outside its 0..100 range; for
        // example, 105 becomes 100 and -3 becomes 0.
        progress.Value = Math.Max(0, Math.Min(100, pct));
    }

    // =========================================================
    // Install flow
    // =========================================================
    private async Task RunInstall()
    {
        string path = txtPath.Text.Trim();
        // This check returns before any control is disabled, so an empty path leaves the form
        // fully usable.
        if (string.IsNullOrEmpty(path)) { MessageBox.Show("Please choose a folder first."); return; }

        btnInstall.Enabled = false; btnBrowse.Enabled = false; btnLaunch.Enabled = false;
        rbDownload.Enabled = false; rbExisting.Enabled = false;

        // The radio state is captured here on the UI thread, because the worker below must not
        // read controls directly.
        bool download = rbDownload.Checked;

        try
        {
            await Task.Run(async () =>
            {
                if (download)
                {
                    Directory.CreateDirectory(path);
                    // The archive goes to a fixed temp name; FileMode.Create in DownloadFile
                    // overwrites any leftover file from an earlier run.
                    string zip = Path.Combine(Path.GetTempPath(), "realm_client.zip");

                    Log("Downloading client from:");
                    Log("  " + ClientZipUrl);
                    await DownloadFile(ClientZipUrl, zip);
                    Log("Download complete. Extracting (this can take several minutes)...");
                    // The bar may sit at 100 after the download, so it is reset before extraction
                    // reports its own percentages.
                    SetProgress(0);
                    ExtractZip(zip, path);
                    // A failed delete of the temp archive is ignored so that it cannot abort an
                    // otherwise finished install.
                    try { File.Delete(zip); } catch { }
                    Log("Extraction complete.");
                }

                Log("Locating Wow.exe...");
                // In existing-client mode this is the first step, and the path is searched exactly
                // as the user entered it.
                clientRoot = FindClientRoot(path);
                if (clientRoot == null)
                    throw new Exception("Could not find Wow.exe in the selected folder. " +
                        (download ? "The downloaded archive may not be a valid 3.3.5a client." : "Make sure you selected the folder that contains Wow.exe."));
                Log("Client found at: " + clientRoot);

                Log("Installing custom patch (icons for legendary items)...");
                InstallPatch(clientRoot);

                Log("Setting realmlist to " + RealmlistHost + " ...");
                WriteRealmlist(clientRoot);

                SetProgress(100);
                Log("");
                Log("=========================================");
                Log(" Installation complete!");
                Log(" Launch the game and log in to " + RealmName + ".");
                Log("=========================================");
            });

            // This line runs back on the UI thread after the await, so it can safely touch the
            // button.
            btnLaunch.Enabled = clientRoot != null && File.Exists(Path.Combine(clientRoot, "Wow.exe"));
            MessageBox.Show("Installation complete!\n\nRealmlist set to " + RealmlistHost + ".", RealmName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Log("ERROR: " + ex.Message);
            MessageBox.Show("Installation failed:\n\n" + ex.Message, RealmName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Launch is left out here, so after a failure it stays disabled until an install
            // succeeds.
            btnInstall.Enabled = true; btnBrowse.Enabled = true;
            rbDownload.Enabled = true; rbExisting.Enabled = true;
        }
    }

    private async Task DownloadFile(string url, string dest)
    {
        using var http = new HttpClient();
        http.Timeout = TimeSpan.FromHours(6);
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // ContentLength is -1 when the server sends no length; the bar then stays unchanged for
        // the whole download.
        long total = resp.Content.Headers.ContentLength ?? -1;
        using var src = await resp.Content.ReadAsStreamAsync();
        using var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true);
        var buf = new byte[1024 * 1024];
        long read = 0; int lastPct = -1;
        int n;
        while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
        {
            await fs.WriteAsync(buf, 0, n);
            read += n;
            if (total > 0)
            {
                // The arithmetic is done in long, so it cannot overflow on large files; for
                // example, 512 MiB read of 2048 MiB gives 25.
                int pct = (int)(read * 100 / total);
                // SetProgress is called only when the whole percent changes, which keeps
                // cross-thread Invoke calls to about 101.
                if (pct != lastPct) { SetProgress(pct); lastPct = pct; }
            }
        }
    }

    private void ExtractZip(string zipPath, string destDir)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        int done = 0; int total = zip.Entries.Count;
        // The trailing separator means a sibling folder such as C:\GameX does not pass the prefix
        // test against C:\Game.
        string destRoot = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var entry in zip.Entries)
        {
            string full = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
            // Entries whose resolved path falls outside the destination are skipped silently and
            // are not logged.
            if (!full.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase)) continue;
            // A directory entry has an empty Name because its FullName ends with a slash.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(full);
            }
            else
            {
                // Parent folders are created here because archives may omit explicit directory
                // entries.
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                entry.ExtractToFile(full, true);
            }
            done++;
            // Progress updates every 25 entries and on the last one; 50 of 200 entries gives 25%.
            // An empty archive never enters the loop, so total is never a divisor of zero.
            if (done % 25 == 0 || done == total) SetProgress((int)(done * 100L / total));
        }
    }

    private string? FindClientRoot(string baseDir)
    {
        // direct match
        if (File.Exists(Path.Combine(baseDir, "Wow.exe"))) return baseDir;
        // search recursively (zip may extract into a subfolder)
        var path = Directory.EnumerateFiles(baseDir, "Wow.exe", SearchOption.AllDirectories).FirstOrDefault();
        // When several copies exist, the first one enumerated wins, and enumeration order is not
        // defined.
        return path == null ? null : Path.GetDirectoryName(path);
    }

    private void InstallPatch(string root)
    {
        string dataDir = Path.Combine(root, "Data");
        Directory.CreateDirectory(dataDir);
        string dest = Path.Combine(dataDir, "patch-4.MPQ");
        // The resource name must match exactly; GetManifestResourceStream returns null when it is
        // absent.
        using var res = typeof(MainForm).Assembly.GetManifestResourceStream("patch-4.MPQ");
        if (res == null) throw new Exception("Embedded patch resource missing.");
        using var fs = File.Create(dest);
        res.CopyTo(fs);
        // Integer division truncates the size, so 1536 bytes is logged as 1 KB.
        Log("  -> Data\\patch-4.MPQ written (" + (res.Length / 1024) + " KB).");
    }

    private void WriteRealmlist(string root)
    {
        // Overwrite every existing realmlist.wtf under Data; if there is none,
        // create one in the locale folder (Data\enUS\realmlist.wtf).
        string content = RealmlistLine + Environment.NewLine;

        string dataDir = Path.Combine(root, "Data");
        // Every realmlist.wtf at any depth under Data is collected, which covers each locale
        // subfolder.
        string[] candidates = Directory.Exists(dataDir)
            ? Directory.GetFiles(dataDir, "realmlist.wtf", SearchOption.AllDirectories)
            : Array.Empty<string>();

        if (candidates.Length > 0)
        {
            foreach (var f in candidates)
            {
                File.WriteAllText(f, content);
                // The logged path is relative, made by cutting the root prefix, which every result
                // has because dataDir is built from root.
                Log("  -> " + f.Substring(root.Length).TrimStart('\\') + " set.");
            }
        }
        else
        {
            // With no existing file, enUS is used as the locale folder.
            string locale = Path.Combine(dataDir, "enUS");
            Directory.CreateDirectory(locale);
            File.WriteAllText(Path.Combine(locale, "realmlist.wtf"), content);
            Log("  -> Data\\enUS\\realmlist.wtf created.");
        }

        // Also drop one in the root for safety (some setups read ./realmlist.wtf)
        try { File.WriteAllText(Path.Combine(root, "realmlist.wtf"), content); } catch { }
    }
}

public static class Program
{
    /// <summary>
    /// WinForms and the COM-based FolderBrowserDialog need a single-threaded apartment on the UI
    /// thread.
    /// </summary>
    [STAThread]
    public static void Main() => Application.Run(new MainForm());
}
