using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ATDevice;

namespace ATLib.Tests
{
    // The unit stand-in, serving the sample data folder on 127.0.0.1:5025 for the whole test class,
    // and a unit on Silent:5025 that takes connections but never answers.
    public class UnitFixture : IDisposable
    {
        public static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "unit");
        readonly StringWriter _received = new StringWriter();
        readonly TextWriter _log;
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 5025);
        public const string Silent = "127.0.0.3";
        /// <summary>
        /// Started but never accepted from, so connections complete in the backlog and nothing is
        /// read or answered.
        /// </summary>
        readonly TcpListener _silent = new TcpListener(IPAddress.Parse(Silent), 5025);

        public UnitFixture()
        {
            _log = TextWriter.Synchronized(_received);
            var unit = new Unit(Folder, _log);
            _listener.Start();
            _silent.Start();
            Task.Run(() => unit.Listen(_listener));
        }

        // True once the unit has received the line.
        public bool Received(string line)
        {
            // Appending NewLine keeps a line from matching a longer logged line that begins with
            // it.
            return SpinWait.SpinUntil(() => { lock (_log) return _received.ToString().Contains(line + Environment.NewLine); }, 2000);
        }

        // Forgets the lines received so far.
        public void Forget()
        {
            lock (_log) _received.GetStringBuilder().Clear();
        }

        public void Dispose()
        {
            _listener.Stop();
            _silent.Stop();
        }
    }
}
