using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace peanut.Tests
{
    /// <summary>
    /// Runs stubs/Reflector on 127.0.0.1 for one test class and keeps what it logs.
    /// </summary>
    public class Reflector : IDisposable
    {
        public const int PORT = 6667;
        readonly Process process;
        readonly List<string> log = new List<string>();

        public Reflector() : this("") { }

        internal Reflector(string options)
        {
            var here = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends in the target framework folder, so its parent's name is the build
            // configuration, and the reflector built in that same configuration is run.
            var config = new DirectoryInfo(here).Parent.Name;
            var dll = Path.GetFullPath(Path.Combine(here, "../../../../../stubs/Reflector/bin", config, "net10.0/Reflector.dll"));
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --udp {PORT} --ping 1 --seconds 300 {options}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Output arrives on another thread, so each line is added under the same lock that
            // Count takes. A null line marks the end of the stream.
            process.OutputDataReceived += (s, e) => { lock (log) if (e.Data != null) log.Add(e.Data); };
            process.BeginOutputReadLine();
            // Construction waits up to 5 s for the startup line, so no test sends before the
            // process listens.
            Assert(() => Logged("reflector stand-in"), "the reflector did not start");
        }

        public bool Logged(string text) => Count(text) > 0;

        public int Count(string text)
        {
            lock (log)
                return log.Count(line => line.Contains(text));
        }

        public static void Assert(Func<bool> condition, string message, int ms = 5000)
        {
            var clock = Stopwatch.StartNew();
            // Polls every 20 ms. The condition is checked before the clock, so one that already
            // holds returns at once, and one still false after ms milliseconds fails the test with
            // the message.
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > ms)
                    throw new Xunit.Sdk.XunitException(message);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // Only a running process is killed. WaitForExit then makes sure it is gone, so the
            // port is free again.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Another radio in the room, speaking the protocol over a plain socket.
    /// </summary>
    public class Peer : IDisposable
    {
        readonly UdpClient udp = new UdpClient();

        public Peer(string call, string room)
        {
            udp.Connect("127.0.0.1", Reflector.PORT);
            // A receive that waits more than 5 s throws instead of hanging the test.
            udp.Client.ReceiveTimeout = 5000;
            // Calls and rooms are right-aligned in 8 characters. After the ACK, a PONG naming the
            // room puts this peer in it.
            Send("LOGIN" + call.PadLeft(8));
            Receive("ACK");
            Send("PONG" + call.PadLeft(8) + room.PadLeft(8));
        }

        public void Send(string text) => Send(Encoding.ASCII.GetBytes(text));

        public void Send(byte[] data) => udp.Send(data, data.Length);

        /// <summary>
        /// The next datagram that starts with kind; PINGs and others are passed over.
        /// </summary>
        public byte[] Receive(string kind)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                var data = udp.Receive(ref from);
                // Other datagrams are read and dropped, so a kind that never comes ends in the
                // receive timeout.
                if (Encoding.ASCII.GetString(data).StartsWith(kind))
                    return data;
            }
        }

        public void Dispose() => udp.Close();
    }
}
