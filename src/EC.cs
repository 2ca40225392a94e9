using System;
using System.Net.Sockets;
using System.Text;

namespace ZenvoLix
{
    /// <summary>
    /// Network counterpart of ComPort: the reader is reached over TCP through a serial-to-Ethernet
    /// converter. Every open failure is swallowed; callers must check IsOpen afterwards.
    /// </summary>
    internal class EC
    {
        #region "variables"

        private TcpClient _client;

        string _host;
        int _port;
        #endregion
        public EC(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public bool IsOpen
        {
            get { return _client != null && _client.Connected; }
        }

        public void Open()
        {
            Close();
            try
            {
                _client = new TcpClient();
                _client.ReceiveTimeout = 50;
                _client.SendTimeout = 50;
                _client.Connect(_host, _port);
            }
            catch (Exception)
            {
            }
        }

        public void Close()
        {
            if (_client != null)
            {
                _client.Close();
                _client = null;
            }
        }

        public void Send(string data)
        {
            if (IsOpen)
            {
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                _client.GetStream().Write(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        /// Returns what has arrived as ASCII, and "" when nothing came within the 50 ms timeout.
        /// </summary>
        public string ReadPort()
        {
            string str = "";
            if (IsOpen)
            {
                byte[] buffer = new byte[_client.ReceiveBufferSize];
                try
                {
                    int count = _client.GetStream().Read(buffer, 0, buffer.Length);
                    str = Encoding.ASCII.GetString(buffer, 0, count);
                }
                catch (System.IO.IOException)
                {
                }
            }
            return str;
        }
    }
}
