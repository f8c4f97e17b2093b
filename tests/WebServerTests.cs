/*
 * Checks the local web server's access rules, its page, event stream and command endpoint, plus
 * the file and language commands. Server.Request sends raw request text with an optional body and
 * returns the status code. This lets each test vary the token, the Host header and the length by
 * hand.
 */
using System;
using System.IO;
using SecNetLabor;
using Xunit;

namespace SecNetLabor.Tests
{
    public class WebServerTests
    {
        [Fact]
        public void RefusesRequestsWithoutTokenOrLoopbackHost()
        {
            Server.Start();
            string body;
            // Refused without a token, with a wrong token, with a non-loopback Host and with no
            // Host header at all.
            Assert.Equal(403, Server.Request("GET / HTTP/1.1\r\nHost: " + Server.Host, null, out body));
            Assert.Equal(403, Server.Request("GET /?t=" + new string('0', 32) + " HTTP/1.1\r\nHost: " + Server.Host, null, out body));
            Assert.Equal(403, Server.Request("GET /?t=" + Program.Token + " HTTP/1.1\r\nHost: example.com:" + Program.Port, null, out body));
            Assert.Equal(403, Server.Request("GET /?t=" + Program.Token + " HTTP/1.1", null, out body));
            // Die Symbole brauchen kein Token.
            Assert.Equal(200, Server.Request("GET /favicon.ico HTTP/1.1\r\nHost: localhost:" + Program.Port, null, out body));
        }

        [Fact]
        public void ServesThePageWithItsToken()
        {
            Server.Start();
            string body;
            // The page embeds the token for its scripts and opens the event stream with it.
            Assert.Equal(200, Server.Request("GET /?t=" + Program.Token + " HTTP/1.1\r\nHost: localhost:" + Program.Port, null, out body));
            Assert.Contains("window.SECNET={token:'" + Program.Token + "'}", body);
            Assert.Contains("<title>SecNet Labor</title>", body);
            Assert.Contains("new EventSource('/api/events?t='", body);
        }

        [Fact]
        public void EventStreamSendsHelloThenTheSnapshot()
        {
            using (var ev = new Events())
            {
                // The stream starts with hello, then the snapshot messages in the order bridge,
                // dataplane, instances.
                Assert.Equal("hello", ev.Next()["type"]);
                Assert.Equal("bridge", ev.Next()["type"]);
                Assert.Equal("dataplane", ev.Next()["type"]);
                Assert.Equal("instances", ev.Next()["type"]);
            }
        }

        [Fact]
        public void CommandErrorsAnswer400WithTheirText()
        {
            string body;
            // Both command errors answer 400, with the same text the handler reports.
            Assert.Equal(400, Server.Post("/api/cmd", "{nope", out body));
            Assert.Contains("kein gültiges JSON", body);
            Assert.Equal(400, Server.Post("/api/cmd", "{\"type\":\"dance\"}", out body));
            Assert.Contains("unbekannter Befehl", body);
            // A body sent without a Content-Length header is refused with the plain text "bad
            // length".
            Assert.Equal(400, Server.Request("POST /api/cmd?t=" + Program.Token + " HTTP/1.1\r\nHost: " + Server.Host, "{}", out body));
            Assert.Equal("bad length", body);
        }

        [Fact]
        public void FilesHandleReportsBadRequests()
        {
            // Files.Handle reports failures in its result dictionary as ok false plus an error
            // text.
            var r = Files.Handle("{nope");
            Assert.False((bool)r["ok"]);
            Assert.Equal("kein gültiges JSON", r["error"]);
            r = Files.Handle("{\"type\":\"print\"}");
            Assert.False((bool)r["ok"]);
            Assert.Equal("unbekannter Befehl", r["error"]);
        }

        [Fact]
        public void LanguageCommandSwitchesAndIsRemembered()
        {
            string data = Path.Combine(Path.GetTempPath(), "snl-lang-" + Guid.NewGuid().ToString("N"));
            // Redirects the settings location to a temporary directory, so the stored choice lands
            // in SecNetLabor/lang.txt there.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            string body;
            try
            {
                Assert.Equal(200, Server.Post("/api/cmd", "{\"type\":\"lang\",\"lang\":\"it\"}", out body));
                Assert.Equal("it", Program.Lang);
                Assert.Equal("it", File.ReadAllText(Path.Combine(data, "SecNetLabor", "lang.txt")));
                // The refusal text for a request without a token follows the chosen language.
                Server.Request("GET / HTTP/1.1\r\nHost: " + Server.Host, null, out body);
                Assert.Equal("Accesso negato. Apri SecNet Labor tramite il programma.", body);
                // Eine unbekannte Sprache ändert nichts.
                Server.Post("/api/cmd", "{\"type\":\"lang\",\"lang\":\"fr\"}", out body);
                Assert.Equal("it", Program.Lang);
            }
            finally
            {
                // Restores German and removes the temporary settings directory, so other tests run
                // in German again.
                Program.SetLang("de");
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                Directory.Delete(data, true);
            }
        }
    }
}
