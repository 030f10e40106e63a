/*
 * Wraps a System.IO.Ports.SerialPort opened as 8 data bits, no parity, one stop bit and no
 * handshake, and exposes it through send methods and two events. Incoming bytes are read on the
 * port's event thread and passed on through DataReceived, while read failures and hardware error
 * notices become Error messages. One lock guards the current port and a failed flag. Handlers
 * compare their sender with the current port, so a port that was replaced or closed cannot raise
 * events. A read or probe failure marks the connection failed, which makes IsOpen report false
 * until the next Open.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;

namespace TallaNor.Services
{
    /// <summary>
    /// Each instance carries one chunk of received bytes, trimmed to the count actually read.
    /// </summary>
    public sealed class SerialDataEventArgs : EventArgs
    {
        public SerialDataEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }

    public sealed class SerialErrorEventArgs : EventArgs
    {
        public SerialErrorEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public sealed class SerialTerminal : IDisposable
    {
        private readonly object _syncRoot = new object();
        private SerialPort _serialPort;
        /// <summary>
        /// Set when IO on the current port fails; it suppresses DataReceived events and makes
        /// IsOpen false, and only Open clears it.
        /// </summary>
        private bool _connectionFailed;

        public event EventHandler<SerialDataEventArgs> DataReceived;
        public event EventHandler<SerialErrorEventArgs> Error;

        public bool IsOpen
        {
            get
            {
                lock (_syncRoot)
                {
                    if (_serialPort == null || _connectionFailed || !_serialPort.IsOpen)
                        return false;

                    try
                    {
                        // A powered USB serial port can disappear without SerialPort.IsOpen
                        // changing. Touch the IO layer so sends do not fail only later.
                        int ignored = _serialPort.BytesToRead;
                        return true;
                    }
                    catch (Exception exception) when (exception is IOException ||
                                                      exception is InvalidOperationException ||
                                                      exception is UnauthorizedAccessException)
                    {
                        // The failure is remembered, so later IsOpen calls return false without
                        // touching the port again.
                        _connectionFailed = true;
                        return false;
                    }
                }
            }
        }

        public string PortName
        {
            get
            {
                lock (_syncRoot)
                    return _serialPort == null ? null : _serialPort.PortName;
            }
        }

        public void Open(string portName, int baudRate, bool dtrEnable, bool rtsEnable)
        {
            if (string.IsNullOrWhiteSpace(portName))
                throw new ArgumentException("请选择串口。", "portName");
            if (baudRate <= 0)
                throw new ArgumentOutOfRangeException("baudRate", "波特率必须大于 0。");

            // Any previous port is released first, so one instance owns at most one port.
            Close();

            SerialPort port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                DtrEnable = dtrEnable,
                RtsEnable = rtsEnable,
                ReadTimeout = 500,
                WriteTimeout = 1000,
                ReadBufferSize = 8192,
                WriteBufferSize = 4096
            };

            port.DataReceived += Port_DataReceived;
            port.ErrorReceived += Port_ErrorReceived;

            try
            {
                // The port becomes current before Open, so events raised as soon as it opens pass
                // the ReferenceEquals checks in the handlers.
                lock (_syncRoot)
                {
                    _serialPort = port;
                    _connectionFailed = false;
                }

                port.Open();
            }
            catch
            {
                lock (_syncRoot)
                {
                    // The field is cleared only if no other Open or Close has replaced it in the
                    // meantime.
                    if (ReferenceEquals(_serialPort, port))
                        _serialPort = null;
                }

                port.DataReceived -= Port_DataReceived;
                port.ErrorReceived -= Port_ErrorReceived;
                port.Dispose();
                throw;
            }
        }

        public void Close()
        {
            SerialPort port;

            // Detaching under the lock makes the handlers see a different current port at once;
            // the slower Close and Dispose run after the lock is released.
            lock (_syncRoot)
            {
                port = _serialPort;
                _serialPort = null;
            }

            if (port == null)
                return;

            port.DataReceived -= Port_DataReceived;
            port.ErrorReceived -= Port_ErrorReceived;

            try
            {
                if (port.IsOpen)
                    port.Close();
            }
            finally
            {
                port.Dispose();
            }
        }

        public int SendText(string text, Encoding encoding, string lineEnding)
        {
            if (encoding == null)
                throw new ArgumentNullException("encoding");

            // Returns the encoded byte count; for example "AT" with "\r\n" in ASCII sends 4 bytes.
            byte[] data = encoding.GetBytes((text ?? string.Empty) + (lineEnding ?? string.Empty));
            SendBytes(data);
            return data.Length;
        }

        public int SendHex(string text)
        {
            byte[] data = ParseHex(text);
            SendBytes(data);
            return data.Length;
        }

        public void SendBytes(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            SerialPort port;
            lock (_syncRoot)
                port = _serialPort;

            // The open check comes before the empty-data check, so sending nothing on a closed
            // port still throws.
            if (port == null || !port.IsOpen)
                throw new InvalidOperationException("串口尚未打开。");

            if (data.Length == 0)
                return;

            // Runs outside the lock and can block up to the 1000 ms WriteTimeout, which then
            // surfaces to the caller as TimeoutException.
            port.Write(data, 0, data.Length);
        }

        public static byte[] ParseHex(string text)
        {
            string value = (text ?? string.Empty).Trim();
            if (value.Length == 0)
                return new byte[0];

            // Removes every 0x prefix, ignoring case, then splits on runs of whitespace, commas,
            // semicolons, colons or hyphens.
            value = Regex.Replace(value, "(?i)0x", string.Empty);
            string[] tokens = Regex.Split(value, "[\\s,;:\\-]+");
            List<string> normalized = new List<string>();

            for (int index = 0; index < tokens.Length; index++)
            {
                if (tokens[index].Length == 0)
                    continue;

                // Separated input must be two-digit tokens; only a single unseparated token of
                // even length is split into pairs. "AA 55 01", "0xAA,0x55" and "AA5501" work,
                // while "AA 5501" throws, and so does "AA5501," because its trailing separator
                // adds an empty token.
                if (tokens[index].Length == 2)
                    normalized.Add(tokens[index]);
                else if (tokens.Length == 1 && tokens[index].Length % 2 == 0)
                {
                    for (int start = 0; start < tokens[index].Length; start += 2)
                        normalized.Add(tokens[index].Substring(start, 2));
                }
                else
                {
                    throw new FormatException("HEX 数据必须由两位十六进制字节组成，例如：AA 55 01。");
                }
            }

            byte[] result = new byte[normalized.Count];
            for (int index = 0; index < normalized.Count; index++)
            {
                byte parsed;
                // Two characters can still be non-hex, such as "ZZ", which fails here.
                if (!byte.TryParse(normalized[index], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed))
                    throw new FormatException("无效的 HEX 字节：" + normalized[index]);
                result[index] = parsed;
            }

            return result;
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort port = sender as SerialPort;
            if (port == null)
                return;

            try
            {
                // Runs on a thread owned by SerialPort and reads until the reported count is
                // filled or Read returns nothing.
                int available = port.BytesToRead;
                if (available <= 0)
                    return;

                byte[] buffer = new byte[available];
                int offset = 0;

                while (offset < buffer.Length)
                {
                    int read = port.Read(buffer, offset, buffer.Length - offset);
                    if (read <= 0)
                        break;

                    offset += read;
                }

                if (offset == 0)
                    return;

                if (offset != buffer.Length)
                {
                    byte[] trimmed = new byte[offset];
                    Buffer.BlockCopy(buffer, 0, trimmed, 0, offset);
                    buffer = trimmed;
                }

                lock (_syncRoot)
                {
                    // Data from a replaced port, or after a failure, is discarded.
                    if (!ReferenceEquals(port, _serialPort) || _connectionFailed)
                        return;

                    EventHandler<SerialDataEventArgs> handler = DataReceived;
                    // Subscribers run while the lock is held, so Close, IsOpen and SendBytes on
                    // other threads wait until they return.
                    if (handler != null)
                        handler(this, new SerialDataEventArgs(buffer));
                }
            }
            catch (Exception exception)
            {
                lock (_syncRoot)
                {
                    if (!ReferenceEquals(port, _serialPort))
                        return;

                    // Only IO-level exceptions mark the connection failed; others, such as a read
                    // timeout, are reported, and reading continues on the next event.
                    if (exception is IOException || exception is InvalidOperationException ||
                        exception is UnauthorizedAccessException)
                    {
                        _connectionFailed = true;
                    }

                    RaiseError("串口接收失败：" + exception.Message);
                }
            }
        }

        private void Port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            lock (_syncRoot)
            {
                if (!ReferenceEquals(sender, _serialPort))
                    return;

                // EventType names the SerialError kind, such as Frame or Overrun.
                RaiseError("串口硬件错误：" + e.EventType);
            }
        }

        /// <summary>
        /// Both callers hold _syncRoot, so Error subscribers also run under the lock.
        /// </summary>
        private void RaiseError(string message)
        {
            EventHandler<SerialErrorEventArgs> handler = Error;
            if (handler != null)
                handler(this, new SerialErrorEventArgs(message));
        }

        public void Dispose()
        {
            // Calling Dispose twice is harmless, since the second Close finds no port.
            Close();
        }
    }
}
