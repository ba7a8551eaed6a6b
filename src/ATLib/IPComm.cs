/*
 * Line-based TCP transport to an instrument at a given IP address on port 5025. Open connects,
 * WriteLine sends UTF-8 text ending in a newline, and ReadLine collects bytes until a newline.
 * Open must run before reading or writing, because only Open connects.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ATLib
{
    internal class IPComm : ICommunication
    {
        private TcpClient _TcpClientSocket;
        private readonly string _IPaddress;

        public IPComm(string IPaddress)
        {
            _IPaddress = IPaddress;
            _TcpClientSocket = new TcpClient();
        }

        public void Open()
        {
            if (!_TcpClientSocket.Connected)
            {
                // A fresh client is built so that a connection can be reopened after Close.
                // ReceiveTimeout makes a stalled read throw after 5 seconds.
                _TcpClientSocket = new TcpClient { ReceiveTimeout = 5000 };
                _TcpClientSocket.Connect(IPAddress.Parse(_IPaddress), 5025);
            }
        }
        public void Close()
        {
            if(_TcpClientSocket.Connected)
            {
                _TcpClientSocket.Close();
            }
        }
        public void WriteLine(string ToSend)
        {
            byte[] byteArray = Encoding.UTF8.GetBytes(ToSend + "\n");
            _TcpClientSocket.GetStream().Write(byteArray, 0, byteArray.Length);
        }
        public string ReadLine()
        {
            string ReadString = string.Empty;
            char character;
            do
            {
                // Each byte becomes one char. If the peer closes the stream, ReadByte returns -1
                // and Convert.ToChar throws.
                character = Convert.ToChar(_TcpClientSocket.GetStream().ReadByte());
                ReadString += character.ToString();
            } while (character != '\n');

            // Every CR and LF is removed, so "OK\r\n" becomes "OK".
            return ReadString.Replace("\n", "").Replace("\r", "");
        }
        public void Dispose()
        {
            _TcpClientSocket?.Close();
        }
        public int Available()
        {
            return _TcpClientSocket.Available;
        }
    }
}
