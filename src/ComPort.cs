/*
 * Wraps a System.IO.Ports.SerialPort for one named port. Init creates the port object and stores
 * the name, and Open applies fixed settings (115200 baud, 8 data bits, no parity, one stop bit, no
 * handshake, 50 ms timeouts) and opens it. The read and send methods act only while the port is
 * open. Init must run before any other member, since all of them except Close use _serialPort
 * without a null check.
 */
using System;
using System.IO.Ports;
using System.Text;

namespace ZenvoLix
{
    internal class ComPort
    {
        #region "variables"

        private SerialPort _serialPort;

        string _com_port;
        #endregion
        public void Init(string com)
        {                                        
            _serialPort = new SerialPort();
            _com_port = com;
        }

        public string ReadPort()
        {
            string str = "";
            if (_serialPort.IsOpen)
            {
                // The buffer has one spare byte beyond what Read may fill, and count limits the
                // decode so only the bytes actually received become ASCII text.
                byte[] buffer = new byte[_serialPort.ReadBufferSize+1];
                // A timeout means nothing arrived within the ReadTimeout that Open sets, and it
                // leaves str empty. Callers therefore get "" both for a closed port and for
                // silence.
                try
                {
                    int count = _serialPort.Read(buffer, 0, _serialPort.ReadBufferSize);
                    str = Encoding.ASCII.GetString(buffer, 0, count);
                }
                catch (System.TimeoutException)
                {
                    
                }
            }
            
            return str;
        }

        /// <summary>
        /// Returns null when the port is closed, an empty array on timeout, and otherwise an array
        /// trimmed to exactly the bytes read.
        /// </summary>
        public byte[] ReadPortb()
        {
            byte[] buffer = null;
            if (_serialPort.IsOpen)
            {
                buffer = new byte[_serialPort.ReadBufferSize + 1];
                try
                {
                    int count = _serialPort.Read(buffer, 0, _serialPort.ReadBufferSize);
                    Array.Resize<byte>(ref buffer, count);
                }
                catch (System.TimeoutException)
                {
                    Array.Resize<byte>(ref buffer, 0);
                }
            }

            return buffer;        
        }
        public void Open()
        {
            // Closing first is required because SerialPort rejects a PortName change while the
            // port is open.
            if (_serialPort.IsOpen)
            {
                Close();
            }
            try
            {
                _serialPort.PortName = _com_port;                               
                _serialPort.BaudRate = 115200;
                _serialPort.Parity = Parity.None;
                _serialPort.DataBits = 8;
                _serialPort.StopBits = StopBits.One;
                _serialPort.Handshake = Handshake.None;
                _serialPort.ReadTimeout = 50;
                _serialPort.WriteTimeout = 50;
                // Every failure to open is swallowed here, so callers must check IsOpen afterward
                // to learn whether opening worked.
                _serialPort.Open();
            }
            catch (System.IO.IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception)
            {

            }
        }

        public void Close()
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                _serialPort.Close();
            }
        }

        public void Send(string data)
        {
            if (_serialPort.IsOpen)
            {
                // Write(string) encodes the text with the port's Encoding, which is ASCII by
                // default.
                _serialPort.Write(data);
            }
        }

        public void Send2(byte[] data)
        {
            if (_serialPort.IsOpen)
            {
                _serialPort.Write(data, 0, data.Length);
            }
        }

        public bool IsOpen()
        {
            return _serialPort.IsOpen;
        }

    }
}
