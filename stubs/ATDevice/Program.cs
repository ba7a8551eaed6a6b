// Stand-in for the AT transformer tester unit, the device ATLib drives: see Unit.cs.
// Usage: ATDevice DATA_FOLDER [SERIAL_DEVICE]; without a serial device it listens on TCP 127.0.0.1:5025.
using System.Net;
using System.Net.Sockets;

namespace ATDevice
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var unit = new Unit(args[0], System.Console.Out);
            if (args.Length > 1) unit.Serve(args[1]);
            else unit.Listen(new TcpListener(IPAddress.Loopback, 5025));
        }
    }
}
