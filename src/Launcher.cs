/*
 * Serves an embedded HTML game from a loopback HTTP listener and stores its saves as JSON files,
 * in either an interactive or a background automated run. Main decides the mode: an argument list
 * made only of --data-dir, --port and --status-file pairs runs interactively, and anything else
 * goes to AutomatedMain, which checks paths, the owning parent and the lifetime before serving.
 * Both modes load the game into html, bind a loopback port, and start an accept thread that hands
 * each connection to Handle on the thread pool. The shared running flag ends the accept and wait
 * loops, Handle's /quit route clears it, and saveLock serializes all save-file access.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern uint SetErrorMode(uint mode);
    /// <summary>
    /// Volatile because it is cleared by the /quit worker, the accept thread or a finally block and
    /// read by loops on other threads.
    /// </summary>
    static volatile bool running = true;
    static TcpListener server;
    static Process browser;
    static string saveDir;
    static byte[] html;
    /// <summary>
    /// Set by the automated accept thread when accepting fails while running; AutomatedMain
    /// rethrows it after its wait loop so the run reports an error.
    /// </summary>
    static string automatedFailure;
    static readonly object saveLock = new object();
    /// <summary>
    /// Save keys are 1 to 64 lowercase letters, digits or hyphens, so "slot-1" passes while "Slot1"
    /// or "../x" gets a 400 and a key cannot leave saveDir.
    /// </summary>
    static readonly Regex KeyOK = new Regex("^[a-z0-9-]{1,64}$");
    /// <summary>
    /// Reported in the automated ready status so the caller can see which background policy the
    /// launcher enforced.
    /// </summary>
    internal const string BackgroundSafetyPolicy = "primeval-background-v1";

    static string Json(string value)
    {
        StringBuilder encoded = new StringBuilder("\"");
        foreach (char c in value) {
            if (c == '\\' || c == '"') encoded.Append('\\').Append(c);
            else if (c < ' ') encoded.Append("\\u").Append(((int)c).ToString("x4"));
            else encoded.Append(c);
        }
        return encoded.Append('"').ToString();
    }

    /// <summary>
    /// Throws unless file resolves below root and no existing component of its path is a reparse
    /// point. Root gets exactly one trailing separator, so a root of C:\audit does not accept
    /// C:\audit2\x. The loop walks from the full path up through every parent to the drive, so a
    /// junction above root also fails, while components that do not exist yet are skipped.
    /// </summary>
    static void ConfinedPath(string root, string file)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(file);
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Automated paths must stay below the audit root.");
        for (string cursor = full; !string.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor))
            if ((File.Exists(cursor) || Directory.Exists(cursor)) && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                throw new Exception("Automated paths cannot traverse a junction or symlink.");
    }

    /// <summary>
    /// Writes the JSON without a byte order mark to file.tmp and then moves it into place, so a
    /// reader polling for file never sees it half written; it refuses if either path already
    /// exists.
    /// </summary>
    static void AutomatedStatus(string file, string json)
    {
        string temporary = file + ".tmp";
        if (File.Exists(file) || File.Exists(temporary)) throw new Exception("Automated status paths must be unused.");
        File.WriteAllText(temporary, json, new UTF8Encoding(false));
        File.Move(temporary, file);
    }

    static int AutomatedMain(string[] args)
    {
        string statusFile = null;
        try {
            // Combines the documented flags that suppress the critical-error, fault and open-file
            // error dialogs, so a background run does not stop on a system message box.
            SetErrorMode(0x8003);
            if (Array.IndexOf(args, "--automated") < 0 || Array.IndexOf(args, "--serve-only") < 0)
                throw new Exception("Background startup requires --automated --serve-only.");
            string root = Option(args, "--audit-root"), dataOption = Option(args, "--data-dir"), statusOption = Option(args, "--status-file");
            if (root == null || dataOption == null || statusOption == null)
                throw new Exception("Background startup requires explicit isolated audit, data and status paths.");
            // Every companion path is checked before any write: .tmp is used by AutomatedStatus
            // and .error by the failure path when the status file already exists.
            ConfinedPath(root, dataOption);
            ConfinedPath(root, Path.Combine(dataOption, "Saves"));
            ConfinedPath(root, statusOption);
            ConfinedPath(root, statusOption + ".tmp");
            ConfinedPath(root, statusOption + ".error");
            ConfinedPath(root, statusOption + ".error.tmp");
            if (!Directory.Exists(root) || File.Exists(statusOption) || File.Exists(statusOption + ".tmp"))
                throw new Exception("Audit root must exist and status paths must be unused.");
            // Set only after the checks pass, so a failure before this point writes no status file
            // because the catch skips a null statusFile.
            statusFile = Path.GetFullPath(statusOption);

            int parentProcess;
            // A missing or non-numeric value fails TryParse; the parent must also be positive and
            // not this process.
            if (!int.TryParse(Option(args, "--parent-pid"), out parentProcess) || parentProcess <= 0 || parentProcess == Process.GetCurrentProcess().Id)
                throw new Exception("Background startup requires an owning parent process.");
            int maxSeconds;
            if (!int.TryParse(Option(args, "--max-seconds"), out maxSeconds) || maxSeconds < 1 || maxSeconds > 7200)
                throw new Exception("Background lifetime must be between 1 and 7200 seconds.");
            // GetProcessById throws for an unknown id; that lands in the outer catch, which writes
            // an error status because statusFile is already set.
            using (Process parent = Process.GetProcessById(parentProcess)) {
                // Recorded so the wait loop can tell if the id now belongs to a different process
                // with a later start time.
                DateTime parentStart = parent.StartTime.ToUniversalTime();
                if (parent.HasExited || !parent.ProcessName.Equals("node", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Background owner must be a live Node audit process.");

                saveDir = Path.Combine(Path.GetFullPath(dataOption), "Saves");
                Directory.CreateDirectory(saveDir);
                using (Stream gameStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("game.html")) {
                    if (gameStream == null) throw new Exception("The embedded game is missing.");
                    using (MemoryStream memory = new MemoryStream()) {
                        gameStream.CopyTo(memory);
                        html = memory.ToArray();
                    }
                }

                // Port 0 means nothing bound; candidates run from Release.PortStart to PortEnd, so
                // with 47731 busy and 47732 free the server listens on 47732.
                int port = 0;
                // The first port that binds wins.
                for (int candidate = Release.PortStart; candidate <= Release.PortEnd; candidate++) {
                    try {
                        server = new TcpListener(IPAddress.Loopback, candidate);
                        server.Start();
                        port = candidate;
                        break;
                    } catch (SocketException) { if (server != null) server.Stop(); }
                }
                if (port == 0) throw new Exception("No isolated local game port is free.");
                // The ready status goes out only after binding succeeds and carries this pid and
                // the port, so the caller can connect and watch the process.
                AutomatedStatus(statusFile, "{\"state\":\"ready\",\"automated\":true,\"policy\":" + Json(BackgroundSafetyPolicy) + ",\"title\":" + Json(Release.Title) + ",\"version\":" + Json(Release.Version) + ",\"pid\":" + Process.GetCurrentProcess().Id + ",\"port\":" + port + "}");
                // Handle failures close that client and never stop the loop; an accept failure
                // while running records its message and clears running so the wait loop ends and
                // the error is reported.
                new Thread(() => {
                    try {
                        while (running) {
                            TcpClient client = server.AcceptTcpClient();
                            ThreadPool.QueueUserWorkItem(c => { try { Handle((TcpClient)c); } catch { try { ((TcpClient)c).Close(); } catch {} } }, client);
                        }
                    } catch (Exception error) {
                        if (running) { automatedFailure = error.Message; running = false; }
                    }
                }) { IsBackground = true }.Start();

                Stopwatch life = Stopwatch.StartNew();
                // Polls every 100 ms and stops when running is cleared, maxSeconds pass, the
                // parent exits or its start time changes; a timeout still returns 0.
                while (running && life.Elapsed.TotalSeconds < maxSeconds) {
                    parent.Refresh();
                    if (parent.HasExited || parent.StartTime.ToUniversalTime() != parentStart) break;
                    Thread.Sleep(100);
                }
                if (automatedFailure != null) throw new Exception(automatedFailure);
                return 0;
            }
        } catch (Exception error) {
            try { Console.Error.WriteLine("Background launcher: " + error.Message); } catch {}
            if (statusFile != null) try {
                // If the ready file exists the error goes to the .error sidecar, otherwise the
                // status file itself carries it; because AutomatedStatus refuses existing paths, a
                // second error write is dropped by the empty catch.
                string errorFile = File.Exists(statusFile) ? statusFile + ".error" : statusFile;
                AutomatedStatus(errorFile, "{\"state\":\"error\",\"automated\":true,\"exitCode\":1,\"error\":" + Json(error.Message) + "}");
            } catch {}
            return 1;
        } finally { running = false; if (server != null) { try { server.Stop(); } catch {} } }
    }

    /// <summary>
    /// Returns the value after the first occurrence of name, or null when name is absent or is the
    /// last argument.
    /// </summary>
    static string Option(string[] args, string name)
    {
        for (int i = 0; i + 1 < args.Length; i++) if (args[i] == name) return args[i + 1];
        return null;
    }

    /// <summary>
    /// Removes embedded quotes before wrapping, so the profile path stays one command-line
    /// argument.
    /// </summary>
    static string Quote(string s) { return "\"" + s.Replace("\"", "") + "\""; }

    /// <summary>
    /// Checks Program Files (x86), Program Files and then local application data, trying Edge
    /// before Chrome under each root; the first existing file wins.
    /// </summary>
    static string FindBrowser()
    {
        string[] roots = {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };
        string[] relatives = {
            @"Microsoft\Edge\Application\msedge.exe",
            @"Google\Chrome\Application\chrome.exe"
        };
        foreach (string root in roots) {
            foreach (string relative in relatives) {
                string path = Path.Combine(root, relative);
                if (File.Exists(path)) return path;
            }
        }
        return null;
    }

    /// <summary>
    /// Uses Engine if it exists, else an existing Engine-v0.001, else Engine, which the caller
    /// creates.
    /// </summary>
    static string BrowserProfile(string dataRoot)
    {
        string candidate = Path.Combine(dataRoot, "Engine");
        string legacy = Path.Combine(dataRoot, "Engine-v0.001");
        return Directory.Exists(candidate) ? candidate : Directory.Exists(legacy) ? legacy : candidate;
    }

    /// <summary>
    /// Reads args as name/value pairs: each name must be one of the three interactive options and
    /// its value must exist and not start with "--". So no arguments and "--port 8080" are
    /// interactive, while "--port" alone or anything with --automated is not.
    /// </summary>
    static bool InteractiveArguments(string[] args)
    {
        for (int i = 0; i < args.Length; i += 2) {
            if (args[i] != "--data-dir" && args[i] != "--port" && args[i] != "--status-file") return false;
            if (i + 1 >= args.Length || args[i + 1].StartsWith("--")) return false;
        }
        return true;
    }

    [STAThread]
    static int Main(string[] args)
    {
        if (!InteractiveArguments(args)) return AutomatedMain(args);
        try {
            bool serveOnly = Array.IndexOf(args, "--serve-only") >= 0;
            // Without --data-dir, data lives in a folder named Release.AppId under local
            // application data.
            string dataRoot = Option(args, "--data-dir") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Release.AppId);
            dataRoot = Path.GetFullPath(dataRoot);
            saveDir = Path.Combine(dataRoot, "Saves");
            Directory.CreateDirectory(saveDir);
            using (Stream gameStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("game.html")) {
                if (gameStream == null) throw new Exception("The embedded game is missing.");
                using (MemoryStream memory = new MemoryStream()) { gameStream.CopyTo(memory); html = memory.ToArray(); }
            }
            // A missing or invalid --port leaves requested at 0, which means scanning the whole
            // release range; a positive value tries only that port.
            int requested; int.TryParse(Option(args, "--port"), out requested);
            int port = 0;
            for (int candidate = requested > 0 ? requested : Release.PortStart; candidate <= (requested > 0 ? requested : Release.PortEnd); candidate++) {
                try { server = new TcpListener(IPAddress.Loopback, candidate); server.Start(); port = candidate; break; }
                catch (SocketException) { if (server != null) server.Stop(); }
            }
            if (port == 0) throw new Exception("No local game port is free. Close another Primeval Trace window and try again.");
            string statusFile = Option(args, "--status-file");
            // Lets a launching tool read which port was bound.
            if (statusFile != null) File.WriteAllText(Path.GetFullPath(statusFile), $"{{\"title\":\"{Release.Title}\",\"version\":\"{Release.Version}\",\"port\":{port}}}");
            // A SocketException after running is cleared is swallowed so shutdown ends the loop;
            // while running it is rethrown on this thread.
            new Thread(delegate() {
                while (running) { try { TcpClient client = server.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(c => Handle((TcpClient)c), client); } catch (SocketException) { if (running) throw; } }
            }) { IsBackground = true }.Start();
            if (serveOnly) { while (running) Thread.Sleep(100); return 0; }
            string browserPath = FindBrowser();
            if (browserPath == null) throw new Exception("Primeval Trace needs Microsoft Edge or Google Chrome. Install or repair one of these browsers and try again.");
            string profile = BrowserProfile(dataRoot);
            Directory.CreateDirectory(profile);
            // App mode points at the bound loopback port and uses its own user-data-dir, so the
            // game window has a profile separate from the user's normal browser data.
            string argsLine = string.Join(" ", new[] {
                "--app=http://127.0.0.1:"+port+"/", "--user-data-dir="+Quote(profile), "--start-fullscreen", "--no-first-run", "--hide-crash-restore-bubble", "--disable-session-crashed-bubble", "--no-default-browser-check", "--disable-default-apps", "--disable-extensions", "--disable-sync", "--disable-translate", "--disable-features=Translate,msEdgeSidebar,msUndersideButton,EdgeCollections,msShoppingExp,msEdgeShopping,PasswordManagerOnboarding", "--force_high_performance_gpu", "--ignore-gpu-blocklist", "--enable-gpu-rasterization", "--enable-zero-copy", "--disable-background-timer-throttling", "--disable-renderer-backgrounding", "--disable-backgrounding-occluded-windows", "--autoplay-policy=no-user-gesture-required", "--disable-pinch", "--overscroll-history-navigation=0", "--window-size=1600,900"
            });
            browser = Process.Start(new ProcessStartInfo(browserPath, argsLine) { UseShellExecute = false });
            browser.WaitForExit();
            // After the started process exits, waits 3 s and then polls ProfileInUse every 1.5 s,
            // so the server stays up until the profile lockfile is released or /quit clears
            // running.
            Thread.Sleep(3000);
            while (running && ProfileInUse(profile)) Thread.Sleep(1500);
        } catch (Exception ex) { MessageBox.Show(ex.Message, $"{Release.Title} v{Release.Version}", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
        finally { running = false; if (server != null) server.Stop(); }
        return 0;
    }

    /// <summary>
    /// A missing lockfile means free; when an exclusive open fails with IOException the profile
    /// counts as in use, and other exceptions propagate to Main's catch.
    /// </summary>
    static bool ProfileInUse(string profile)
    {
        string lockfile = Path.Combine(profile, "lockfile");
        if (!File.Exists(lockfile)) return false;
        try { using (File.Open(lockfile, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } return false; }
        catch (IOException) { return true; }
    }

    /// <summary>
    /// Reads one byte at a time up to LF, dropping CR, so no body bytes are consumed past the
    /// header; end of stream returns what was read, and more than 8192 bytes throws.
    /// </summary>
    static string ReadLine(NetworkStream stream)
    {
        MemoryStream ms = new MemoryStream();
        int ch;
        while ((ch = stream.ReadByte()) >= 0) {
            if (ch == '\n') break;
            if (ch != '\r') ms.WriteByte((byte)ch);
            if (ms.Length > 8192) throw new IOException("Header too long");
        }
        return Encoding.ASCII.GetString(ms.ToArray());
    }

    static void Reply(NetworkStream stream, int status, string type, byte[] body)
    {
        // Any status without its own text, such as 400, 403 or 500, gets "Request Failed".
        string reason = status == 200 ? "OK" : status == 204 ? "No Content" : status == 404 ? "Not Found" : "Request Failed";
        byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {reason}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\nX-Content-Type-Options: nosniff\r\n\r\n");
        stream.Write(head, 0, head.Length); stream.Write(body, 0, body.Length);
    }

    /// <summary>
    /// Handles exactly one request per connection: parses the request line, scans up to 100 headers
    /// for Content-Length and Origin, reads the whole body, checks Origin, then routes to the page,
    /// /quit or a save.
    /// </summary>
    static void Handle(TcpClient client)
    {
        using (client) {
            // A client that stalls for 10 s makes a read or write throw, which the catch turns
            // into a 500 if it still can.
            client.ReceiveTimeout = 10000; client.SendTimeout = 10000;
            using (NetworkStream stream = client.GetStream()) {
            try {
                string request = ReadLine(stream);
                string[] words = request.Split(' ');
                if (words.Length < 2) return;
                string method = words[0], path = words[1].Split('?')[0];
                long length = 0; string origin = null;
                for (int i = 0; i < 100; i++) {
                    string line = ReadLine(stream); if (line == "") break;
                    int colon = line.IndexOf(':'); if (colon < 0) continue;
                    string name = line.Substring(0, colon).Trim().ToLowerInvariant(), value = line.Substring(colon + 1).Trim();
                    if (name == "content-length") long.TryParse(value, out length);
                    if (name == "origin") origin = value;
                }
                byte[] body = new byte[0];
                // Bodies over 1 << 26 bytes (67,108,864) are never read, but length keeps the
                // declared size so a save is rejected with 413.
                if (length > 0 && length <= 1L << 26) {
                    body = new byte[(int)length];
                    int read = 0;
                    while (read < body.Length) {
                        int r = stream.Read(body, read, body.Length-read); if (r <= 0) throw new IOException("Incomplete request body");
                        read += r;
                    }
                }
                if (origin != null && origin != "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port) { Reply(stream, 403, "text/plain", new byte[0]); return; }
                if ((path == "/" || path == "/index.html") && method == "GET") { Reply(stream, 200, "text/html; charset=utf-8", html); return; }
                // The 204 goes out first; the worker then waits 500 ms, clears running, kills the
                // browser if it is still running, and stops the listener, which ends the accept
                // loop.
                if (path == "/quit" && method == "POST") { Reply(stream, 204, "text/plain", new byte[0]); ThreadPool.QueueUserWorkItem(delegate { try { Thread.Sleep(500); running = false; if (browser != null) { try { if (!browser.HasExited) browser.Kill(); } catch {} } server.Stop(); } catch {} }); return; }
                if (!path.StartsWith("/save/")) { Reply(stream, 404, "text/plain", new byte[0]); return; }
                string key = path.Substring(6);
                if (!KeyOK.IsMatch(key)) { Reply(stream, 400, "text/plain", new byte[0]); return; }
                string file = Path.Combine(saveDir, key+".json");
                // One lock for all keys serializes reads, writes and deletes across thread-pool
                // workers; DELETE uses the same rotation, so a deleted save remains as
                // key.json.bak.
                lock (saveLock) {
                    if (method == "GET") Reply(stream, File.Exists(file) ? 200 : 404, "application/json", File.Exists(file) ? File.ReadAllBytes(file) : new byte[0]);
                    else if (method == "PUT" || method == "POST") {
                        // The minimum of 2 bytes admits the smallest JSON object, "{}".
                        if (length < 2 || length > 1L << 26) { Reply(stream, 413, "text/plain", new byte[0]); return; }
                        // The new save goes to .tmp first, the current file replaces any older
                        // .bak, then .tmp takes the live name, so one previous save is always
                        // kept.
                        File.WriteAllBytes(file+".tmp", body);
                        if (File.Exists(file)) { if (File.Exists(file+".bak")) File.Delete(file+".bak"); File.Move(file, file+".bak"); }
                        File.Move(file+".tmp", file); Reply(stream, 204, "text/plain", new byte[0]);
                    } else if (method == "DELETE") { if (File.Exists(file)) { if (File.Exists(file+".bak")) File.Delete(file+".bak"); File.Move(file, file+".bak"); } Reply(stream, 204, "text/plain", new byte[0]); }
                    else Reply(stream, 405, "text/plain", new byte[0]);
                }
            } catch (Exception) { try { Reply(stream, 500, "text/plain", Encoding.UTF8.GetBytes("The game could not read or save this file.")); } catch {} }
            }
        }
    }
}
