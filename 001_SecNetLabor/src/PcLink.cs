using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace SecNetLabor
{
    // „PC anbinden“: dauerhafte Routen auf diesem PC (route -p), damit er die geplanten Netze
    // über den simulierten Router erreicht. Beim Beenden werden die Routen dieses Laufs entfernt.
    internal static class PcLink
    {
        private static readonly object Gate = new object();
        // In diesem Lauf angelegte Routen: Netz → Maske
        private static readonly Dictionary<string, string> added = new Dictionary<string, string>();

        /// <summary>
        /// Never throws: every path returns a dictionary with "ok" and "error".
        /// </summary>
        public static Dictionary<string, object> Handle(string body)
        {
            Dictionary<string, object> m;
            try { m = Program.Json.Deserialize<Dictionary<string, object>>(body); }
            catch { return Result("kein gültiges JSON"); }
            object o;
            string type = m != null && m.TryGetValue("type", out o) ? Convert.ToString(o) : "";
            if (type != "connect" && type != "disconnect") return Result("unbekannter Befehl");
            try
            {
                string gateway = m.TryGetValue("gateway", out o) ? Convert.ToString(o) : "";
                uint ip;
                if (type == "connect" && !Ip4.TryParse(gateway, out ip)) return Result("ungültiges Gateway: " + gateway);
                // Alle Routen werden geprüft, bevor route zum ersten Mal läuft.
                var routes = new List<string[]>();
                var list = (m.TryGetValue("routes", out o) ? o : null) as System.Collections.IEnumerable;
                if (list != null && !(list is string))
                    foreach (object r in list)
                    {
                        var d = r as Dictionary<string, object>;
                        string net = d != null && d.TryGetValue("net", out o) ? Convert.ToString(o) : "";
                        string mask = d != null && d.TryGetValue("mask", out o) ? Convert.ToString(o) : "";
                        if (!Ip4.TryParse(net, out ip)) return Result("ungültiges Netz: " + net);
                        if (Ip4.MaskToPrefix(mask) < 0) return Result("ungültige Maske: " + mask);
                        routes.Add(new[] { net.Trim(), mask.Trim() });
                    }
                var errors = new StringBuilder();
                foreach (var r in routes)
                {
                    string output;
                    bool ok = type == "connect"
                        ? Route("-p add " + r[0] + " mask " + r[1] + " " + gateway.Trim(), out output)
                        : Route("-p delete " + r[0] + " mask " + r[1], out output);
                    if (!ok) { errors.AppendLine(r[0] + " mask " + r[1] + ": " + output); continue; }
                    lock (Gate) { if (type == "connect") added[r[0]] = r[1]; else added.Remove(r[0]); }
                }
                return Result(errors.Length == 0 ? null : errors.ToString().TrimEnd());
            }
            catch (Exception e) { return Result(e.Message); }
        }

        // Beim Beenden: null, wenn keine Route übrig ist, sonst die verbliebenen je Zeile.
        public static string CleanupOnExit()
        {
            Dictionary<string, string> left;
            lock (Gate) { left = new Dictionary<string, string>(added); }
            var stay = new StringBuilder();
            foreach (var kv in left)
            {
                string output;
                if (Route("-p delete " + kv.Key + " mask " + kv.Value, out output)) { lock (Gate) added.Remove(kv.Key); }
                else stay.AppendLine(kv.Key + " mask " + kv.Value + ": " + output);
            }
            return stay.Length == 0 ? null : stay.ToString().TrimEnd();
        }

        private static Dictionary<string, object> Result(string error)
        {
            return new Dictionary<string, object> { { "ok", error == null }, { "error", error } };
        }

        // route über den Suchpfad starten; true bei Exit-Code 0, output ist die Ausgabe von route.
        private static bool Route(string args, out string output)
        {
            var start = new ProcessStartInfo("route", args);
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (var p = Process.Start(start))
            {
                // stderr läuft nebenher, damit keine volle Pipe route blockiert.
                var err = p.StandardError.ReadToEndAsync();
                output = (p.StandardOutput.ReadToEnd() + err.Result).Trim();
                p.WaitForExit();
                return p.ExitCode == 0;
            }
        }
    }
}
