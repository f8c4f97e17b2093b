/*
 * Bridges a parent process and a simulated controller instance over stdin and stdout. A background
 * thread reads commands, while the main loop applies them and writes events. Both threads share
 * the instance, the watch lists, the last-seen tables and the write queues, and they touch these
 * only under Gate. Each pass of the main loop does several things: it reports registry changes at
 * most once a second, attaches after an open command, applies queued writes, polls the watched
 * addresses and checks the operating state every 250 ms. Only changed values are sent, so clearing
 * the last-seen tables makes the next poll report every watched value again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Siemens.Simatic.Simulation.Runtime;

namespace PlcsimBridge
{
    // Sprachbruecke: liest Kommandos auf stdin, liefert Ereignisse auf stdout.
    //   ready 1 / open [name]
    //   instances N1|N2..
    //   attached <name> <state>
    //   state <state>
    //   watch <addr> <addr> ...
    //   values <addr>=<0|1> <dtype>=<Zahl> ..
    //   write <addr> <0|1>            (nur Eingangsbereich)
    //   write <addr> <dtype> <Zahl>   (Wortformat: EB/EW/ED + byte/int/dint/real/time, nur Eingaenge)
    //   error <text>
    static class Bridge
    {
        /// <summary>
        /// Loop sleep while attached; without an instance the loop sleeps 50 ms instead.
        /// </summary>
        const int PollMs = 20;

        /// <summary>
        /// Guards all state shared by the command reader thread and the main loop.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Serializes writes to stdout so each event stays one complete, flushed line.
        /// </summary>
        static readonly object OutGate = new object();

        static IInstance instance;
        /// <summary>
        /// Instance name from the last open command; empty means attach to the single registered
        /// instance.
        /// </summary>
        static string wantedName = "";
        static List<Addr> watched = new List<Addr>();
        /// <summary>
        /// Last reported bit state per address text; a missing entry makes the next poll report
        /// that address.
        /// </summary>
        static readonly Dictionary<string, bool> last = new Dictionary<string, bool>();
        /// <summary>
        /// Filled by the reader thread and drained only while an instance is attached, so writes
        /// made while detached wait in the queue.
        /// </summary>
        static readonly Queue<KeyValuePair<Addr, bool>> writes =
            new Queue<KeyValuePair<Addr, bool>>();

        static List<WordAddr> wordWatched = new List<WordAddr>();
        /// <summary>
        /// Keyed by WordAddr.Key, so the same address watched as "MD0:dint" and "MD0:real" is
        /// tracked twice.
        /// </summary>
        static readonly Dictionary<string, string> lastWords = new Dictionary<string, string>();
        static readonly Queue<KeyValuePair<WordAddr, double>> wordWrites =
            new Queue<KeyValuePair<WordAddr, double>>();
        /// <summary>
        /// Set by the first open command; until then the loop only reports the registry and never
        /// tries to attach.
        /// </summary>
        static bool opened;
        static volatile bool quit;
        /// <summary>
        /// Text of the last error sent, used to drop repeats; Attach clears it, so the same error
        /// can be reported again after a successful attach.
        /// </summary>
        static string lastError = "";

        static void Send(string line)
        {
            lock (OutGate) { Console.Out.WriteLine(line); Console.Out.Flush(); }
        }

        static void ReportError(string message)
        {
            // Keeps the message on one protocol line.
            message = message.Replace('\r', ' ').Replace('\n', ' ');
            // A failing attach retried every second would otherwise send the same error line each
            // time.
            if (message == lastError) return;
            lastError = message;
            Send("error " + message);
        }

        public static int Run()
        {
            Send("ready 1");

            var reader = new Thread(ReadCommands);
            // Background thread, so a ReadLine blocked on stdin does not keep the process alive
            // after Run returns.
            reader.IsBackground = true;
            reader.Start();

            // MinValue makes every timed check run on the first pass.
            var nextConnect = DateTime.MinValue;
            var nextStatus = DateTime.MinValue;
            var nextRegistry = DateTime.MinValue;
            string lastState = "";
            // Null rather than empty, so the first pass always sends an instances line, even an
            // empty one when nothing is registered.
            string lastRegistry = null;

            while (!quit)
            {
                try
                {
                    lock (Gate)
                    {
                        // Registrierung der lokalen PLCSIM-Instanzen beobachten und
                        // Aenderungen melden.
                        if (DateTime.UtcNow >= nextRegistry)
                        {
                            nextRegistry = DateTime.UtcNow.AddSeconds(1);
                            var known = SimulationRuntimeManager.RegisteredInstanceInfo;
                            var names = new string[known == null ? 0 : known.Length];
                            for (int i = 0; i < names.Length; i++) names[i] = known[i].Name;
                            string joined = string.Join("|", names);
                            if (joined != lastRegistry)
                            {
                                lastRegistry = joined;
                                Send("instances " + joined);
                            }
                        }

                        if (instance == null)
                        {
                            // At most one attempt per second; Attach throws on failure and the
                            // catch below reports it.
                            if (opened && DateTime.UtcNow >= nextConnect)
                            {
                                nextConnect = DateTime.UtcNow.AddSeconds(1);
                                Attach();
                                // Forces a state line for the newly attached instance at the next
                                // status check.
                                lastState = "";
                            }
                        }
                        else
                        {
                            // Writes are applied before polling, so this pass reads the images
                            // after them.
                            while (writes.Count > 0)
                            {
                                KeyValuePair<Addr, bool> w = writes.Dequeue();
                                IIOArea area = w.Key.AreaOf(instance);
                                // A bit write past the end of the area is dropped without an
                                // error.
                                if (w.Key.Offset < area.AreaSize)
                                    area.WriteBit(w.Key.Offset, w.Key.Bit, w.Value);
                            }
                            while (wordWrites.Count > 0)
                            {
                                KeyValuePair<WordAddr, double> w = wordWrites.Dequeue();
                                IIOArea area = w.Key.AreaOf(instance);
                                // The whole value must fit: ED998 needs 4 bytes and so an area of
                                // at least 1002 bytes, otherwise the write is dropped.
                                if ((long)w.Key.Offset + w.Key.Bytes <= area.AreaSize)
                                    area.WriteBytes(w.Key.Offset,
                                        EncodeWordValue(w.Key.Dtype, w.Value));
                            }

                            Poll();

                            if (DateTime.UtcNow >= nextStatus)
                            {
                                nextStatus = DateTime.UtcNow.AddMilliseconds(250);
                                EOperatingState st = instance.OperatingState;
                                string stName = st.ToString();
                                if (stName != lastState)
                                {
                                    lastState = stName;
                                    Send("state " + stName);
                                }
                                // Opened stays set after Detach, so the loop keeps trying to
                                // attach and succeeds once the instance is usable again.
                                if (!IsUsable(st))
                                {
                                    // Instanz ausgeschaltet oder beendet: abmelden, spaeter
                                    // erneut anhaengen
                                    ReportError("Instanz nicht aktiv (" + stName
                                        + "), warte auf Neustart");
                                    Detach();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the API or from Attach detaches, which reports 0 for all
                    // watched values; the next pass starts over.
                    ReportError(ex.GetType().Name + ": " + ex.Message);
                    lock (Gate) { Detach(); }
                }

                // Faster cycle only while attached.
                Thread.Sleep(instance == null ? 50 : PollMs);
            }
            return 0;
        }

        /// <summary>
        /// Only these three states block attaching or force a detach; every other state counts as
        /// usable.
        /// </summary>
        static bool IsUsable(EOperatingState st)
        {
            return st != EOperatingState.Off
                && st != EOperatingState.ShuttingDown
                && st != EOperatingState.InvalidOperatingState;
        }

        static void Detach()
        {
            instance = null;
            // Cleared so that after the next attach every watched value is reported, not only the
            // ones that change.
            last.Clear();
            lastWords.Clear();
            // Verschwundene Instanz: alle beobachteten Werte auf 0 melden
            var keys = new List<string>();
            foreach (Addr a in watched) keys.Add(a.Text + "=0");
            foreach (WordAddr a in wordWatched) keys.Add(a.Key + "=0");
            if (keys.Count > 0) Send("values " + string.Join(" ", keys.ToArray()));
        }

        static void Attach()
        {
            var info = SimulationRuntimeManager.RegisteredInstanceInfo;
            if (info == null || info.Length == 0)
                throw new InvalidOperationException("Keine PLCSIM-Instanz registriert");

            // An explicit name wins. Without one, attaching succeeds only when exactly one
            // instance is registered; otherwise the error lists all the names.
            string name = wantedName;
            if (name.Length == 0)
            {
                if (info.Length != 1)
                {
                    var names = new List<string>();
                    foreach (var i in info) names.Add(i.Name);
                    throw new InvalidOperationException("Mehrere Instanzen ("
                        + string.Join(", ", names.ToArray())
                        + "): PLCSIM_INSTANCE setzen");
                }
                name = info[0].Name;
            }

            // An unusable instance is not kept: the throw reaches Run's catch and the attempt
            // repeats a second later.
            IInstance inst = SimulationRuntimeManager.CreateInterface(name);
            // Ausgeschaltete oder beendete Instanzen sind nicht anschliessbar.
            // Spaeter erneut versuchen.
            if (!IsUsable(inst.OperatingState))
                throw new InvalidOperationException("Instanz nicht aktiv (" + inst.OperatingState + "), warte auf Neustart");
            instance = inst;
            // Fresh tables make the first poll on this instance report everything.
            last.Clear();
            lastWords.Clear();
            lastError = "";
            Send("attached " + inst.Name + " " + inst.OperatingState);
        }

        /// <summary>
        /// Same mapping as Addr.AreaOf and WordAddr.AreaOf, applied to the attached instance; Poll
        /// uses it to size and read each area.
        /// </summary>
        static IIOArea AreaOf(EArea area)
        {
            if (area == EArea.Input) return instance.InputArea;
            if (area == EArea.Output) return instance.OutputArea;
            return instance.MarkerArea;
        }

        // Bits je Bereich zu EINEM ReadBytes-Aufruf buendeln (Remoting: je Bereich 1 Aufruf)
        static void Poll()
        {
            if (watched.Count == 0 && wordWatched.Count == 0) return;

            // Bereich -> {min, max}
            var spans = new Dictionary<EArea, uint[]>();
            foreach (Addr a in watched)
            {
                uint[] s;
                if (!spans.TryGetValue(a.Area, out s))
                    spans[a.Area] = new uint[] { a.Offset, a.Offset };
                else
                {
                    if (a.Offset < s[0]) s[0] = a.Offset;
                    if (a.Offset > s[1]) s[1] = a.Offset;
                }
            }
            foreach (WordAddr w in wordWatched)
            {
                uint end = w.Offset + (uint)w.Bytes - 1;
                uint[] s;
                if (!spans.TryGetValue(w.Area, out s))
                    spans[w.Area] = new uint[] { w.Offset, end };
                else
                {
                    if (w.Offset < s[0]) s[0] = w.Offset;
                    if (end > s[1]) s[1] = end;
                }
            }

            var cache = new Dictionary<EArea, byte[]>();
            foreach (var kv in spans)
            {
                uint areaSize = AreaOf(kv.Key).AreaSize;
                // The span is clipped to the last byte of the area. An empty area, a span starting
                // past the end, or a span of 1024 bytes or more gets no bulk read, and its
                // addresses fall back to single reads below. Example: span {2, 5} in a 4-byte area
                // becomes a 2-byte read from offset 2.
                uint min = kv.Value[0], max = Math.Min(kv.Value[1], areaSize - 1);
                if (areaSize == 0 || min > max || max - min >= 1024) continue;
                cache[kv.Key] = AreaOf(kv.Key).ReadBytes(min, max - min + 1);
            }

            List<string> changed = null;
            foreach (Addr a in watched)
            {
                bool on;
                byte[] buf;
                if (cache.TryGetValue(a.Area, out buf))
                {
                    // Index is relative to the span start, and a byte past the clipped end reads
                    // as 0. With start 2, M5.3 tests buf[3] with mask 1 << 3 = 8.
                    uint i = a.Offset - spans[a.Area][0];
                    on = i < buf.Length && (buf[i] & (1 << a.Bit)) != 0;
                }
                else
                {
                    IIOArea area = a.AreaOf(instance);
                    on = a.Offset < area.AreaSize && area.ReadBit(a.Offset, a.Bit);
                }
                bool prev;
                // A missing entry counts as a change; this is how the first poll after clearing
                // reports every address.
                if (!last.TryGetValue(a.Text, out prev) || prev != on)
                {
                    last[a.Text] = on;
                    if (changed == null) changed = new List<string>();
                    changed.Add(a.Text + "=" + (on ? "1" : "0"));
                }
            }

            foreach (WordAddr w in wordWatched)
            {
                string value;
                byte[] buf;
                if (cache.TryGetValue(w.Area, out buf))
                {
                    uint i = w.Offset - spans[w.Area][0];
                    // A word running past the clipped buffer end is reported as 0.
                    if (i + w.Bytes <= buf.Length)
                    {
                        byte[] seg = new byte[w.Bytes];
                        Array.Copy(buf, (int)i, seg, 0, w.Bytes);
                        value = FormatWordValue(w.Dtype, seg);
                    }
                    else value = "0";
                }
                else
                {
                    IIOArea area = w.AreaOf(instance);
                    // Fallback read of just this word; a word that does not fit in the area
                    // reports 0.
                    value = (long)w.Offset + w.Bytes <= area.AreaSize
                        ? FormatWordValue(w.Dtype, area.ReadBytes(w.Offset, (uint)w.Bytes))
                        : "0";
                }
                string prev;
                if (!lastWords.TryGetValue(w.Key, out prev) || prev != value)
                {
                    lastWords[w.Key] = value;
                    if (changed == null) changed = new List<string>();
                    changed.Add(w.Key + "=" + value);
                }
            }

            // All changes from one pass go out together in a single values line.
            if (changed != null) Send("values " + string.Join(" ", changed.ToArray()));
        }

        /// <summary>
        /// Decodes big-endian bytes from the area. byte is unsigned, int is signed 16-bit, real is
        /// IEEE single, and dint, time and any other type fall through to signed 32-bit. Example:
        /// int bytes FF FE give -2.
        /// </summary>
        static string FormatWordValue(string dtype, byte[] b)
        {
            if (dtype == "byte") return b[0].ToString(CultureInfo.InvariantCulture);
            if (dtype == "int")
            {
                short v = (short)((b[0] << 8) | b[1]);
                return v.ToString(CultureInfo.InvariantCulture);
            }
            if (dtype == "real")
            {
                // Reversed because BitConverter uses the host byte order, which is taken to be
                // little-endian here.
                byte[] sw = { b[3], b[2], b[1], b[0] };
                float f = BitConverter.ToSingle(sw, 0);
                return f.ToString(CultureInfo.InvariantCulture);
            }
            // Example: 00 00 01 00 gives 256.
            int v32 = (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
            return v32.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Inverse of FormatWordValue. The number is clamped to the type's range, its fraction is
        /// truncated toward zero by the cast, and it is written big-endian. Example: int 40000
        /// becomes 32767, bytes 7F FF; byte -5 becomes 0.
        /// </summary>
        static byte[] EncodeWordValue(string dtype, double value)
        {
            if (dtype == "byte")
                return new byte[] { (byte)Clamp(value, 0, 255) };
            if (dtype == "int")
            {
                short v = (short)Clamp(value, short.MinValue, short.MaxValue);
                return new byte[] { (byte)(v >> 8), (byte)v };
            }
            if (dtype == "real")
            {
                // Reversed into big-endian, again taking the host as little-endian.
                byte[] sw = BitConverter.GetBytes((float)value);
                return new byte[] { sw[3], sw[2], sw[1], sw[0] };
            }
            int v32 = (int)Clamp(value, int.MinValue, int.MaxValue);
            return new byte[] { (byte)(v32 >> 24), (byte)(v32 >> 16),
                                (byte)(v32 >> 8), (byte)v32 };
        }

        static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        static void ReadCommands()
        {
            string line;
            // Runs on the reader thread; each command takes Gate itself where it touches shared
            // state.
            while ((line = Console.In.ReadLine()) != null)
                HandleCommand(line.Trim());
            quit = true; // stdin geschlossen: Elternprozess weg
        }

        static void HandleCommand(string line)
        {
            if (line.Length == 0) return;
            // Empty entries are dropped, so repeated spaces do no harm; unknown commands are
            // ignored.
            string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (parts[0])
            {
                case "open":
                    lock (Gate)
                    {
                        // The name is everything after "open" and may contain spaces; a bare
                        // "open" clears the name.
                        wantedName = line.Length > 4 ? line.Substring(4).Trim() : "";
                        opened = true;
                        // Dropping the instance makes the main loop attach anew, to the new name,
                        // on a later pass.
                        instance = null;
                        last.Clear();
                        lastWords.Clear();
                    }
                    break;
                // Each watch replaces both lists completely. Tokens containing a colon are word
                // addresses such as "MW4:int", the rest are bit addresses. Invalid tokens are
                // skipped, and at most 256 words and 512 bits are kept.
                case "watch":
                {
                    var bits = new List<Addr>();
                    var words = new List<WordAddr>();
                    for (int i = 1; i < parts.Length; i++)
                    {
                        if (parts[i].IndexOf(':') >= 0)
                        {
                            if (words.Count >= 256) continue;
                            WordAddr w;
                            if (WordAddr.TryParseToken(parts[i], out w)) words.Add(w);
                        }
                        else
                        {
                            if (bits.Count >= 512) continue;
                            Addr a;
                            if (Addr.TryParse(parts[i], out a)) bits.Add(a);
                        }
                    }
                    // Lists are built outside the lock and swapped in whole; the cleared tables
                    // make the next poll report every new address.
                    lock (Gate)
                    {
                        watched = bits;
                        wordWatched = words;
                        last.Clear();
                        lastWords.Clear();
                    }
                    break;
                }
                case "write":
                    // Three parts is a bit write, where any value other than "1" writes 0. Four or
                    // more parts is a word write with a type and a number parsed in invariant
                    // culture, so the decimal separator is a dot. Non-input addresses are ignored
                    // without an error.
                    if (parts.Length == 3)
                    {
                        Addr a;
                        if (Addr.TryParse(parts[1], out a) && a.Area == EArea.Input)
                            lock (Gate) writes.Enqueue(
                                new KeyValuePair<Addr, bool>(a, parts[2] == "1"));
                    }
                    else if (parts.Length >= 4)
                    {
                        WordAddr a;
                        double v;
                        if (WordAddr.TryParse(parts[1], parts[2], out a)
                            && a.Area == EArea.Input
                            && double.TryParse(parts[3], NumberStyles.Float,
                                               CultureInfo.InvariantCulture, out v))
                            lock (Gate) wordWrites.Enqueue(
                                new KeyValuePair<WordAddr, double>(a, v));
                    }
                    break;
                case "quit":
                    // The main loop ends after its current pass, and Run then returns 0.
                    quit = true;
                    break;
            }
        }
    }
}
