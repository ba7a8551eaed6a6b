// Stand-in for the AT transformer tester unit (a device these machines lack), not the real unit:
// it answers the lines ATLib sends with what its data folder holds, as ../shared/JOBS.md lays out.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ATDevice
{
    public class Unit
    {
        readonly string _folder;
        readonly TextWriter _log;
        readonly Dictionary<string, string> _replies;
        string[] _program;
        int _selfTestPolls;

        public Unit(string folder, TextWriter log)
        {
            _folder = folder;
            _log = log;
            _replies = File.ReadAllLines(Path.Combine(folder, "unit.txt")).Where(l => l.Contains('='))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }

        public void Listen(TcpListener listener)
        {
            listener.Start();
            while (true)
            {
                using (var client = listener.AcceptTcpClient()) Serve(client.GetStream());
            }
        }

        // Serves a serial device, unbuffered so that it is read and written at once.
        public void Serve(string device)
        {
            using (var port = new FileStream(device, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0)) Serve(port);
        }

        // Answers the lines read from stream until it ends.
        public void Serve(Stream stream)
        {
            var lines = new BlockingCollection<string>();
            Task.Run(() =>
            {
                try
                {
                    var reader = new StreamReader(stream);
                    for (string line; (line = reader.ReadLine()) != null;) lines.Add(line.Trim());
                }
                finally { lines.CompleteAdding(); }
            });
            var writer = new StreamWriter(stream) { NewLine = "\n", AutoFlush = true };
            foreach (string line in lines.GetConsumingEnumerable())
            {
                _log.WriteLine(line);
                Answer(line, lines, writer);
            }
        }

        void Answer(string line, BlockingCollection<string> lines, TextWriter writer)
        {
            string[] fields = line.Split(',');
            string value = fields.Length > 1 ? fields[1].Trim() : "";
            switch (fields[0])
            {
                case "S_REQ_LOAD_PROG_A":
                case "API_S_REQ_LOAD_PROG_A":
                    string file = Path.Combine(_folder, "programs", value + ".txt");
                    bool found = File.Exists(file);
                    if (found) _program = File.ReadAllLines(file);
                    if (fields[0] == "API_S_REQ_LOAD_PROG_A") writer.WriteLine(found ? "A_ACK_LOAD_PROG_A" : "A_NO_PROG_A");
                    break;
                case "API_RUN_A":
                case "API_SCOMP_A":
                case "API_OCOMP_A":
                case "API_LCOMP_A":
                    var clock = Stopwatch.StartNew();
                    string[] answer = line == "API_RUN_A" ? _program : new[] { _replies[line] };
                    if (!Busy(lines, writer) || answer == null)
                        answer = new[] { string.Format(CultureInfo.InvariantCulture, "A_RES_E,2,{0:0.0},ABORTED,0", clock.Elapsed.TotalSeconds) };
                    foreach (string reply in answer) writer.WriteLine(reply);
                    break;
                case "API_PROG_A":
                    if (value == "2") writer.Write("A_BUSY_API\nA_ACK_PROG_E\n");
                    break;
                case ":SLF:TST:STD":
                    _selfTestPolls = 0;
                    break;
                case ":SLF:TST:STAT":
                    writer.WriteLine(_selfTestPolls++ < 2 ? "1" : "0");
                    break;
                case ":SLF:TST:XML":
                    foreach (string xml in File.ReadAllLines(Path.Combine(_folder, "selftest.xml"))) writer.WriteLine(xml);
                    break;
                default:
                    int space = line.IndexOf(' ');
                    if (line.StartsWith(":") && space > 0) _replies[line.Substring(0, space) + "?"] = line.Substring(space + 1);
                    else if (_replies.TryGetValue(line, out string stored)) writer.WriteLine(stored);
                    break;
            }
        }

        // Sends A_BUSY_API five times, 100 ms apart; false when API_ABORT_A comes in meanwhile.
        bool Busy(BlockingCollection<string> lines, TextWriter writer)
        {
            for (int i = 0; i < 5; i++)
            {
                writer.WriteLine("A_BUSY_API");
                if (lines.TryTake(out string line, 100))
                {
                    _log.WriteLine(line);
                    if (line == "API_ABORT_A") return false;
                }
            }
            return true;
        }
    }
}
