/*
 * Runs a single-instance tray application that serves a browser interface over a loopback-only
 * HTTP server and opens it as an Edge app window. Main claims a named mutex. A second start only
 * signals a named event, which a thread in the first instance turns into OpenWindow. Startup
 * creates a random token, binds the listener, starts WebServer, Plcsim, Dataplane and the
 * WindowIcon poll timer, then builds the tray icon and runs a message loop without a form.
 * WebServer checks the Host header and the token on each request, then answers with the page, an
 * event stream fed by Broadcast, or POST calls passed on to Files, PcLink and Plcsim. Quit runs on
 * the UI thread through a hidden control, stops the components, cleans up routes and ends the
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SecNetLabor {
    /// <summary>
    /// Holds process-wide state that the other classes read: Token and Port make up Url, and
    /// BaseDir locates app.ico, icon-256.png and the ui folder.
    /// </summary>
    static class Program {
        public static string Token;
        public static int Port;
        public static string BaseDir;
        static NotifyIcon tray;
        static Mutex single;
        static MenuItem miOpen;
        static MenuItem miQuit;
        /// <summary>
        /// Its handle is created on the main thread in Main, so RunOnUi can queue work onto that
        /// thread's message loop.
        /// </summary>
        static Control invoker;
        /// <summary>
        /// Quit sets this on the UI thread; Main, and WindowClosedHint on the timer thread, read
        /// it, hence volatile.
        /// </summary>
        static volatile bool quitting;
        /// <summary>
        /// The raised MaxJsonLength lifts the serializer's default output size limit, so large
        /// snapshots and file results still serialize.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        // Sprache der Oberfläche (Tray-Menü)
        public static string Lang = "de";

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();
        // Hier wird die gewählte Sprache gespeichert
        static string LangFile {
            // Per-user local application data; the folder is only created by SetLang before it
            // writes the file.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SecNetLabor", "lang.txt"); }
        }
        // Einzeiliger Text je Sprache
        public static string L(string de, string en, string it) {
            // Any Lang other than "en" or "it" falls back to German; for example, Lang "it"
            // returns the third argument.
            return Lang == "en" ? en : (Lang == "it" ? it : de);
        }
        /// <summary>
        /// A stored choice wins only if it is exactly de, en or it after trimming and lower-casing.
        /// A missing, unreadable or different file falls back to the UI culture: German gives de,
        /// Italian gives it, and any other culture gives en. For example, a French system with no
        /// file ends up in English, although L itself defaults to German.
        /// </summary>
        static void LoadLang() {
            try {
                string l = File.Exists(LangFile) ? File.ReadAllText(LangFile).Trim().ToLowerInvariant() : "";
                if (l == "de" || l == "en" || l == "it") { Lang = l; return; }
            } catch { }
            string sys = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            Lang = sys == "de" ? "de" : (sys == "it" ? "it" : "en");
        }
        // Sprache wechseln (vom Server aufgerufen); aktualisiert den Tray-Text und merkt sie sich
        public static void SetLang(string lang) {
            // Unknown codes are ignored, so Lang never leaves the three values L handles. An
            // unchanged code returns early, which skips both the file write and the tray refresh.
            if (lang != "de" && lang != "en" && lang != "it") return;
            if (lang == Lang) return;
            Lang = lang;
            // A failed save is swallowed; the new language still holds until the process ends.
            try { Directory.CreateDirectory(Path.GetDirectoryName(LangFile)); File.WriteAllText(LangFile, lang); } catch { }
            // SetLang can be called from a web server thread, so the tray texts are changed on the
            // UI thread.
            RunOnUi(ApplyTrayTexts);
        }
        /// <summary>
        /// The null checks cover calls made before Main has built the tray and its menu items.
        /// NotifyIcon rejects a Text longer than 63 characters, so translations must stay short.
        /// </summary>
        static void ApplyTrayTexts() {
            if (tray == null) return;
            tray.Text = L("SecNet Labor – simulierter Switch aktiv",
                "SecNet Labor – simulated switch active", "SecNet Labor – switch simulato attivo");
            if (miOpen != null) miOpen.Text = L("Fenster öffnen", "Open window", "Apri finestra");
            if (miQuit != null) miQuit.Text = L("SecNet Labor beenden", "Quit SecNet Labor", "Termina SecNet Labor");
        }
        [STAThread]
        static void Main(string[] args) {
            // Any failure is ignored, and the process then simply runs without DPI awareness.
            try { SetProcessDPIAware(); } catch { }
            bool createdNew;
            // The mutex is created already owned. createdNew is false when another process holds
            // the name. Keeping it in a static field keeps the name claimed for the whole process.
            single = new Mutex(true, @"SecNetLabor.EinzigeInstanz", out createdNew);
            // Both instances open the same named auto-reset event. A second instance sets it and
            // exits before it creates a token or a listener.
            EventWaitHandle showWindow = new EventWaitHandle(false, EventResetMode.AutoReset, @"SecNetLabor.FensterOeffnen");
            if (!createdNew) { showWindow.Set(); return; }
            // This background thread wakes once per signal. OpenWindow therefore runs on this
            // thread rather than the UI thread, including its error message box.
            new Thread(delegate() { while (true) { showWindow.WaitOne(); OpenWindow(); } }) { IsBackground = true }.Start();
            BaseDir = AppDomain.CurrentDomain.BaseDirectory;
            LoadLang();
            // 16 random bytes become 32 lowercase hex characters; for example, bytes 0A FF give
            // "0aff". Every request except the two icons must carry this value as t=.
            byte[] tb = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(tb);
            Token = BitConverter.ToString(tb).Replace("-", "").ToLowerInvariant();

            TcpListener listener;
            try {
                // The fixed port is tried first and only on the loopback address. If binding
                // throws, port 0 lets the system choose a free port.
                listener = new TcpListener(IPAddress.Loopback, 47115);
                listener.Start();
            } catch (SocketException) {
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
            }
            // Port is read back from the bound endpoint, so Url is correct in both cases.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;

            // Run never returns. A background thread does not keep the process alive after the
            // message loop ends.
            new Thread(delegate() { WebServer.Run(listener); }) { IsBackground = true }.Start();
            Plcsim.Start();
            Dataplane.Start();
            WindowIcon.Start(Path.Combine(BaseDir, "app.ico"));

            Application.EnableVisualStyles();
            // Reading Handle forces the window handle to exist now, on the main thread, which is
            // what binds BeginInvoke to this thread. Requests handled before this point that reach
            // RunOnUi are dropped by its catch.
            invoker = new Control();
            invoker.CreateControl();
            IntPtr h = invoker.Handle;
            tray = new NotifyIcon();
            // Die kleine Fassung der .ico für den Infobereich; schlägt das Laden fehl,
            // wird das Schild-Symbol verwendet.
            string icoPath = Path.Combine(BaseDir, "app.ico");
            // Passing SmallIconSize picks the matching image inside the .ico. A missing file or a
            // load error falls back to the shield icon.
            try { tray.Icon = File.Exists(icoPath)
                ? new Icon(icoPath, SystemInformation.SmallIconSize) : SystemIcons.Shield; }
            catch { tray.Icon = SystemIcons.Shield; }
            tray.Visible = true;
            ContextMenu menu = new ContextMenu();
            // The items start with empty text; ApplyTrayTexts fills them in now and again after
            // every language change.
            miOpen = new MenuItem("", delegate { OpenWindow(); });
            miQuit = new MenuItem("", delegate { Quit(); });
            menu.MenuItems.Add(miOpen);
            menu.MenuItems.Add(miQuit);
            tray.ContextMenu = menu;
            ApplyTrayTexts();
            tray.DoubleClick += delegate { OpenWindow(); };
            OpenWindow();

            // Application.Run without a form keeps the message loop running after the browser
            // window closes. Only Quit ends it; if Quit already ran while the start's message box
            // was open, the loop is not entered at all.
            if (!quitting) Application.Run();
        }

        public static string Url {
            get { return "http://127.0.0.1:" + Port + "/?t=" + Token; }
        }

        /// <summary>
        /// If WindowIcon finds an open app window, it is only brought forward. Otherwise Edge is
        /// started in app mode with its own profile folder, or the default browser opens Url when
        /// Edge is not found.
        /// </summary>
        static void OpenWindow() {
            // Ist das Fenster schon offen, wird es nur nach vorne geholt
            if (WindowIcon.BringToFront()) { return; }
            string edge = FindEdge();
            try {
                if (edge != null) {
                    string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SecNetLabor", "edge");
                    // The separate user-data-dir keeps this window's Edge profile apart from the
                    // user's normal one.
                    Process.Start(edge, "--app=\"" + Url + "\" --user-data-dir=\"" + data + "\" --no-first-run --window-size=1500,950");
                } else Process.Start(Url);
            } catch (Exception ex) {
                MessageBox.Show(L("Fenster konnte nicht geöffnet werden: ",
                        "The window could not be opened: ", "Impossibile aprire la finestra: ") + ex.Message + "\n\n" +
                        L("Adresse: ", "Address: ", "Indirizzo: ") + Url, "SecNet Labor");
            }
        }
        /// <summary>
        /// The x86 Program Files folder is checked before Program Files, and the first existing
        /// msedge.exe wins. Null means neither folder has one.
        /// </summary>
        public static string FindEdge() {
            foreach (string d in new string[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) }) {
                string p = Path.Combine(d, @"Microsoft\Edge\Application\msedge.exe");
                if (File.Exists(p)) return p;
            }
            return null;
        }

        // Änderungen am Symbol im Infobereich (Text, Hinweis, Beenden) laufen über den Haupt-Thread
        static void RunOnUi(MethodInvoker m) { try { invoker.BeginInvoke(m); } catch { } }

        /// <summary>
        /// Returns at once. Quit starts on the UI thread about 300 ms later, so the caller is never
        /// blocked by the teardown.
        /// </summary>
        public static void QuitSoon() {
            new Thread(delegate() { Thread.Sleep(300); RunOnUi(Quit); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Called from the WindowIcon timer. The quitting check stops a balloon when Quit itself
        /// has just closed the window, which the next poll would report as closed.
        /// </summary>
        public static void WindowClosedHint() {
            if (quitting) return;
            RunOnUi(delegate {
                tray.ShowBalloonTip(8000, L("SecNet Labor läuft weiter", "SecNet Labor keeps running", "SecNet Labor continua a funzionare"),
                    L("Der simulierte Switch (Router, Firewall) ist weiter aktiv. Fenster öffnen: Doppelklick auf das Symbol im Infobereich. Beenden: Rechtsklick auf das Symbol → „SecNet Labor beenden“.",
                      "The simulated switch (router, firewall) is still active. Open the window: double-click the icon in the notification area. Quit: right-click the icon → “Quit SecNet Labor”.",
                      "Lo switch simulato (router, firewall) è ancora attivo. Aprire la finestra: doppio clic sull’icona nell’area di notifica. Uscire: clic destro sull’icona → «Termina SecNet Labor»."),
                    ToolTipIcon.Info);
            });
        }

        /// <summary>
        /// quitting is set first so the timer raises no hint. Then the Edge windows get WM_CLOSE
        /// and the components stop. The tray icon is hidden so it does not linger after exit. Route
        /// cleanup runs last, and Application.Exit ends the loop that Main entered.
        /// </summary>
        static void Quit() {
            quitting = true;
            WindowIcon.CloseWindows();
            Plcsim.Stop();
            Dataplane.Stop();
            tray.Visible = false;
            // Routen aus „PC anbinden“ aufräumen; bleiben welche übrig, erfährt der Benutzer
            // davon und wie er sie von Hand entfernt.
            string leftover = null;
            // A null result means nothing is left over. Any returned text or exception message is
            // shown in the warning below.
            try { leftover = PcLink.CleanupOnExit(); } catch (Exception ex) { leftover = ex.Message; }
            if (leftover != null)
                MessageBox.Show(L("Die Routen aus „PC anbinden“ konnten nicht entfernt werden:\n",
                    "The routes created by “Connect PC” could not be removed:\n",
                    "Non è stato possibile rimuovere le route create da «Collega PC»:\n") + leftover + "\n\n" +
                    L("Sie bleiben bestehen. Entfernen: SecNet Labor starten und bei dem PC „Wieder trennen“ wählen, oder in einer Administrator-Eingabeaufforderung „route -p delete <Netz> mask <Maske>“.",
                      "They remain in place. To remove them: start SecNet Labor and choose “Disconnect again” on the PC, or run “route -p delete <network> mask <mask>” in an administrator command prompt.",
                      "Restano presenti. Per rimuoverle: avvia SecNet Labor e scegli «Scollega di nuovo» sul PC, oppure esegui «route -p delete <rete> mask <maschera>» in un prompt dei comandi come amministratore."),
                    "SecNet Labor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Application.Exit();
        }
    }

    /// <summary>
    /// Minimal HTTP/1.1 server that handles one request per connection and replies with Connection:
    /// close. The exception is the event stream, whose socket stays open in sse.
    /// </summary>
    static class WebServer {
        /// <summary>
        /// Writers of the open event streams. They are only touched under SseGate and are removed
        /// only when a write to them fails.
        /// </summary>
        static readonly List<StreamWriter> sse = new List<StreamWriter>();
        static readonly object SseGate = new object();

        public static void Run(TcpListener listener) {
            while (true) {
                TcpClient c = listener.AcceptTcpClient();
                new Thread(delegate() { Handle(c); }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Serializes once and sends the same SSE frame to every stream. For example, an object
        /// with type "x" becomes the frame data: {"type":"x"} followed by a blank line. Holding
        /// SseGate keeps frames from parallel broadcasts from interleaving on one stream.
        /// </summary>
        public static void Broadcast(object msg) {
            string frame = "data: " + Program.Json.Serialize(msg) + "\n\n";
            bool taken = false;
            try {
                Monitor.Enter(SseGate, ref taken);
                // The list is walked backwards so that removing a writer whose connection has
                // broken does not skip the next one. Its connection is closed here, since Handle
                // left it open.
                for (int i = sse.Count - 1; i >= 0; i--) {
                    try { sse[i].Write(frame); sse[i].Flush(); }
                    catch { try { sse[i].Close(); } catch { } sse.RemoveAt(i); }
                }
            } finally {
                // The ref-taken form of Monitor.Enter makes sure Exit runs only if the lock was
                // actually acquired.
                if (taken) Monitor.Exit(SseGate);
            }
        }

        /// <summary>
        /// Reads the header byte by byte under a 10 s read timeout, then parses the request line,
        /// Content-Length and Host. The Host check runs first, then the icons are served without a
        /// token, then the token is checked, then the path is dispatched.
        /// </summary>
        static void Handle(TcpClient c) {
            bool sseKeep = false;
            NetworkStream ns = c.GetStream();
            try {
                ns.ReadTimeout = 10000;
                List<byte> head = new List<byte>();
                int b;
                while ((b = ns.ReadByte()) >= 0) {
                    head.Add((byte)b);
                    int n = head.Count;
                    // 13 and 10 are CR and LF. Stopping right after the blank line leaves the body
                    // unread for the POST handlers. If the peer closes first, whatever was read is
                    // parsed anyway.
                    if (n >= 4 && head[n - 4] == 13 && head[n - 3] == 10 && head[n - 2] == 13 && head[n - 1] == 10) break;
                    // A header longer than 16384 bytes gets no reply; finally closes the
                    // connection.
                    if (n > 16384) return;
                }
                string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new string[] { "\r\n" }, StringSplitOptions.None);
                // For example, "GET /?t=abc HTTP/1.1" gives method "GET" and target "/?t=abc".
                string[] req = lines[0].Split(' ');
                if (req.Length < 2) return;
                string method = req[0], target = req[1];
                int contentLength = 0; string host = "";
                // Where a header repeats, the last one wins. A malformed Content-Length leaves 0,
                // which every POST branch rejects with 400.
                for (int i = 0; i < lines.Length; i++) {
                    int colon = lines[i].IndexOf(':');
                    if (colon < 0) continue;
                    string name = lines[i].Substring(0, colon).Trim().ToLowerInvariant();
                    string val = lines[i].Substring(colon + 1).Trim();
                    if (name == "content-length") int.TryParse(val, out contentLength);
                    if (name == "host") host = val;
                }
                if (!host.StartsWith("127.0.0.1:") && !host.StartsWith("localhost:")) { Send(ns, 403, "text/plain", "Forbidden"); return; }

                string path = target;
                string query = "";
                int q = target.IndexOf('?');
                if (q >= 0) { path = target.Substring(0, q); query = target.Substring(q + 1); }

                // The icons come before the token check because the page's link tags request them
                // without t=.
                if (method == "GET" && (path == "/favicon.ico" || path == "/icon-256.png")) {
                    // das Symbol für den Seitenkopf – liegt neben dem Programm
                    string f = Path.Combine(Program.BaseDir, path == "/favicon.ico" ? "app.ico" : "icon-256.png");
                    if (File.Exists(f)) SendBytes(ns, 200, path == "/favicon.ico" ? "image/x-icon" : "image/png", File.ReadAllBytes(f));
                    else Send(ns, 404, "text/plain", "Not found");
                    return;
                }

                string t = null;
                // The last t= wins, and it is compared without URL decoding. If no t= is present,
                // t stays null and the request gets 403.
                foreach (string part in query.Split('&')) if (part.StartsWith("t=")) t = part.Substring(2);
                if (t != Program.Token) { Send(ns, 403, "text/plain; charset=utf-8", Program.L("Zugriff verweigert. Bitte SecNet Labor über das Programm öffnen.", "Access denied. Please open SecNet Labor through the program.", "Accesso negato. Apri SecNet Labor tramite il programma.")); return; }

                if (method == "GET" && (path == "/" || path == "/index.html")) {
                    // The file is read again for each request. A missing file throws, and the
                    // connection is closed without a reply.
                    string frag = File.ReadAllText(Path.Combine(Program.BaseDir, "ui\\index.html"), Encoding.UTF8);
                    // The token is placed into window.SECNET so the page script can send it with
                    // its later calls.
                    string headHtml = "<link rel=\"icon\" href=\"/favicon.ico\" sizes=\"16x16 32x32 48x48\"><link rel=\"icon\" type=\"image/png\" href=\"/icon-256.png\" sizes=\"256x256\"><script>window.SECNET={token:'" + Program.Token + "'};</script>";
                    Send(ns, 200, "text/html; charset=utf-8", "<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" + headHtml + "</head><body>" + frag + "</body></html>");
                } else if (method == "GET" && path == "/api/events") {
                    // This header has no Content-Length, and the reads wait forever because the
                    // stream stays open.
                    byte[] hdr = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/event-stream; charset=utf-8\r\nCache-Control: no-cache\r\nConnection: keep-alive\r\n\r\n");
                    ns.Write(hdr, 0, hdr.Length);
                    ns.ReadTimeout = Timeout.Infinite;
                    StreamWriter sw = new StreamWriter(ns, new UTF8Encoding(false));
                    bool taken = false;
                    try {
                        // SseGate is held from the snapshot until the writer is in the list, so no
                        // broadcast falls between the two.
                        Monitor.Enter(SseGate, ref taken);
                        // Each new stream first gets a hello frame, then one frame per
                        // Plcsim.Snapshot item, before it joins sse.
                        sw.Write("data: " + Program.Json.Serialize(new Dictionary<string, object> { { "type", "hello" } }) + "\n\n");
                        foreach (object item in Plcsim.Snapshot()) sw.Write("data: " + Program.Json.Serialize(item) + "\n\n");
                        sw.Flush();
                        sse.Add(sw);
                    } finally { if (taken) Monitor.Exit(SseGate); }
                    // Keeps finally from closing the socket. This thread ends, and Broadcast
                    // closes the socket once a write fails.
                    sseKeep = true;
                } else if (method == "POST" && path == "/api/file") {
                    // Body limits differ per endpoint: 4 MiB here, 64 KiB for /api/pc and 256 KiB
                    // for /api/cmd. If the peer closes early, only the bytes received are decoded.
                    if (contentLength <= 0 || contentLength > 4 * 1024 * 1024) { Send(ns, 400, "text/plain", "bad length"); return; }
                    byte[] body = new byte[contentLength];
                    int got = 0;
                    while (got < contentLength) { int r = ns.Read(body, got, contentLength - got); if (r <= 0) break; got += r; }
                    ns.ReadTimeout = Timeout.Infinite;
                    Send(ns, 200, "application/json", Program.Json.Serialize(Files.Handle(Encoding.UTF8.GetString(body, 0, got))));
                } else if (method == "POST" && path == "/api/pc") {
                    if (contentLength <= 0 || contentLength > 64 * 1024) { Send(ns, 400, "text/plain", "bad length"); return; }
                    byte[] body = new byte[contentLength];
                    int got = 0;
                    while (got < contentLength) { int r = ns.Read(body, got, contentLength - got); if (r <= 0) break; got += r; }
                    ns.ReadTimeout = Timeout.Infinite;
                    Send(ns, 200, "application/json", Program.Json.Serialize(PcLink.Handle(Encoding.UTF8.GetString(body, 0, got))));
                } else if (method == "POST" && path == "/api/cmd") {
                    if (contentLength <= 0 || contentLength > 256 * 1024) { Send(ns, 400, "text/plain", "bad length"); return; }
                    byte[] body = new byte[contentLength];
                    int got = 0;
                    while (got < contentLength) { int r = ns.Read(body, got, contentLength - got); if (r <= 0) break; got += r; }
                    string err = Plcsim.Command(Encoding.UTF8.GetString(body, 0, got));
                    // A null error gives 200 with ok true; any message gives 400 with ok false and
                    // the text.
                    Send(ns, err == null ? 200 : 400, "application/json", Program.Json.Serialize(new Dictionary<string, object> { { "ok", err == null }, { "error", err } }));
                } else Send(ns, 404, "text/plain", "Not found");
            } catch { }
            finally { if (!sseKeep) { try { c.Close(); } catch { } } }
        }

        static void Send(NetworkStream ns, int code, string type, string body) {
            SendBytes(ns, code, type, Encoding.UTF8.GetBytes(body));
        }
        static void SendBytes(NetworkStream ns, int code, string type, byte[] data) {
            // Any code other than 200, 404 or 403 is labelled Bad Request, which matches the 400
            // replies used here.
            string status = code == 200 ? "OK" : (code == 404 ? "Not Found" : (code == 403 ? "Forbidden" : "Bad Request"));
            // Content-Length counts bytes, so "ü" in a UTF-8 body counts as 2.
            string head = "HTTP/1.1 " + code + " " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + data.Length + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(head);
            ns.Write(hb, 0, hb.Length);
            ns.Write(data, 0, data.Length);
            ns.Flush();
        }
    }

    // Setzt dem App-Fenster von Edge das Programmsymbol, holt es nach vorne, schließt es
    // beim Beenden und merkt, wenn es geschlossen wurde.
    static class WindowIcon {
        /// <summary>
        /// For WM_SETICON, wParam 1 sets the large icon and 0 the small one.
        /// </summary>
        const int WM_SETICON = 0x80;

        delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        // Fenster nach ganz oben holen
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);

        // Das geöffnete Fenster in den Vordergrund holen. True, wenn eines gefunden wurde.
        const int SW_RESTORE = 9;
        /// <summary>
        /// finder writes it during EnumWindows, and BringToFront reads it after the call returns.
        /// </summary>
        static IntPtr found;
        /// <summary>
        /// Enumeration stops at the first matching window. A minimized one is restored first. The
        /// result is true even if Windows declines to bring it to the foreground.
        /// </summary>
        public static bool BringToFront() {
            found = IntPtr.Zero;
            try { EnumWindows(finder, IntPtr.Zero); } catch { return false; }
            if (found == IntPtr.Zero) return false;
            if (IsIconic(found)) ShowWindow(found, SW_RESTORE);
            SetForegroundWindow(found);
            return true;
        }

        static Icon big, small;
        /// <summary>
        /// Kept in a static field so the timer is not collected while it runs.
        /// </summary>
        static System.Threading.Timer timer;
        // Ob überhaupt schon ein Fenster da war bzw. im aktuellen Durchlauf gefunden wurde
        static bool seenWindow;
        static bool seenThisPass;

        /// <summary>
        /// If loading fails, both icons stay null and the poll only tracks whether a window exists.
        /// </summary>
        public static void Start(string icoPath) {
            try {
                if (File.Exists(icoPath)) {
                    big = new Icon(icoPath, SystemInformation.IconSize);
                    small = new Icon(icoPath, SystemInformation.SmallIconSize);
                }
            } catch { big = null; small = null; }
            // Polls after 1 s, then every 3 s, on a thread-pool thread. A window seen earlier and
            // missing now raises the hint once. For example, passes found, found, none give one
            // hint on the third pass. A further empty pass gives nothing until a window appears
            // again.
            timer = new System.Threading.Timer(delegate {
                try {
                    seenThisPass = false;
                    EnumWindows(callback, IntPtr.Zero);
                    if (seenThisPass) seenWindow = true;
                    else if (seenWindow) { seenWindow = false; Program.WindowClosedHint(); }
                } catch { }
            }, null, 1000, 3000);
        }

        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        // Beim Beenden das Fenster bitten, sich zu schließen (WM_CLOSE)
        public static void CloseWindows() {
            // 0x10 is WM_CLOSE. PostMessage does not wait, so Quit carries on while Edge closes. A
            // local delegate is enough here because EnumWindows only calls it during this call.
            EnumProc p = delegate(IntPtr h, IntPtr l) { if (IsOurs(h)) PostMessage(h, 0x10, IntPtr.Zero, IntPtr.Zero); return true; };
            try { EnumWindows(p, IntPtr.Zero); } catch { }
        }

        /// <summary>
        /// A window counts only if it is visible, its title is exactly "SecNet Labor" within 64
        /// characters, and its process is named msedge. If the process cannot be looked up, the
        /// result is false.
        /// </summary>
        static bool IsOurs(IntPtr hWnd) {
            if (!IsWindowVisible(hWnd)) return false;
            // Der Name allein genügt nicht: das Fenster muss auch zu Edge gehören
            var t = new StringBuilder(64);
            GetWindowText(hWnd, t, t.Capacity);
            if (t.ToString() != "SecNet Labor") return false;
            uint pid; GetWindowThreadProcessId(hWnd, out pid);
            try { return Process.GetProcessById((int)pid).ProcessName.Equals("msedge", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Always returns true so that every matching window is handled. Both icons are set
        /// together in Start, so checking big covers small too. The icons are sent again on every
        /// pass.
        /// </summary>
        static bool OnWindow(IntPtr hWnd, IntPtr lParam) {
            if (!IsOurs(hWnd)) return true;
            seenThisPass = true;
            if (big == null) return true;
            SendMessage(hWnd, WM_SETICON, (IntPtr)1, big.Handle);
            SendMessage(hWnd, WM_SETICON, (IntPtr)0, small.Handle);
            return true;
        }

        // Die Delegaten werden dauerhaft gehalten, damit der Garbage Collector sie während
        // eines Aufrufs aus Windows heraus nicht einsammelt.
        static readonly EnumProc callback = OnWindow;
        /// <summary>
        /// Returning false at the first match stops EnumWindows early.
        /// </summary>
        static readonly EnumProc finder = delegate(IntPtr h, IntPtr l) { if (IsOurs(h)) { found = h; return false; } return true; };
    }
}
