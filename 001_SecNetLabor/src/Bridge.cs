using System;
using System.Diagnostics;
using System.Text;

namespace SecNetLabor
{
    // Eine SPS: ein Bridge-Prozess, adressiert über die Instanz-ID der SPS.
    internal class Bridge
    {
        public string Id;
        public string Instance;         // Instanz-ID als Text
        public bool Attached;
        public string State = "";
        public string Detail = "";
        public readonly System.Collections.Generic.Dictionary<string, double> Values = new System.Collections.Generic.Dictionary<string, double>();

        private Process proc;
        private readonly object writeGate = new object();   // eine Zeile am Stück, nie eine bis zur Hälfte
        public Action<Bridge, string> OnLine;
        public volatile bool Closed;

        public Bridge(string id, string instance)
        {
            Id = id;
            Instance = instance;
        }

        public void Start()
        {
            if (Closed) return;
            // Each call creates a new Process, including after an automatic restart; the old one
            // is disposed with its input pipe, which Dispose leaves open once used, so handles
            // and pipes do not pile up.
            if (proc != null) { try { proc.StandardInput.Close(); } catch { } proc.Dispose(); }
            var start = new ProcessStartInfo(Plcsim.BridgeExe);
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.CreateNoWindow = true;
            // Output is decoded as UTF-8 without BOM, so lines reach OnLine unchanged.
            start.StandardOutputEncoding = new UTF8Encoding(false);
            proc = new Process();
            proc.StartInfo = start;
            proc.EnableRaisingEvents = true;
            proc.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) {
                if (e.Data != null && OnLine != null) OnLine(this, e.Data);
            };
            // Stderr is read and discarded so a full error pipe cannot stall the helper.
            proc.ErrorDataReceived += delegate { };
            // Runs when the helper exits. Unless Stop was called, it reports an error line, waits
            // 2 s and starts a new helper.
            proc.Exited += delegate {
                Attached = false;
                if (Closed) return;
                Detail = "Bridge beendet, Neustart in 2 s";
                if (OnLine != null) OnLine(this, "error " + Detail);
                System.Threading.Thread.Sleep(2000);
                Start();
            };
            proc.Start();
            // AutoFlush sends each command line to the helper immediately.
            proc.StandardInput.AutoFlush = true;
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
        }

        public void Send(string line)
        {
            // StreamWriter ist nicht thread-sicher, mehrere Threads rufen Send auf.
            // Ohne Sperre mischen sich zwei Zeilen am Stream.
            lock (writeGate)
            {
                try
                {
                    if (proc != null && !proc.HasExited) proc.StandardInput.WriteLine(line);
                }
                catch { }
            }
        }

        public void Stop()
        {
            // Closed is set before "quit" so the Exited handler does not restart the helper.
            Closed = true;
            Send("quit");
            // The helper gets 800 ms to exit after "quit" before it is killed.
            try { if (proc != null && !proc.HasExited && !proc.WaitForExit(800)) proc.Kill(); }
            catch { }
            if (proc != null) { try { proc.StandardInput.Close(); } catch { } proc.Dispose(); }
        }
    }
}
