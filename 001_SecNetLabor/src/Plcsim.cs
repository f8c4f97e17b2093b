/*
 * Connects the web UI to simulated controller instances through bridge objects that exchange a
 * line-based text protocol. Start creates one scanner Bridge whose lines report the available
 * instance names. Config is reached from browser JSON through Command and compares the wanted
 * controller-to-instance map with the running bridges, then stops, starts or keeps each one.
 * OnLine runs on each bridge's reader thread, handles ready, attached, state, error and values
 * lines, updates the bridge's fields and broadcasts the changes. Gate guards the shared instances,
 * bridges, io and outRanges, and every Send to a bridge happens outside that lock.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SecNetLabor
{
    // ---- PLCSIM Advanced: Anbindung der Steuerung (plcsim-bridge) --------
    internal static class Plcsim
    {
        /// <summary>
        /// Path of the bridge executable: the PLCSIM_BRIDGE environment variable if it is set and
        /// non-empty, otherwise a file in Program.BaseDir. Snapshot reports this path to clients.
        /// </summary>
        public static string BridgeExe;
        /// <summary>
        /// Stays null when the executable is missing. Snapshot and Config use that null to report
        /// the bridge as unavailable.
        /// </summary>
        private static Bridge scanner;

        public static void Start()
        {
            BridgeExe = Environment.GetEnvironmentVariable("PLCSIM_BRIDGE");
            if (string.IsNullOrEmpty(BridgeExe))
                BridgeExe = Path.Combine(Program.BaseDir, "plcsim-bridge.exe");
            // Without the executable no scanner exists, so no controller can be attached, although
            // Config still forwards the network part.
            if (!File.Exists(BridgeExe)) return;   // keine SPS-Anbindung
            // Created with empty arguments. OnLine treats lines from a bridge whose Id is empty as
            // the instance-list feed, not as controller traffic.
            scanner = new Bridge("", "");          // Instanzliste laufend nachführen
            scanner.OnLine = OnLine;
            scanner.Start();
        }

        public static void Stop()
        {
            // The scanner and every controller bridge are stopped while Gate is held, so Config
            // cannot add bridges at the same time. Clearing the map means Snapshot reports no
            // controllers afterwards.
            lock (Gate)
            {
                if (scanner != null) scanner.Stop();
                foreach (var b in bridges.Values) b.Stop();
                bridges.Clear();
            }
        }

        // Alles, was ein (neuer) Client braucht.
        public static List<object> Snapshot()
        {
            // Builds the messages a newly connected client needs to catch up: bridge availability,
            // data plane status and instance names, then one plc message and one values message
            // per bridge.
            var m = new List<object>();
            lock (Gate)
            {
                m.Add(new Dictionary<string, object> { { "type", "bridge" }, { "available", scanner != null },
                    { "path", BridgeExe } });
                m.Add(Dataplane.StatusMsg());
                m.Add(new Dictionary<string, object> { { "type", "instances" }, { "names", instances } });
                foreach (var b in bridges.Values)
                {
                    m.Add(PlcMsg(b));
                    // Values are copied while Gate is held, so later merges in OnLine do not
                    // change the returned snapshot.
                    m.Add(new Dictionary<string, object> { { "type", "values" }, { "id", b.Id },
                        { "values", new Dictionary<string, double>(b.Values) } });
                }
            }
            return m;
        }

        private static Dictionary<string, object> PlcMsg(Bridge b)
        {
            return new Dictionary<string, object>
            {
                { "type", "plc" }, { "id", b.Id }, { "instance", b.Instance },
                { "attached", b.Attached }, { "state", b.State }, { "detail", b.Detail }
            };
        }

        // ---- vom Reader-Thread eines Bridge-Kindes ----------------------
        private static void OnLine(Bridge b, string line)
        {
            // Splits the line at its first space into a keyword and a remainder. For example,
            // "state Run" gives head "state" and rest "Run", and a line without a space has an
            // empty rest.
            var sp = line.IndexOf(' ');
            var head = sp < 0 ? line : line.Substring(0, sp);
            var rest = sp < 0 ? "" : line.Substring(sp + 1);

            if (b.Id == "")                 // Repräsentant: Liste der Instanzen
            {
                if (head == "instances")
                {
                    // Names arrive separated by '|'. An empty remainder yields an empty array
                    // rather than one empty name. The array is replaced, never changed in place,
                    // so a reader holding the old array is unaffected.
                    lock (Gate) { instances = rest.Length == 0 ? new string[0] : rest.Split('|'); }
                    WebServer.Broadcast(new Dictionary<string, object> { { "type", "instances" },
                        { "names", instances } });
                }
                return;
            }
            // A bridge that reports ready is told which instance to open and is then given its
            // watch list straight away.
            if (head == "ready") { b.Send("open " + b.Instance); SendWatch(b); return; }
            if (head == "attached")
            {
                b.Attached = true;
                // The state is the last space-separated token, but only when there are at least
                // two tokens. "PLC1 Run" gives "Run", and a single token gives an empty state.
                var p = rest.Split(' ');
                b.State = p.Length > 1 ? p[p.Length - 1] : "";
                b.Detail = "";
                // Once the bridge is attached, the gating of cut-off IO devices is pushed to the
                // controller before clients are told.
                ApplyGates(b.Id);
                WebServer.Broadcast(PlcMsg(b));
                return;
            }
            if (head == "state") { b.State = rest; WebServer.Broadcast(PlcMsg(b)); return; }
            // An error marks the bridge as detached. Write and ApplyGates then refuse it until a
            // new attached line arrives.
            if (head == "error") { b.Attached = false; b.Detail = rest; WebServer.Broadcast(PlcMsg(b)); return; }
            if (head == "values")
            {
                var nv = new Dictionary<string, double>();
                // Parses tokens such as "EB10=3 AB2=1.5" into EB10→3 and AB2→1.5 using invariant
                // culture. Tokens without '=' or with an unparsable number are skipped.
                foreach (var tok in rest.Split(' '))
                {
                    var k = tok.IndexOf('=');
                    if (k < 0) continue;
                    double v;
                    if (double.TryParse(tok.Substring(k + 1), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v))
                        nv[tok.Substring(0, k)] = v;
                }
                lock (Gate)
                {
                    // Only the received entries are merged into the bridge's stored values, and
                    // only this delta is broadcast. Snapshot supplies the full set.
                    foreach (var kv in nv) b.Values[kv.Key] = kv.Value;
                }
                WebServer.Broadcast(new Dictionary<string, object> { { "type", "values" }, { "id", b.Id },
                    { "values", nv } });
            }
        }

        // Beobachtungsliste der Instanz: alle Eingangs-Module und alle
        // Ausgangsbits der IO-Geräte dieser SPS.
        private static void SendWatch(Bridge b)
        {
            // Input bytes of every IO range of this controller come first, capped at 200 entries.
            // Output bytes follow until the list reaches 250 entries. A range with InStart 10 and
            // InLen 3 adds EB10:byte, EB11:byte and EB12:byte.
            var w = new List<string>();
            lock (Gate)
            {
                foreach (var r in io)
                {
                    if (r.Plc != b.Id) continue;
                    for (var i = 0; i < r.InLen && w.Count < 200; i++)
                        w.Add("EB" + (r.InStart + i) + ":byte");
                }
                foreach (var r in io)
                {
                    if (r.Plc != b.Id) continue;
                    foreach (var a in OutWords(r))
                        if (w.Count < 250) w.Add(a);
                }
            }
            // Sent after Gate is released, as a single space-separated watch command.
            b.Send("watch " + string.Join(" ", w.ToArray()));
        }

        private static IEnumerable<string> OutWords(IoRange r)
        {
            int[] rg;
            // A range with no stored output entry contributes nothing. rg holds the output start
            // byte and the length; start 2 with length 2 yields AB2:byte and AB3:byte.
            if (!outRanges.TryGetValue(r.Id, out rg)) yield break;
            for (var i = 0; i < rg[1]; i++) yield return "AB" + (rg[0] + i) + ":byte";
        }

        // Prozess hinter einem ausgefallenen Netzwerk-Pfad einfrieren:
        // Eingänge des betroffenen Devices nullen, OK-Bit schreiben.
        private static void ApplyGates(string plcId)
        {
            Bridge b;
            // Matching ranges are collected under Gate, and the writes are sent afterwards, so the
            // lock is not held while sending.
            var ranges = new List<IoRange>();
            lock (Gate)
            {
                // Nothing is written for an unknown or not yet attached controller. The attached
                // handler calls this method again once the controller connects.
                if (!bridges.TryGetValue(plcId, out b) || !b.Attached) return;
                foreach (var r in io) if (r.Plc == plcId) ranges.Add(r);
            }
            foreach (var r in ranges)
            {
                // An inactive range has all its input bytes forced to 0. Its OK bit, if it is a
                // valid input-bit address, is written as 0, or as 1 when the range is active.
                if (!r.Active)
                    for (var i = 0; i < r.InLen; i++)
                        b.Send("write EB" + (r.InStart + i) + " byte 0");
                if (!string.IsNullOrEmpty(r.OkBit) && BitRe.IsMatch(r.OkBit))
                    b.Send("write " + r.OkBit.ToUpperInvariant() + " " + (r.Active ? "1" : "0"));
            }
        }

        // ---- Browser → Steuerung ----------------------------------------
        public static string Command(string body)
        {
            // Returns null on success and a German error message otherwise. Invalid JSON, a
            // missing type and an unknown type each produce their own message.
            Dictionary<string, object> m;
            try { m = Program.Json.Deserialize<Dictionary<string, object>>(body); }
            catch { return "kein gültiges JSON"; }
            if (m == null || !m.ContainsKey("type")) return "type fehlt";
            var type = Convert.ToString(m["type"]);

            if (type == "quit") { Program.QuitSoon(); return null; }
            // A missing lang key passes an empty string to SetLang.
            if (type == "lang") { Program.SetLang(Convert.ToString(m.ContainsKey("lang") ? m["lang"] : "")); return null; }
            if (type == "config") return Config(m);
            if (type == "write") return Write(m);
            return "unbekannter Befehl";
        }

        private static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> m, string k)
        {
            object v;
            // Yields only the dictionary elements of a list value. A missing key, a null, a string
            // (which is itself enumerable) or a non-list value yields nothing, and non-dictionary
            // elements are skipped.
            if (!m.TryGetValue(k, out v) || v == null || v is string) yield break;
            var e = v as System.Collections.IEnumerable;
            if (e == null) yield break;
            foreach (var o in e)
            {
                var d = o as Dictionary<string, object>;
                if (d != null) yield return d;
            }
        }

        private static string Str(Dictionary<string, object> m, string k)
        {
            object v;
            // A missing key or a null gives an empty string. Other values are formatted with
            // invariant culture, so a boolean true becomes "True", which Config and Write compare
            // against.
            if (!m.TryGetValue(k, out v) || v == null) return "";
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static int Int(Dictionary<string, object> m, string k)
        {
            int i;
            // A failed parse leaves i at 0. The result is clamped to 0..1023, so "2000" gives 1023
            // and "-5" gives 0.
            int.TryParse(Str(m, k), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out i);
            return Math.Max(0, Math.Min(1023, i));
        }

        private static string Config(Dictionary<string, object> m)
        {
            object net;
            // The network part is applied before the bridge check, so topology changes take effect
            // even when no bridge executable exists.
            if (m.TryGetValue("net", out net)) Dataplane.Configure(net);  // Topologie → gesteuerter Datenpfad
            if (scanner == null) return "plcsim-bridge.exe nicht gefunden";
            // Ziel-Instanzliste (eindeutige Namen)
            var want = new Dictionary<string, string>();
            foreach (var d in Items(m, "plcs"))
            {
                var id = Str(d, "id");
                var inst = Str(d, "instance").Trim();
                // Each instance can belong to only one controller id, so a later entry naming an
                // instance already in use is dropped. Ids longer than 32 characters and instance
                // names longer than 64 are also dropped, and at most 16 controllers are kept.
                if (want.ContainsValue(inst)) continue;
                if (id.Length == 0 || id.Length > 32 || inst.Length == 0 || inst.Length > 64) continue;
                if (want.Count >= 16) break;
                want[id] = inst;
            }
            var nio = new List<IoRange>();
            foreach (var d in Items(m, "io"))
            {
                // At most 64 IO ranges are taken, and both input and output lengths are capped at
                // 64 bytes.
                if (nio.Count >= 64) break;
                var r = new IoRange { Id = Str(d, "id"), Plc = Str(d, "plc"), OkBit = Str(d, "okBit"),
                    InStart = Int(d, "inStart"), InLen = Math.Min(Int(d, "inLen"), 64) };
                r.Active = Str(d, "active") == "True";
                // Output ranges are stored per range id under Gate immediately. The new io list
                // replaces the old one only in the block below.
                lock (Gate) { outRanges[r.Id] = new[] { Int(d, "outStart"), Math.Min(Int(d, "outLen"), 64) }; }
                nio.Add(r);
            }
            var drop = new List<Bridge>();
            var add = new List<Bridge>();
            var keep = new List<Bridge>();
            lock (Gate)
            {
                io = nio;
                // Iterating over a copy allows entries to be removed from bridges inside the loop.
                // A bridge is dropped when its id is no longer wanted or its instance changed. For
                // example, id P1 moving from instance A to B stops the A bridge and starts a new
                // one for B.
                foreach (var kv in new Dictionary<string, Bridge>(bridges))
                {
                    string inst;
                    if (!want.TryGetValue(kv.Key, out inst) || inst != kv.Value.Instance)
                    {
                        drop.Add(kv.Value); bridges.Remove(kv.Key);
                    }
                    else keep.Add(kv.Value);
                }
                foreach (var kv in want)
                    if (!bridges.ContainsKey(kv.Key))
                    {
                        // Detail shows a connecting message until the bridge reports attached or
                        // an error.
                        var b = new Bridge(kv.Key, kv.Value) { OnLine = OnLine, Detail = "verbinde …" };
                        bridges[kv.Key] = b; add.Add(b);
                    }
            }
            // Stopping, starting and broadcasting all happen after Gate is released.
            foreach (var b in drop)
            {
                b.Stop();
                WebServer.Broadcast(new Dictionary<string, object> { { "type", "plcGone" }, { "id", b.Id } });
            }
            foreach (var b in add) { b.Start(); WebServer.Broadcast(PlcMsg(b)); }
            // Kept bridges are re-sent the watch list and the gating, so they reflect the new io
            // configuration.
            foreach (var b in keep) { SendWatch(b); ApplyGates(b.Id); }
            return null;
        }

        /// <summary>
        /// Guards instances, bridges, io, outRanges and each bridge's Values.
        /// </summary>
        private static readonly object Gate = new object();
        private static string[] instances = new string[0];
        private static readonly Dictionary<string, Bridge> bridges = new Dictionary<string, Bridge>();
        private static List<IoRange> io = new List<IoRange>();
        /// <summary>
        /// Matches an input-bit address such as E0.3, in any letter case: a byte number of one to
        /// four digits and a bit from 0 to 7.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex BitRe =
            new System.Text.RegularExpressions.Regex(@"^E(\d{1,4})\.([0-7])$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Output start and length per IO range id. Config fills it and OutWords reads it.
        /// </summary>
        private static readonly Dictionary<string, int[]> outRanges = new Dictionary<string, int[]>();

        // ---- Schreiben eines Eingangsbits aus der Web-UI ----------------
        private static string Write(Dictionary<string, object> m)
        {
            var plc = Str(m, "plc");
            var addr = Str(m, "address").ToUpperInvariant();
            var val = Str(m, "value") == "True";
            // Only addresses matching BitRe may be written, so byte addresses and output addresses
            // are rejected.
            var mm = BitRe.Match(addr);
            if (!mm.Success) return "nur Eingangsbits (z. B. E0.3) dürfen geschrieben werden";
            // Cannot overflow, because the pattern allows at most four digits.
            var byteNo = int.Parse(mm.Groups[1].Value);
            Bridge b;
            lock (Gate)
            {
                if (!bridges.TryGetValue(plc, out b) || !b.Attached) return "SPS nicht mit PLCSIM verbunden";
                foreach (var r in io)
                {
                    if (r.Plc != plc) continue;
                    // The OK bit is reserved for ApplyGates, and input bytes of an inactive range
                    // stay locked. For example, with InStart 4 and InLen 2, E4.0 through E5.7 are
                    // refused.
                    if (!string.IsNullOrEmpty(r.OkBit) &&
                        string.Equals(r.OkBit, addr, StringComparison.OrdinalIgnoreCase))
                        return "Das Station-OK-Bit setzt nur der Simulator";
                    if (!r.Active && byteNo >= r.InStart && byteNo < r.InStart + r.InLen)
                        return "Gesperrt: Die PROFINET-Verbindung zu diesem IO-Device ist laut Planung unterbrochen";
                }
            }
            // The address is already upper-cased, so the bridge receives, for example, "write E0.3
            // 1".
            b.Send("write " + addr + " " + (val ? "1" : "0"));
            return null;
        }
    }
}
