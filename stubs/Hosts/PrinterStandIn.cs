// Stand-in for a network ESC/POS printer that the 002 program prints to over raw TCP
// (002's NetworkEscPosPrinter: connect, write the payload, close; one connection per copy).
// It listens on 127.0.0.1:<port> and keeps the bytes of each connection, once the sender closes
// it, in a file of its own in the folder it is given: print-0001.bin, print-0002.bin, ... (written
// as .part first, so a .bin file is always whole). With Refuse it does not listen on the port,
// so connections are refused, as with a printer that is off.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Hosts
{
    public sealed class PrinterOptions
    {
        /// <summary>0 picks a free port.</summary>
        public int Port { get; set; }
        public string Folder { get; set; }
        public bool Refuse { get; set; }
    }

    public sealed class PrinterStandIn : IDisposable
    {
        private readonly PrinterOptions options;
        private readonly object gate = new object();
        private TcpListener listener;
        private bool started, refuse;
        private int count;

        public PrinterStandIn(PrinterOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            if (string.IsNullOrEmpty(options.Folder)) throw new ArgumentException("A folder is needed.", nameof(options));
            refuse = options.Refuse;
        }

        /// <summary>The port (after Start), kept while refusing.</summary>
        public int Port { get; private set; }
        public string Folder => options.Folder;

        /// <summary>Can be switched while running: true stops listening, false listens again.</summary>
        public bool Refuse
        {
            get { lock (gate) return refuse; }
            set { lock (gate) { refuse = value; if (started) { if (value) Close(); else Listen(); } } }
        }

        public void Start()
        {
            lock (gate)
            {
                if (started) throw new InvalidOperationException("Already started.");
                Directory.CreateDirectory(options.Folder);
                // Numbering goes on after the prints already in the folder.
                foreach (string file in Directory.GetFiles(options.Folder, "print-*.bin"))
                {
                    int number;
                    if (int.TryParse(Path.GetFileNameWithoutExtension(file).Substring(6), out number)) count = Math.Max(count, number);
                }
                Port = options.Port == 0 ? HttpHost.FreePort() : options.Port;
                started = true;
                if (!refuse) Listen();
            }
        }

        public void Stop() { lock (gate) { started = false; Close(); } }
        public void Dispose() { Stop(); }

        private void Listen()
        {
            if (listener != null) return;
            var running = new TcpListener(IPAddress.Loopback, Port);
            running.Start();
            listener = running;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = running.AcceptTcpClient(); }
                    catch (Exception) { return; } // stopped
                    ThreadPool.QueueUserWorkItem(_ => Keep(client));
                }
            }) { IsBackground = true, Name = "Printer " + Port }.Start();
        }

        private void Close()
        {
            if (listener == null) return;
            listener.Stop();
            listener = null;
        }

        /// <summary>Reads until the sender closes (or is silent for 30 s) and keeps the bytes.</summary>
        private void Keep(TcpClient client)
        {
            string name = Path.Combine(options.Folder, "print-" + Interlocked.Increment(ref count).ToString("D4"));
            using (client)
            using (var file = File.Create(name + ".part"))
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 30000;
                var buffer = new byte[8192];
                try
                {
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) file.Write(buffer, 0, read);
                }
                catch (IOException) { } // reset or silent: keep what came
            }
            File.Delete(name + ".bin");
            File.Move(name + ".part", name + ".bin");
        }
    }
}
