/*
 * Unpacks a zip embedded in the executable into a home folder, copies the executable there and
 * runs a Python script behind a tray icon, writing the script's output to a log file. Main first
 * uses a named mutex to tell whether another instance is active; if one is, it only opens the
 * browser window. Otherwise it reinstalls when the package hash changed, creates a desktop
 * shortcut and asks for an elevated firewall rule after a fresh unpack, restarts from the
 * installed copy if needed, and finally holds the mutex while TrayApp runs. PortOf supplies the
 * port for both the browser URL and TrayApp's HTTP calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;
using System.Security.Cryptography;

static class Starter
{
    public const string AppName = "Hydra Race Manager";
    /// <summary>
    /// A different mutex name when HYDRA_HOME is set, so an instance in a test folder and one in
    /// the normal folder do not see each other as running.
    /// </summary>
    static readonly string MutexName = String.IsNullOrEmpty(Environment.GetEnvironmentVariable("HYDRA_HOME"))
        ? "HydraRaceManager-Starter" : "HydraRaceManager-Starter-Test";

    const string ExeName = "Hydra Race Manager.exe";
    const string RuleName = "Hydra Race Manager Tablet";

    [STAThread]
    static int Main(string[] args)
    {
        // This branch serves the elevated copy started by AskFirewall: it returns the netsh result
        // as the exit code and shows no UI. Without a second argument the default
        // LocalApplicationData folder is used.
        if (args.Length > 0 && args[0] == "--firewall")
            return AddFirewallRules(args.Length > 1 ? args[1] : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hydra-Race-Manager"));

        Application.EnableVisualStyles();

        string home;
        try
        {
            var env = Environment.GetEnvironmentVariable("HYDRA_HOME");
            home = !String.IsNullOrEmpty(env) ? env
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hydra-Race-Manager");

            // IsRunning comes first so that Install never deletes the python folder under a
            // running instance. CopySelf still runs and simply returns the current path when the
            // target exe is locked.
            var running = IsRunning();
            var entpackt = !running && Install(home);
            var selbst = CopySelf(home);
            // entpackt is only true when Install actually wrote files, so the shortcut and the
            // firewall prompt appear after a first install or a package change, not on every
            // start. With HYDRA_HOME set, both are skipped.
            if (entpackt && String.IsNullOrEmpty(env))
            {
                CreateShortcut(selbst, home);
                AskFirewall(selbst, home);
            }

            if (running)
            {
                // Schon offen? Dann nur dem Nutzer zeigen.
                OpenWindow(home);
                return 0;
            }

            var dieser = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            // When started from anywhere else, the installed copy is launched with the same
            // arguments and this process ends; that copy then finds the marker current and
            // continues to TrayApp. Quotes inside arguments are removed and each argument is
            // wrapped in quotes, so "a b" stays one argument.
            if (!String.Equals(dieser, Path.GetFullPath(selbst), StringComparison.OrdinalIgnoreCase))
            {
                // Die installierte Kopie starten.
                Process.Start(new ProcessStartInfo(selbst, String.Join(" ", Array.ConvertAll(args,
                    delegate(string a) { return "\"" + a.Replace("\"", "") + "\""; })))
                { UseShellExecute = false, WorkingDirectory = home });
                return 0;
            }
        }
        catch (Exception e)
        {
            MessageBox.Show("Fehler beim Start: " + e.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // The result of WaitOne is ignored. An AbandonedMutexException still gives this thread
        // ownership, so the mutex is held until Application.Run returns and the using block
        // disposes it.
        using (var mutex = new Mutex(false, MutexName))
        {
            try
            {
                mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
            }
            var app = new TrayApp(home, args);
            Application.Run(app);
            return app.ExitCode;
        }
    }

    /// <summary>
    /// Returns false when the name was just created, when the mutex can be taken immediately
    /// (handle exists but no owner), or when it is abandoned because the owner died. Only a mutex
    /// currently owned by another process counts as running.
    /// </summary>
    static bool IsRunning()
    {
        bool created;
        using (var mutex = new Mutex(false, MutexName, out created))
        {
            if (created) return false;                 // gerade angelegt, vorher niemand da
            try
            {
                if (mutex.WaitOne(0))
                {
                    mutex.ReleaseMutex();
                    return false;                      // die alte Instanz ist weg, Mutex verwaist
                }
            }
            catch (AbandonedMutexException)
            {
                return false;
            }
            return true;
        }
    }

    // --- Entpacken ---

    static Stream OpenPackage()
    {
        // A missing resource throws, which Main catches and shows as a start error.
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("paket.zip");
        if (stream == null)
            throw new InvalidOperationException("Das Programm-Paket fehlt in der .exe.");
        return stream;
    }

    /// <summary>
    /// The version is the SHA-256 of the whole embedded zip as 64 hex characters, so any byte
    /// change in the package triggers a reinstall.
    /// </summary>
    static string PackageVersion()
    {
        using (var stream = OpenPackage())
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    /// Schreibt die Programmdateien neu, wenn die Version in der .exe anders ist.
    /// daten/, config.json und der eigene Ordner bleiben unberuehrt.
    static bool Install(string home)
    {
        var version = PackageVersion();
        var marker = Path.Combine(home, "version.txt");
        // Also reinstalls when the marker matches but lmu_lokal.py has been deleted.
        if (File.Exists(marker) && File.ReadAllText(marker).Trim() == version
            && File.Exists(Path.Combine(home, "lmu_lokal.py")))
            return false;

        Directory.CreateDirectory(home);
        // These two folders are removed completely, so files dropped from the package do not
        // remain; everything else is only overwritten.
        foreach (var ordner in new[] { "oberflaeche", "python" })
        {
            var path = Path.Combine(home, ordner);
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }

        // The trailing separator keeps a sibling such as C:\x\Hydra2 from passing the prefix check
        // for home C:\x\Hydra.
        var wurzel = Path.GetFullPath(home) + Path.DirectorySeparatorChar;
        using (var daten = OpenPackage())
        using (var zip = new ZipArchive(daten, ZipArchiveMode.Read))
        {
            foreach (var e in zip.Entries)
            {
                var name = e.FullName.Replace('\\', '/');
                // The first path component is dropped: "paket/python/python.exe" becomes
                // "python/python.exe", while an entry with no slash is kept as it is. The top
                // folder and directory entries end up empty or ending in "/" and are skipped.
                var i = name.IndexOf('/');
                var relativ = i >= 0 ? name.Substring(i + 1) : name;
                if (relativ.Length == 0 || relativ.EndsWith("/")) continue;

                var ziel = Path.GetFullPath(Path.Combine(home, relativ));
                // Entries whose path resolves outside home, for example through "..", are skipped.
                if (!ziel.StartsWith(wurzel, StringComparison.OrdinalIgnoreCase)) continue;
                // config.json is written only if it does not exist yet, and nothing under daten/
                // is ever extracted; the daten/ check is case-sensitive.
                if (relativ == "config.json" && File.Exists(ziel)) continue;   // eigene Einstellungen bleiben
                if (relativ.StartsWith("daten/")) continue;

                Directory.CreateDirectory(Path.GetDirectoryName(ziel));
                e.ExtractToFile(ziel, true);
            }
        }
        // The marker is written last, so an interrupted extraction leaves a mismatch and the next
        // start installs again.
        File.WriteAllText(marker, version);
        return true;
    }

    /// <summary>
    /// Returns the path Main should treat as the installed exe. When copying fails because the
    /// target is locked or not writable, the current path is returned, which makes Main's path
    /// comparison equal and prevents a relaunch.
    /// </summary>
    static string CopySelf(string home)
    {
        var source = Assembly.GetExecutingAssembly().Location;
        var ziel = Path.Combine(home, ExeName);

        if (!String.Equals(Path.GetFullPath(source), Path.GetFullPath(ziel), StringComparison.OrdinalIgnoreCase))
        {
            try { File.Copy(source, ziel, true); }
            catch (IOException) { return source; }       // läuft gerade von dort
            catch (UnauthorizedAccessException) { return source; }
        }
        return ziel;
    }

    static void CreateShortcut(string exe, string home)
    {
        try
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The shortcut is built through late-bound COM calls on WScript.Shell; IconLocation
            // "exe,0" uses the first icon in the exe. Any failure is ignored and no shortcut is
            // made.
            var type = Type.GetTypeFromProgID("WScript.Shell");
            var shell = Activator.CreateInstance(type);
            var link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell,
                new object[] { Path.Combine(desktop, AppName + ".lnk") });
            var linkType = link.GetType();
            linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe });
            linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { home });
            linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { exe + ",0" });
            linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Hydra Race Manager starten" });
            linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }
        catch (Exception) { }
    }

    // --- Firewall ---

    static bool RuleExists()
    {
        // netsh exits with 0 when a rule with this name exists. The output is read to the end
        // before WaitForExit so a full pipe cannot block netsh.
        var psi = new ProcessStartInfo("netsh", "advfirewall firewall show rule name=\"" + RuleName + "\"");
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.CreateNoWindow = true;
        using (var p = Process.Start(psi))
        {
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode == 0;
        }
    }

    /// Fragt nur, wenn die Regel noch nicht da ist - nach dem Update steht sie schon.
    static void AskFirewall(string exe, string home)
    {
        try
        {
            if (RuleExists()) return;
            // Starts this same exe elevated through the runas verb with --firewall and the home
            // path, and waits for it. Declining the UAC prompt raises Win32Exception, which is
            // ignored.
            var psi = new ProcessStartInfo(exe, "--firewall \"" + home + "\"");
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            using (var p = Process.Start(psi)) p.WaitForExit();
        }
        catch (Win32Exception) { }          // Nein in der Abfrage
    }

    static int AddFirewallRules(string home)
    {
        var python = Path.Combine(home, "python", "python.exe");
        // Old rule names and every rule bound to this python.exe are deleted before the single
        // inbound rule is added, so repeated runs do not pile up rules.
        var befehle = new[]
        {
            "advfirewall firewall delete rule name=\"" + AppName + "\"",
            "advfirewall firewall delete rule name=\"" + AppName + " Suche\"",
            "advfirewall firewall delete rule name=\"" + RuleName + "\"",
            // Alte Regeln, die nur das Programm kennen.
            "advfirewall firewall delete rule name=all program=\"" + python + "\"",
            // Eingehend für das Tablet, nur aus dem lokalen Netz.
            "advfirewall firewall add rule name=\"" + RuleName + "\" dir=in action=allow "
                + "program=\"" + python + "\" profile=any remoteip=localsubnet enable=yes",
        };
        int ergebnis = 0;
        foreach (var befehl in befehle)
        using (var p = Process.Start(new ProcessStartInfo("netsh", befehl)
            { UseShellExecute = false, CreateNoWindow = true }))
        {
            p.WaitForExit();
            // Only the add command decides the result; delete commands fail normally when there
            // was nothing to delete.
            if (befehl.Contains(" add ") && p.ExitCode != 0) ergebnis = p.ExitCode;
        }
        return ergebnis;
    }

    // --- Fenster ---

    public static int PortOf(string home)
    {
        try
        {
            // A regex search instead of JSON parsing: the first "port": 9000 yields 9000. A
            // missing file, no match or a number too large for Int32 all fall back to 8095.
            var m = Regex.Match(File.ReadAllText(Path.Combine(home, "config.json")), "\"port\"\\s*:\\s*(\\d+)");
            if (m.Success) return Int32.Parse(m.Groups[1].Value);
        }
        catch (Exception) { }
        return 8095;
    }

    /// Eigenes Profil, damit die Anzeige in einem Edge-/Chrome-Fenster läuft.
    public static string WindowProfile(string home)
    {
        // The profile lies under daten, which Install never touches, so window settings survive
        // updates.
        return Path.Combine(home, "daten", "fenster");
    }

    static string FindBrowser()
    {
        var roots = new[] {
            Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
            Environment.GetEnvironmentVariable("ProgramFiles"),
            Environment.GetEnvironmentVariable("LOCALAPPDATA") };
        var names = new[] { @"Microsoft\Edge\Application\msedge.exe", @"Google\Chrome\Application\chrome.exe" };
        // Edge is preferred over Chrome; for each browser the roots are tried in the order
        // ProgramFiles(x86), ProgramFiles, LOCALAPPDATA, and null means none was found.
        foreach (var name in names)
            foreach (var root in roots)
            {
                if (String.IsNullOrEmpty(root)) continue;
                var pfad = Path.Combine(root, name);
                if (File.Exists(pfad)) return pfad;
            }
        return null;
    }

    public static void OpenWindow(string home)
    {
        var url = "http://localhost:" + PortOf(home) + "/";
        var browser = FindBrowser();
        try
        {
            // Without Edge or Chrome, the URL goes to the shell's default browser, which
            // CloseWindow cannot close later.
            if (browser == null) { Process.Start(url); return; }
            // --app opens a window without browser controls, and the separate user-data-dir runs
            // it as its own browser instance whose command line contains the profile path.
            Process.Start(browser, "--app=" + url + " --user-data-dir=\"" + WindowProfile(home) + "\""
                + " --no-first-run --no-default-browser-check --window-size=1400,900");
        }
        catch (Exception) { }
    }

    /// Schließt nur die Fenster aus diesem Programm, nicht den gewöhnlichen Browser.
    public static void CloseWindow(string home)
    {
        var profile = WindowProfile(home);
        try
        {
            // Matches browser processes by the profile path in their command line,
            // case-insensitively; processes whose command line cannot be read are skipped, and
            // failed kills are ignored.
            using (var suche = new ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='msedge.exe' OR Name='chrome.exe'"))
            {
                foreach (ManagementObject p in suche.Get())
                {
                    var zeile = p["CommandLine"] as string;
                    if (zeile == null || zeile.IndexOf(profile, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    try { Process.GetProcessById(Convert.ToInt32(p["ProcessId"])).Kill(); }
                    catch (Exception) { }
                }
            }
        }
        catch (Exception) { }
    }
}

/// <summary>
/// Tray icon and supervisor for the Python process: logs its output, watches for its exit and stops
/// it on Beenden.
/// </summary>
class TrayApp : ApplicationContext
{
    readonly string home;
    readonly NotifyIcon icon;
    readonly Process program;
    readonly StreamWriter logFile;
    readonly Queue<string> lastLines = new Queue<string>();
    readonly object logLock = new object();
    readonly System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer();
    bool quitting;
    public int ExitCode;

    public TrayApp(string home, string[] args)
    {
        this.home = home;
        var daten = Path.Combine(home, "daten");
        Directory.CreateDirectory(daten);
        var log = Path.Combine(daten, "protokoll.txt");
        try
        {
            // The previous log is copied aside before the new writer truncates it; a locked file
            // only skips the copy.
            if (File.Exists(log)) File.Copy(log, Path.Combine(daten, "protokoll-vorher.txt"), true);
        }
        catch (IOException) { }
        // UTF-8 without BOM, and AutoFlush puts every line on disk at once so "Protokoll anzeigen"
        // shows current text.
        logFile = new StreamWriter(log, false, new UTF8Encoding(false));
        logFile.AutoFlush = true;

        icon = new NotifyIcon();
        icon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        icon.Text = Starter.AppName;

        var menu = new ContextMenuStrip();
        var oeffnen = menu.Items.Add("Anzeige öffnen", null, delegate { Starter.OpenWindow(home); });
        oeffnen.Font = new Font(oeffnen.Font, FontStyle.Bold);
        menu.Items.Add("Diagnose speichern", null, delegate { SaveDiagnosis(); });
        menu.Items.Add("Protokoll anzeigen", null, delegate { ShowLog(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Beenden", null, delegate { Quit(); });
        icon.ContextMenuStrip = menu;
        icon.DoubleClick += delegate { Starter.OpenWindow(home); };
        icon.Visible = true;

        var python = Path.Combine(home, "python", "python.exe");
        var arg = String.Join(" ", Array.ConvertAll(args,
            delegate(string a) { return "\"" + a.Replace("\"", "") + "\""; }));

        // -B writes no .pyc files and -u keeps output unbuffered so lines arrive immediately;
        // PYTHONIOENCODING matches the UTF-8 decoding set for both streams.
        var psi = new ProcessStartInfo(python, "-B -u lmu_lokal.py " + arg);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WorkingDirectory = home;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.StandardErrorEncoding = Encoding.UTF8;
        psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
        psi.EnvironmentVariables["HYDRA_TRAY"] = "1";

        program = new Process();
        program.StartInfo = psi;
        // These handlers run on thread-pool threads, hence the lock in Log; the null Data at
        // stream end is dropped there.
        program.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { Log(e.Data); };
        program.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { Log(e.Data); };
        program.Start();
        program.BeginOutputReadLine();
        program.BeginErrorReadLine();

        icon.ShowBalloonTip(5000, Starter.AppName,
            "Läuft im Hintergrund. Rechtsklick auf die Schlange unten rechts: Anzeige öffnen oder Beenden.",
            ToolTipIcon.Info);

        // A Forms timer ticks on the UI thread, where CheckProgram shows its message box and ends
        // the message loop.
        watch.Interval = 1000;
        watch.Tick += delegate { CheckProgram(); };
        watch.Start();
    }

    void Log(string line)
    {
        if (line == null) return;
        lock (logLock)
        {
            try { logFile.WriteLine(line); } catch (Exception) { }
            // Only the last 12 lines are kept, for the message shown after an unexpected exit.
            lastLines.Enqueue(line);
            while (lastLines.Count > 12) lastLines.Dequeue();
        }
    }

    void CheckProgram()
    {
        if (!program.HasExited) return;
        watch.Stop();
        ExitCode = program.ExitCode;
        // During Quit no message is shown; otherwise the last lines appear with a warning icon
        // when the exit code is not 0. ExitCode becomes Main's return value.
        if (!quitting)
        {
            string ende;
            lock (logLock) ende = String.Join(Environment.NewLine, lastLines.ToArray());
            MessageBox.Show(Starter.AppName + " wurde beendet." + Environment.NewLine + Environment.NewLine + ende,
                Starter.AppName, MessageBoxButtons.OK, ExitCode == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        Finish();
    }

    /// <summary>
    /// Sends an empty POST to the local server with the X-LMU-Lokal header; any failure, such as a
    /// stopped server or an error status, returns false.
    /// </summary>
    bool Send(string path)
    {
        try
        {
            using (var c = new WebClient())
            {
                c.Headers.Add("X-LMU-Lokal", "1");
                c.UploadString("http://127.0.0.1:" + Starter.PortOf(home) + path, "");
            }
            return true;
        }
        catch (Exception) { return false; }
    }

    void SaveDiagnosis()
    {
        if (Send("/api/diagnose"))
            icon.ShowBalloonTip(3000, Starter.AppName, "Diagnose wird gespeichert (Ordner diagnose).", ToolTipIcon.Info);
    }

    void ShowLog()
    {
        try { Process.Start("notepad.exe", "\"" + Path.Combine(home, "daten", "protokoll.txt") + "\""); }
        catch (Exception) { }
    }

    /// <summary>
    /// quitting is set first so CheckProgram shows no message. The server is asked to stop and
    /// given up to 5 seconds before the process is killed; ExitCode keeps its previous value,
    /// normally 0.
    /// </summary>
    void Quit()
    {
        quitting = true;
        watch.Stop();
        if (!program.HasExited)
        {
            if (!Send("/api/beenden") || !program.WaitForExit(5000))
                try { program.Kill(); } catch (Exception) { }
        }
        Starter.CloseWindow(home);
        Finish();
    }

    /// <summary>
    /// The log writer is disposed under the lock so a late output line cannot write during
    /// disposal; later writes fail inside Log's catch. ExitThread ends Application.Run in Main.
    /// </summary>
    void Finish()
    {
        icon.Visible = false;
        icon.Dispose();
        lock (logLock) { try { logFile.Dispose(); } catch (Exception) { } }
        ExitThread();
    }
}
