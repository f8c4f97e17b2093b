/*
 * Exercises the PLCSIM link end to end. Instances fakes a directory of PLCSIM instances as plain
 * files, and BridgeProcess drives plcsim-bridge.exe over its stdin/stdout line protocol. The tests
 * cover the bridge, the address parser and the Plcsim manager, which runs a bridge per configured
 * PLC. They watch effects both ways: lines the bridge prints, and bytes in the instance files it
 * works on. Plcsim is partly reached through reflection, to fetch a running bridge and kill its
 * process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using SecNetLabor;
using Xunit;

namespace SecNetLabor.Tests
{
    // PLCSIM-Instanzen der Stellvertreterin: N.plc (Eingänge, Ausgänge, Merker) und N.state
    class Instances : IDisposable
    {
        /// <summary>
        /// The GUID gives each Instances object its own directory, so tests do not share files; the
        /// bridge is pointed at this directory.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "snl-plc-" + Guid.NewGuid().ToString("N"));

        public Instances() { Directory.CreateDirectory(Dir); }

        public void Add(string name, string state = "Run")
        {
            // Three 1024-byte areas back to back, all zeroed: inputs from 0, outputs from 1024,
            // markers from 2048.
            File.WriteAllBytes(Path.Combine(Dir, name + ".plc"), new byte[3072]);
            State(name, state);
        }

        /// <summary>
        /// The bridge reads this text as the instance's run state; the tests switch it between Run
        /// and Off.
        /// </summary>
        public void State(string name, string state) { File.WriteAllText(Path.Combine(Dir, name + ".state"), state); }

        // area 0 Eingänge, 1 Ausgänge, 2 Merker
        public byte Get(string name, int area, int offset)
        {
            // Shared read/write access lets the test read while the bridge holds the file open;
            // area 1, offset 4 lands at byte 1028.
            using (var fs = new FileStream(Path.Combine(Dir, name + ".plc"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            { fs.Position = area * 1024 + offset; return (byte)fs.ReadByte(); }
        }

        /// <summary>
        /// Writes one byte in place, for instance to preset a value before a bridge attaches.
        /// </summary>
        public void Set(string name, int area, int offset, byte value)
        {
            using (var fs = new FileStream(Path.Combine(Dir, name + ".plc"), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            { fs.Position = area * 1024 + offset; fs.WriteByte(value); }
        }

        /// <summary>
        /// Cleanup errors are swallowed so a file still held open does not fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
    }

    // plcsim-bridge.exe als Kindprozess, so wie Bridge.Start ihn startet
    class BridgeProcess : IDisposable
    {
        public readonly Process Proc = new Process();
        /// <summary>
        /// Filled by the asynchronous output reader and consumed in arrival order by Expect.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public BridgeProcess(string instances)
        {
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plcsim-bridge.exe"));
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.StandardOutputEncoding = new UTF8Encoding(false);
            // The bridge takes its instance directory from this variable.
            start.EnvironmentVariables["PLCSIM_INSTANCES"] = instances;
            Proc.StartInfo = start;
            // Null data marks the end of the stream and is not queued.
            Proc.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            Proc.Start();
            // Each command must reach the bridge at once, because the tests wait for its answer
            // right after sending.
            Proc.StandardInput.AutoFlush = true;
            Proc.BeginOutputReadLine();
        }

        public void Send(string line) { Proc.StandardInput.WriteLine(line); }

        // Die nächste Zeile, die passt; andere werden übergangen.
        public string Expect(Func<string, bool> fits, int ms = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            string l;
            // The remaining time is recomputed on each turn. Clamping at 0 matters: TryTake treats
            // -1 as "wait forever" and rejects other negative values.
            while (lines.TryTake(out l, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
                if (fits(l)) return l;
            throw new TimeoutException("keine passende Zeile");
        }

        public string Expect(string exact) { return Expect(l => l == exact); }

        /// <summary>
        /// Kills the bridge only if the test left it running.
        /// </summary>
        public void Dispose() { try { if (!Proc.HasExited) Proc.Kill(); } catch { } }
    }

    public class PlcLinkTests
    {
        [Fact]
        public void BridgeSpeaksTheLineProtocol()
        {
            using (var inst = new Instances())
            {
                inst.Add("A");
                using (var b = new BridgeProcess(inst.Dir))
                {
                    // The bridge announces itself first, then lists the instance files it found.
                    b.Expect("ready 1");
                    b.Expect("instances A");
                    inst.Add("B");
                    // Adding B while the bridge runs yields a new list without any command, so the
                    // bridge notices new instance files on its own.
                    b.Expect("instances A|B");
                    b.Send("open A");
                    b.Expect("attached A Run");
                    // The first values line carries every watched address; after a write, only the
                    // changed entry is reported.
                    b.Send("watch E0.0 EW2:int MD4:real");
                    b.Expect("values E0.0=0 EW2:int=0 MD4:real=0");
                    b.Send("write E0.0 1");
                    b.Expect("values E0.0=1");
                    Assert.Equal(1, inst.Get("A", 0, 0));
                    // -2 as a 16-bit word is 0xFFFE, stored high byte first: 0xFF at input byte 2,
                    // 0xFE at byte 3.
                    b.Send("write EW2 int -2");
                    b.Expect("values EW2:int=-2");
                    Assert.Equal(0xFF, inst.Get("A", 0, 2));
                    Assert.Equal(0xFE, inst.Get("A", 0, 3));
                    // Ausgänge und Merker sind nicht beschreibbar; E0.1 danach zeigt, dass die
                    // Schreibaufträge abgearbeitet sind.
                    b.Send("write A0.0 1");
                    b.Send("write MD4 real 1.5");
                    b.Send("write E0.1 1");
                    // With E0.0 and E0.1 both set, input byte 0 reads binary 11 = 3. Once that
                    // shows, the two refused writes sent before it have also been handled.
                    Assert.True(Wait.Until(() => inst.Get("A", 0, 0) == 3));
                    Assert.Equal(0, inst.Get("A", 1, 0));
                    Assert.Equal(0, inst.Get("A", 2, 4));
                    // Instanz aus: Zustand, Fehler, alle Werte 0; wieder an: neu angehängt
                    inst.State("A", "Off");
                    // Switching the state file to Off yields, in order, the state line, an error
                    // and zeroed values.
                    b.Expect("state Off");
                    Assert.StartsWith("error Instanz nicht aktiv (Off)", b.Expect(l => l.StartsWith("error ")));
                    b.Expect("values E0.0=0 EW2:int=0 MD4:real=0");
                    inst.State("A", "Run");
                    b.Expect("attached A Run");
                    // After reattaching, values are read from the file again: earlier writes
                    // remain, and MD4 stays 0 because its write was refused.
                    b.Expect("values E0.0=1 EW2:int=-2 MD4:real=0");
                    b.Send("quit");
                    // quit must end the process within five seconds.
                    Assert.True(b.Proc.WaitForExit(5000));
                }
            }
        }

        [Fact]
        public void BareOpenNeedsOneInstanceAndClosedStdinEnds()
        {
            using (var inst = new Instances())
            {
                inst.Add("A");
                inst.Add("B");
                using (var b = new BridgeProcess(inst.Dir))
                {
                    b.Expect("ready 1");
                    // With two instances and no name, open cannot choose and answers with an error
                    // naming both.
                    b.Send("open");
                    Assert.Contains("Mehrere Instanzen (A, B)", b.Expect(l => l.StartsWith("error ")));
                    // Closing stdin alone must end the bridge.
                    b.Proc.StandardInput.Close();
                    Assert.True(b.Proc.WaitForExit(5000));
                }
            }
        }

        [Fact]
        public void AddressRules()
        {
            PlcsimBridge.Addr a;
            // Lowercase is accepted and the area letter is normalized, so e12.7 becomes E12.7.
            Assert.True(PlcsimBridge.Addr.TryParse("e12.7", out a));
            Assert.Equal("E12.7", a.Text);
            // Byte 1000 and bit 8 are both rejected.
            Assert.False(PlcsimBridge.Addr.TryParse("E1000.0", out a));
            Assert.False(PlcsimBridge.Addr.TryParse("E0.8", out a));
            PlcsimBridge.WordAddr w, d;
            // MW0:real is rejected while MD4:real passes, so the type must fit the width letter;
            // EW2 without a :type suffix is rejected.
            Assert.False(PlcsimBridge.WordAddr.TryParseToken("MW0:real", out w));
            Assert.False(PlcsimBridge.WordAddr.TryParseToken("EW2", out w));
            Assert.True(PlcsimBridge.WordAddr.TryParseToken("MD4:real", out w));
            Assert.True(PlcsimBridge.WordAddr.TryParseToken("md4:DINT", out d));
            // The same double word read as real and as DINT gives distinct keys; DINT spans 4
            // bytes.
            Assert.NotEqual(w.Key, d.Key);
            Assert.Equal(4, d.Bytes);
        }

        /// <summary>
        /// Returns the first values message for one PLC id in the Plcsim snapshot. An empty
        /// dictionary when there is none keeps polling conditions false instead of throwing.
        /// </summary>
        static Dictionary<string, double> Values(string id)
        {
            foreach (Dictionary<string, object> m in Plcsim.Snapshot())
                if ((string)m["type"] == "values" && (string)m["id"] == id) return (Dictionary<string, double>)m["values"];
            return new Dictionary<string, double>();
        }

        static Bridge PlcBridge(string id)
        {
            // Reads Plcsim's private bridge table by reflection and takes its Gate lock around the
            // lookup; an unknown id throws KeyNotFoundException.
            var all = (Dictionary<string, Bridge>)typeof(Plcsim).GetField("bridges", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            lock (typeof(Plcsim).GetField("Gate", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)) return all[id];
        }

        [Fact]
        public void PlcsimLinksThePlcsOfThePlan()
        {
            using (var inst = new Instances())
            {
                inst.Add("P");
                inst.Set("P", 0, 2, 0xFF);   // Eingang des unterbrochenen Bereichs
                inst.Set("P", 1, 4, 5);      // Ausgangsbyte AB4
                // Plcsim reads the instance directory from the process environment. With
                // PLCSIM_BRIDGE cleared, it uses plcsim-bridge.exe in BaseDir, as asserted below.
                Environment.SetEnvironmentVariable("PLCSIM_INSTANCES", inst.Dir);
                Environment.SetEnvironmentVariable("PLCSIM_BRIDGE", null);
                Program.BaseDir = AppDomain.CurrentDomain.BaseDirectory;
                try
                {
                    Plcsim.Start();
                    Assert.Equal(Path.Combine(Program.BaseDir, "plcsim-bridge.exe"), Plcsim.BridgeExe);
                    // Waits until the serialized snapshot lists exactly the instance P.
                    Assert.True(Wait.Until(() => Program.Json.Serialize(Plcsim.Snapshot()).Contains("\"names\":[\"P\"]")));
                    // Command returns null on success. io1 is active over input bytes 0–1 and
                    // output byte 4, with OK bit E10.0. io2 is inactive over input byte 2 and
                    // output byte 5, with OK bit E10.1.
                    Assert.Null(Plcsim.Command("{\"type\":\"config\",\"plcs\":[{\"id\":\"plc1\",\"instance\":\"P\"}],\"io\":[" +
                        "{\"id\":\"io1\",\"plc\":\"plc1\",\"inStart\":0,\"inLen\":2,\"outStart\":4,\"outLen\":1,\"okBit\":\"E10.0\",\"active\":true}," +
                        "{\"id\":\"io2\",\"plc\":\"plc1\",\"inStart\":2,\"inLen\":1,\"outStart\":5,\"outLen\":1,\"okBit\":\"E10.1\",\"active\":false}]}"));
                    double v;
                    // The preset output byte shows up as AB4=5, and EB1 shows the active range
                    // reaches its second input byte.
                    Assert.True(Wait.Until(() => Values("plc1").TryGetValue("AB4:byte", out v) && v == 5 && Values("plc1").ContainsKey("EB1:byte")));
                    // inaktiver Bereich: Eingänge 0, OK-Bit 0; aktiver Bereich: OK-Bit 1
                    Assert.True(Wait.Until(() => inst.Get("P", 0, 2) == 0 && inst.Get("P", 0, 10) == 1));

                    // Setting bit 3 of input byte 0 makes it 8; the lowercase address is accepted.
                    Assert.Null(Plcsim.Command("{\"type\":\"write\",\"plc\":\"plc1\",\"address\":\"e0.3\",\"value\":true}"));
                    Assert.True(Wait.Until(() => inst.Get("P", 0, 0) == 8));
                    // Writes are refused for outputs, for a station OK bit, for inputs of an
                    // inactive range and for a PLC without a bridge.
                    Assert.StartsWith("nur Eingangsbits", Plcsim.Command("{\"type\":\"write\",\"plc\":\"plc1\",\"address\":\"A4.0\",\"value\":true}"));
                    Assert.StartsWith("Das Station-OK-Bit", Plcsim.Command("{\"type\":\"write\",\"plc\":\"plc1\",\"address\":\"E10.0\",\"value\":true}"));
                    Assert.StartsWith("Gesperrt", Plcsim.Command("{\"type\":\"write\",\"plc\":\"plc1\",\"address\":\"E2.0\",\"value\":true}"));
                    Assert.Equal("SPS nicht mit PLCSIM verbunden", Plcsim.Command("{\"type\":\"write\",\"plc\":\"plc2\",\"address\":\"E0.0\",\"value\":true}"));

                    // eine abgestürzte Bridge wird neu gestartet und hängt sich wieder an
                    var b = PlcBridge("plc1");
                    ((Process)typeof(Bridge).GetField("proc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(b)).Kill();
                    // Killing the child process clears Attached; the manager then restarts the
                    // bridge and Attached comes back.
                    Assert.True(Wait.Until(() => !b.Attached));
                    Assert.True(Wait.Until(() => b.Attached));
                }
                finally
                {
                    // The environment variable is cleared again so later tests do not inherit this
                    // instance directory.
                    Plcsim.Stop();
                    Environment.SetEnvironmentVariable("PLCSIM_INSTANCES", null);
                }
            }
        }
    }
}
