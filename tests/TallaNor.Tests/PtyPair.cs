using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TallaNor.Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair standing in for a serial device: the program opens Port, the
    /// test reads what arrives at Peer.
    /// </summary>
    internal sealed class PtyPair : IDisposable
    {
        private readonly Process _socat;
        private readonly List<byte> _received = new List<byte>();
        private FileStream _peer;

        public string Port { get; private set; }

        public PtyPair(string port = null)
        {
            string folder = TestFiles.NewFolder();
            Port = port ?? Path.Combine(folder, "ttyUSB0");
            string peer = Path.Combine(folder, "peer");
            _socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + peer) { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(peer)); i++) Thread.Sleep(50);
            _peer = new FileStream(peer, FileMode.Open, FileAccess.ReadWrite);
            // A thread of its own: a blocked read must not take one of the pool's threads.
            new Thread(() =>
            {
                var buffer = new byte[4096];
                try { int read; while ((read = _peer.Read(buffer, 0, buffer.Length)) > 0) lock (_received) for (int i = 0; i < read; i++) _received.Add(buffer[i]); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Waits until at least count bytes arrived, or two seconds passed.
        /// </summary>
        public byte[] Received(int count)
        {
            for (int i = 0; i < 40 && Count() < count; i++) Thread.Sleep(50);
            lock (_received) return _received.ToArray();
        }

        private int Count() { lock (_received) return _received.Count; }

        public void Dispose()
        {
            try { _socat.Kill(); } catch (InvalidOperationException) { }
            _socat.WaitForExit();
            _peer.Dispose();
            // A killed socat leaves its links behind.
            File.Delete(Port);
        }
    }
}
