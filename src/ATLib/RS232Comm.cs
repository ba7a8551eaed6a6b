/*
 * Serial transport with fixed settings: 9600 baud, 8 data bits, no parity, one stop bit and RTS
 * handshaking. WriteLine and ReadLine open the port when needed, so calling Open first is
 * optional.
 */
using System;
using System.IO.Ports;

namespace ATLib
{
    internal class RS232Comm : ICommunication
    {
        private readonly SerialPort _SerialPort;

        public RS232Comm(string PortName)
        {
            // NewLine makes WriteLine append "\n" and ReadLine stop at "\n". The 5-second timeouts
            // make a silent or blocked device raise TimeoutException.
            _SerialPort = new SerialPort(PortName)
            {
                BaudRate = 9600,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One,
                Handshake = Handshake.RequestToSend,
                NewLine = "\n",
                ReadTimeout = 5000,
                WriteTimeout = 5000
            };
        }

        public void Open()
        {
            if (!_SerialPort.IsOpen) { _SerialPort.Open(); }
        }
        public void Close()
        {
            if (_SerialPort.IsOpen) { _SerialPort.Close(); }
        }
        public void WriteLine(string ToSend)
        {
            if (!_SerialPort.IsOpen) { _SerialPort.Open(); }
            _SerialPort.WriteLine(ToSend);
        }
        public string ReadLine()
        {
            if (!_SerialPort.IsOpen) { _SerialPort.Open(); }
            // Trim strips a trailing CR and any surrounding whitespace from the reply.
            return _SerialPort.ReadLine().Trim();
        }
        public void Dispose()
        {
            _SerialPort?.Dispose();
        }
        public int Available()
        {
            return _SerialPort.BytesToRead;
        }
    }
}
