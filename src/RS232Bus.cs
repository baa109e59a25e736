/*
 * Shares one serial-port wrapper per key made of port, baud and framing, opened and closed by
 * reference counting so several users can hold the same port. GetInstance builds the key from the
 * connection string's first three comma fields. Connect opens the port from those fields on first
 * use, and the last matching DisConnect closes it. Received bytes and failed sends both reach
 * subscribers through finishHandler, tagged with an RS232CmdState. One static lock guards the
 * registry and every instance's counters.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace DeviceBus
{
    public delegate void OnRS232BusFinished(byte[] data, RS232CmdState state);
    public class RS232Bus
    {
        /// <summary>
        /// Keyed by the first three comma fields, e.g. "COM3,9600,8N1", so strings that differ only
        /// after the third comma share one instance and keep the first string's settings.
        /// </summary>
        private static Dictionary<string, RS232Bus> instances = new Dictionary<string,RS232Bus>();
        private static readonly Object lockobj = new Object();
        //格式为COM3,9600,8N1
        private string connectString;

        /// <summary>
        /// Number of users holding the connection; it rises on every Connect, even a failed one,
        /// and only the DisConnect made at a count of 1 closes the port.
        /// </summary>
        private int connectInstances = 0;
        private SerialPort SerialPort;
        public event OnRS232BusFinished finishHandler;

        /// <summary>
        /// Counts Reconnect requests since the last real reconnect, so the port is cycled once per
        /// round of users rather than once per caller.
        /// </summary>
        private int reconnectInstances = 0;

        public static RS232Bus GetInstance(string connectstr)
        {
            string[] param = connectstr.Split(',');
            //毫无疑问串口作为一种非常特别的资源要做成全局唯一的
            //因为串口会是一个被频繁锁定的资源，如果加锁的话，那么会导致
            //相同串口只能有一类command在运行，不同串口间的操作没有影响
            lock (lockobj)
            {
                if (instances.ContainsKey(param[0] + "," + param[1] + "," + param[2]))
                    return instances[param[0] + "," + param[1] + "," + param[2]];
                else
                {
                    RS232Bus r = new RS232Bus();
                    r.connectString = connectstr;
                    instances.Add(param[0] + "," + param[1] + "," + param[2], r);
                    return r;
                }
            }
        }

        /// <summary>
        /// The receive handler is attached once here, so it stays attached across later Close and
        /// Open calls on the same SerialPort.
        /// </summary>
        public RS232Bus()
        {
            SerialPort = new SerialPort();
            SerialPort.DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);
        }

        public bool Connect()
        {
            lock (lockobj)
            {
                // Also entered while users are counted but the port has closed, so a later Connect
                // retries the open.
                if (connectInstances == 0 || !SerialPort.IsOpen)
                {
                    bool flag = true;
                    if (!SerialPort.IsOpen)
                    {
                        try
                        {
                            // For "COM3,9600,8N1": baud 9600, data bits "8", parity 'N', stop bits
                            // "1"; "8E1.5" gives even parity and 1.5 stop bits. A field that fails
                            // to parse leaves 0.
                            string[] param = connectString.Split(',');
                            int temp;
                            Int32.TryParse(param[1], out temp);
                            SerialPort.BaudRate = temp;
                            Int32.TryParse(param[2].Substring(0, 1), out temp);
                            SerialPort.DataBits = temp;
                            double stopBits;
                            Double.TryParse(param[2].Substring(2), out stopBits);
                            switch (stopBits)
                            {
                                case 0: SerialPort.StopBits = StopBits.None; break;
                                case 1: SerialPort.StopBits = StopBits.One; break;
                                case 2: SerialPort.StopBits = StopBits.Two; break;
                                case 1.5: SerialPort.StopBits = StopBits.OnePointFive; break;
                                default: break;
                            }
                            SerialPort.PortName = param[0];
                            switch (param[2][1])
                            {
                                case 'E': SerialPort.Parity = Parity.Even; break;
                                case 'M': SerialPort.Parity = Parity.Mark; break;
                                case 'N': SerialPort.Parity = Parity.None; break;
                                case 'O': SerialPort.Parity = Parity.Odd; break;
                                case 'S': SerialPort.Parity = Parity.Space; break;
                                default: break;
                            }
                            SerialPort.Open();
                        }
                        catch (Exception)
                        {
                            flag = false;
                        }
                    }
                    connectInstances++;
                    return flag;
                }
                else
                    connectInstances++;
            }
            return true;
        }

        public bool DisConnect()
        {
            bool flag = true;
            lock (lockobj)
            {
                if (connectInstances == 1)
                {
                    if (SerialPort.IsOpen)
                    {
                        try
                        {
                            SerialPort.Close();
                        }
                        catch (Exception)
                        {
                            flag = false;
                        }
                    }
                }
                connectInstances--;
            }
            return flag;
        }

        /// <summary>
        /// Reports the user count, not whether the port is actually open.
        /// </summary>
        public bool isConnected()
        {
            lock (lockobj)
            {
                if (connectInstances > 0)
                    return true;
            }
            return false;
        }

        public bool Reconnect()
        {
            bool flag = true;
            lock (lockobj)
            {
                // With two users, the first two calls only raise the count to 2 and return true;
                // the third finds it no longer below 2, actually reopens and resets the count.
                if (reconnectInstances < connectInstances)
                    reconnectInstances++;
                else if (!SerialPort.IsOpen)
                {
                    // Connect opens the port and adds a user count, so a user already counted is
                    // taken off first.
                    if (connectInstances > 0)
                        connectInstances--;
                    flag = Connect();
                    reconnectInstances = 0;
                }
                else
                {
                    try
                    {
                        SerialPort.Close();
                        SerialPort.Open();
                    }
                    catch (Exception)
                    {
                        flag = false;
                    }
                    reconnectInstances = 0;
                }
            }
            return flag;
        }

        private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int num = SerialPort.BytesToRead;
            byte[] buffer = new byte[num];
            // Read can return fewer bytes than BytesToRead reported, so the buffer is trimmed to
            // the count actually read before it is passed on.
            num = SerialPort.Read(buffer, 0, num);
            Array.Resize(ref buffer, num);
            OnReceived(buffer, RS232CmdState.Received);
        }

        public void OnReceived(byte[] data, RS232CmdState state)
        {
            // Copying the delegate first means a subscriber removed on another thread between the
            // check and the call cannot cause a null invocation.
            OnRS232BusFinished handler = finishHandler;
            if (handler != null)
            {
                handler(data, state);
            }
        }

        public void Send(byte[] data)
        {
            try
            {
                SerialPort.Write(data, 0, data.Length);
            }
            catch (Exception)
            {
                // Write errors are not thrown to the caller; they come back through the event
                // carrying the bytes that were to be sent.
                OnReceived(data, RS232CmdState.SendFailed);
            }

        }

        /// <summary>
        /// Hex without separators: { 0x0A, 0xFF } gives "0AFF".
        /// </summary>
        public static string byte2str(byte[] data)
        {
            string str = "";
            for (int i = 0; i < data.Length; i++)
            {
                str += data[i].ToString("X2");
            }
            return str;
        }
    }
}
