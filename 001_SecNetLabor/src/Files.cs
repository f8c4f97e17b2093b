/*
 * Handles file requests that arrive as JSON text. Handle parses the body, dispatches on its type
 * field to save, open or pdf, and answers with a dictionary built by Result holding ok and error,
 * plus optional path, name and content. Save and open share lastPath, so a later save without ask
 * writes back to the file last opened or saved without showing a dialog. PDF export writes the
 * HTML to a temp file, has headless Edge print it, and copies the result to the chosen target.
 * Every file dialog runs on its own STA thread while the caller blocks until it closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SecNetLabor
{
    internal static class Files
    {
        /// <summary>
        /// Upper limit for an opened project: 4 × 1024 × 1024 = 4,194,304 bytes.
        /// </summary>
        private const int MaxBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Last project path saved or opened; it stays null until the first success, which forces
        /// the save dialog.
        /// </summary>
        private static string lastPath;
        /// <summary>
        /// Last exported PDF; only its folder is reused, combined with the new file name, as the
        /// dialog's start location.
        /// </summary>
        private static string lastPdf;

        // Der Filter fragt die Sprache jedes Mal neu ab, damit ein Wechsel
        // für den nächsten Dialog gilt.
        private static string JsonFilter
        {
            get { return Program.L("SecNet-Projekt (*.json)|*.json|Alle Dateien (*.*)|*.*", "SecNet project (*.json)|*.json|All files (*.*)|*.*", "Progetto SecNet (*.json)|*.json|Tutti i file (*.*)|*.*"); }
        }

        /// <summary>
        /// A cancelled dialog gives ok false with a null error, so the caller can tell cancellation
        /// from failure. Any exception thrown during dispatch becomes ok false with the exception
        /// message.
        /// </summary>
        public static Dictionary<string, object> Handle(string body)
        {
            Dictionary<string, object> m;
            // Malformed JSON yields an error result instead of throwing; a body that deserializes
            // to null leaves m null and falls through to the unknown-command result.
            try { m = Program.Json.Deserialize<Dictionary<string, object>>(body); }
            catch { return Result(false, "kein gültiges JSON", null, null); }

            object o;
            string type = m != null && m.TryGetValue("type", out o) ? Convert.ToString(o) : "";
            try
            {
                if (type == "save")
                {
                    string content = m.TryGetValue("content", out o) ? Convert.ToString(o) : "";
                    // ask counts only when it is a real JSON boolean true; a string or a number
                    // does not force the dialog.
                    bool ask = m.TryGetValue("ask", out o) && o is bool && (bool)o;
                    var path = lastPath;
                    // Example: after opening a.json, a save with ask false writes straight to
                    // a.json, while ask true opens the dialog preselected on a.json.
                    if (ask || path == null)
                    {
                        path = Dialog(true, lastPath, Program.L("SecNet-Projekt speichern", "Save SecNet project", "Salva progetto SecNet"), JsonFilter, "json", Program.L("SecNet-Projekt.json", "SecNet-Project.json", "SecNet-Progetto.json"));
                        if (path == null) return Result(false, null, null, null);   // abgebrochen
                    }
                    // Written as UTF-8 without a byte order mark, replacing any existing file;
                    // when the dialog was shown, it has already asked before overwriting.
                    File.WriteAllText(path, content, new UTF8Encoding(false));
                    lastPath = path;
                    return Result(true, null, path, null);
                }
                if (type == "open")
                {
                    var path = Dialog(false, lastPath, Program.L("SecNet-Projekt öffnen", "Open SecNet project", "Apri progetto SecNet"), JsonFilter, "json", null);
                    if (path == null) return Result(false, null, null, null);     // abgebrochen
                    // The size is checked before reading so an oversized file is never loaded, and
                    // lastPath stays unchanged on this refusal.
                    if (new FileInfo(path).Length > MaxBytes)
                        return Result(false, "Die Datei ist zu groß für ein Projekt.", null, null);
                    string content = File.ReadAllText(path, Encoding.UTF8);
                    lastPath = path;
                    return Result(true, null, path, content);
                }
                if (type == "pdf")
                {
                    string html = m.TryGetValue("html", out o) ? Convert.ToString(o) : "";
                    string name = m.TryGetValue("name", out o) ? Convert.ToString(o) : "";
                    // Every character forbidden in file names becomes an underscore, e.g.
                    // A/B:C.pdf becomes A_B_C.pdf.
                    foreach (char ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
                    // A name that is empty or made only of spaces falls back to the fixed default.
                    if (name.Trim().Length == 0) name = "SecNet-Export.pdf";
                    // Without a previous export, initialPdf is null and Dialog starts in the
                    // Documents folder with the cleaned name.
                    string initialPdf = lastPdf != null ? Path.Combine(Path.GetDirectoryName(lastPdf), name) : null;
                    string target = Dialog(true, initialPdf, Program.L("PDF speichern", "Save PDF", "Salva PDF"), Program.L("PDF-Dokument (*.pdf)|*.pdf", "PDF document (*.pdf)|*.pdf", "Documento PDF (*.pdf)|*.pdf"), "pdf", name);
                    if (target == null) return Result(false, null, null, null); // abgebrochen
                    // Pdf returns null on success and an error message otherwise.
                    string pdfError = Pdf(html, target);
                    if (pdfError != null)
                    {
                        var fallback = Result(false, pdfError, null, null);
                        // The extra fallback flag sets a failed export apart from other error
                        // replies.
                        fallback["fallback"] = true;
                        return fallback;
                    }
                    lastPdf = target;
                    // Opens the saved PDF with its associated program; if that fails, the result
                    // is still success.
                    try { Process.Start(target); } catch { }
                    return Result(true, null, target, null);
                }
                return Result(false, "unbekannter Befehl", null, null);
            }
            catch (Exception e) { return Result(false, e.Message, null, null); }
        }

        private static Dictionary<string, object> Result(bool ok, string error, string path, string content)
        {
            var r = new Dictionary<string, object> { { "ok", ok }, { "error", error } };
            // name is derived from path, so both keys appear together or not at all.
            if (path != null) { r["path"] = path; r["name"] = Path.GetFileName(path); }
            if (content != null) r["content"] = content;
            return r;
        }

        // Edge druckt die vom Browser erzeugte HTML-Seite lokal in eine PDF.
        private static string Pdf(string html, string target)
        {
            // Without Edge the method returns before any temp file is created.
            string edge = Program.FindEdge();
            if (edge == null)
                return "Microsoft Edge wurde nicht gefunden. Er wird für den PDF-Export gebraucht.";

            string tempDir = Path.Combine(Path.GetTempPath(), "SecNetLabor");
            Directory.CreateDirectory(tempDir);
            // A fresh GUID per export keeps temp files from colliding; the HTML and PDF share it.
            string name = Guid.NewGuid().ToString("N");
            string source = Path.Combine(tempDir, name + ".html");
            string pdfPath = Path.Combine(tempDir, name + ".pdf");
            // A separate, persistent user-data directory keeps headless Edge away from the regular
            // browser profile.
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SecNetLabor", "edge-pdf");

            // Errors come back as text: the outer catch turns any exception into a message, and
            // finally deletes both temp files on every path.
            try
            {
                File.WriteAllText(source, html, new UTF8Encoding(false));
                // The source is passed as a file URI, and the paths in the arguments are quoted,
                // so spaces in them do not split the arguments.
                var start = new ProcessStartInfo(edge, "--headless=new --disable-gpu --no-first-run --disable-extensions --no-pdf-header-footer --user-data-dir=\"" + profile + "\" --print-to-pdf=\"" + pdfPath + "\" \"" + new Uri(source).AbsoluteUri + "\"");
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.WorkingDirectory = Path.GetDirectoryName(edge);
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                var output = new StringBuilder();
                // Both streams feed one builder from pool threads, hence the lock; the text serves
                // only the failure log.
                DataReceivedEventHandler readOutput = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                var timer = Stopwatch.StartNew();
                int exitCode;
                using (var process = Process.Start(start))
                {
                    process.OutputDataReceived += readOutput;
                    process.ErrorDataReceived += readOutput;
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // Edge gets 60 s; after that it is killed and the export fails.
                    if (!process.WaitForExit(60000))
                    {
                        try { process.Kill(); } catch { }
                        return "Die PDF-Erstellung hat zu lange gedauert.";
                    }
                    process.WaitForExit(); // Auch stderr/stdout vollständig lesen.
                    exitCode = process.ExitCode;
                }
                // Polls up to 80 × 250 ms = 20 s for a non-empty PDF, covering a file that appears
                // only after the launched process has exited.
                for (int i = 0; i < 80 && (!File.Exists(pdfPath) || new FileInfo(pdfPath).Length <= 0); i++) Thread.Sleep(250);
                if (!File.Exists(pdfPath) || new FileInfo(pdfPath).Length == 0)
                {
                    string log = Path.Combine(tempDir, "pdf-protokoll.txt");
                    // The log keeps the arguments, exit code, duration and Edge's output in the
                    // temp folder; it is overwritten on each failure and is not removed by
                    // finally.
                    lock (output) File.WriteAllText(log, DateTime.Now + "\r\nEdge: " + edge + "\r\nArgumente: " + start.Arguments + "\r\nExit-Code: " + exitCode + "\r\nDauer: " + timer.ElapsedMilliseconds + " ms\r\n\r\n" + output, new UTF8Encoding(false));
                    return "Edge hat keine PDF erzeugt (Code " + exitCode + ").";
                }

                // Copy overwrites the target; an IOException, such as a target locked by another
                // program, gets its own message.
                try { File.Copy(pdfPath, target, true); }
                catch (IOException) { return "Die PDF ließ sich nicht speichern. Ist die Datei noch im PDF-Programm geöffnet?"; }
                return null;
            }
            catch (Exception e) { return "PDF-Export fehlgeschlagen: " + e.Message; }
            finally { try { File.Delete(source); } catch { } try { File.Delete(pdfPath); } catch { } }
        }

        // Ein Thread mit eigener Nachricht-Pumpe. OpenFileDialog muss im STA-Thread laufen.
        private static string Dialog(bool save, string initial, string title, string filter, string ext, string defaultName)
        {
            // Returns the chosen path, or null on cancel; the calling thread blocks in Join until
            // the dialog closes.
            string result = null;
            var t = new Thread(delegate ()
            {
                // An invisible, off-screen, topmost 1×1 owner form puts the dialog in front and
                // makes it modal to that form.
                using (var owner = new Form())
                {
                    owner.TopMost = true;
                    owner.ShowInTaskbar = false;
                    owner.FormBorderStyle = FormBorderStyle.None;
                    owner.StartPosition = FormStartPosition.Manual;
                    owner.Location = new System.Drawing.Point(-2000, -2000);
                    owner.Size = new System.Drawing.Size(1, 1);
                    owner.Show();
                    owner.Activate();
                    FileDialog dlg = save ? (FileDialog)new SaveFileDialog() : new OpenFileDialog();
                    using (dlg)
                    {
                        dlg.Title = title;
                        dlg.Filter = filter;
                        dlg.DefaultExt = ext;
                        dlg.AddExtension = true;
                        if (initial != null)
                        {
                            // initial supplies both the start folder and the preselected file
                            // name.
                            dlg.InitialDirectory = Path.GetDirectoryName(initial);
                            dlg.FileName = Path.GetFileName(initial);
                        }
                        else
                        {
                            // Without initial, the dialog opens in the Documents folder and, only
                            // when saving, preselects defaultName.
                            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                            if (save && defaultName != null) dlg.FileName = defaultName;
                        }
                        if (save) ((SaveFileDialog)dlg).OverwritePrompt = true;
                        if (dlg.ShowDialog(owner) == DialogResult.OK) result = dlg.FileName;
                    }
                }
            });
            // The apartment state must be set before Start, since the common dialogs require STA.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            return result;
        }
    }
}
