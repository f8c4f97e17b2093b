/*
 * Shared test plumbing: Server starts the real web server once per process on a free loopback
 * port, with a fixed token, and sends raw HTTP requests; Events reads the /api/events stream line
 * by line as JSON events; Wait polls a condition until a deadline. Test parallelization is
 * switched off because every test shares Program's static settings and this one server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SecNetLabor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecNetLabor.Tests
{
    // The server as Program.Main starts it: a loopback TcpListener on a free port handed to
    // WebServer.Run, with Program.Token set.
    static class Server
    {
        static readonly object gate = new object();
        static bool started;

        public static void Start()
        {
            lock (gate)
            {
                // Start is idempotent under the lock, so any helper can call it first.
                if (started) return;
                Program.BaseDir = AppDomain.CurrentDomain.BaseDirectory;
                // A fixed 32-character token; every request appends it as ?t=.
                Program.Token = "0123456789abcdef0123456789abcdef";
                // Port 0 lets the OS choose a free port, read back after Start.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Program.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // A background thread, so the server does not keep the test process alive.
                new Thread(delegate () { WebServer.Run(listener); }) { IsBackground = true }.Start();
                started = true;
            }
        }

        public static string Host { get { Start(); return "127.0.0.1:" + Program.Port; } }

        // One raw request; returns the status code and the body.
        public static int Request(string head, string body, out string answer)
        {
            Start();
            using (var c = new TcpClient("127.0.0.1", Program.Port))
            {
                var s = c.GetStream();
                var b = Encoding.UTF8.GetBytes(head + "\r\n\r\n" + (body ?? ""));
                s.Write(b, 0, b.Length);
                // ReadToEnd returns only when the server closes the connection; the status code is
                // the second space-separated token of the status line.
                var text = new StreamReader(s, Encoding.UTF8).ReadToEnd();
                int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                answer = text.Substring(split + 4);
                return int.Parse(text.Split(' ')[1]);
            }
        }

        public static int Post(string path, string json, out string answer)
        {
            Start();
            // Content-Length counts UTF-8 bytes, not characters.
            return Request("POST " + path + "?t=" + Program.Token + " HTTP/1.1\r\nHost: " + Host +
                "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(json), json, out answer);
        }
    }

    // A reader of /api/events: each "data:" line as parsed JSON.
    class Events : IDisposable
    {
        readonly TcpClient client;
        readonly StreamReader reader;

        public Events()
        {
            Server.Start();
            client = new TcpClient("127.0.0.1", Program.Port);
            var head = Encoding.ASCII.GetBytes("GET /api/events?t=" + Program.Token + " HTTP/1.1\r\nHost: " + Server.Host + "\r\n\r\n");
            client.GetStream().Write(head, 0, head.Length);
            // With a 10-second receive timeout, ReadLine throws if the stream stays silent that
            // long.
            client.ReceiveTimeout = 10000;
            reader = new StreamReader(client.GetStream(), Encoding.UTF8);
        }

        // Reads hello and the snapshot up to the instance list; the stream is then registered
        // for broadcasts right after.
        public Events Ready()
        {
            Wait("instances", null);
            // The 200 ms pause covers the registration that follows the snapshot.
            Thread.Sleep(200);
            return this;
        }

        public Dictionary<string, object> Next()
        {
            string line;
            while ((line = reader.ReadLine()) != null)
                if (line.StartsWith("data: ")) return Program.Json.Deserialize<Dictionary<string, object>>(line.Substring(6));
            return null;
        }

        // The next event of this type that fits, within the time given.
        public Dictionary<string, object> Wait(string type, Func<Dictionary<string, object>, bool> fits, int ms = 10000)
        {
            // The deadline is checked only between events, so a blocking Next can overrun ms by up
            // to the receive timeout.
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end)
            {
                var m = Next();
                if (m != null && (string)m["type"] == type && (fits == null || fits(m))) return m;
            }
            return null;
        }

        public void Dispose() { client.Close(); }
    }

    static class Wait
    {
        public static bool Until(Func<bool> cond, int ms = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end) { if (cond()) return true; Thread.Sleep(50); }
            // One last check after the deadline, so a condition that turns true during the final
            // sleep still counts.
            return cond();
        }
    }
}
