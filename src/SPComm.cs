using System;
using System.Windows.Forms;
using System.IO.Ports;

namespace Bluetooth
{
    public class SPComm
    {
        private SerialPort serialPort1;
        public int AvailableSerialPortNumber;
        public bool bOnOff;
        public byte[] rcvbuffer;                 //receive buffer
        public int rcv_inpointer;               //current write pointer
        public int rcv_outpointer;            //current read pointer
        public string[] AvailableSerialPort;//Array str to keep the Available Serial Port
        public string PortName;
        public string BaudRate;
        public string DataBits;
        public string StopBits;
        public string Parity;
        public string Status;

        public SPComm()
        {
            this.serialPort1 = new SerialPort();

            // Attach a method to be called when there
            // is data waiting in the port's buffer
            this.serialPort1.DataReceived +=
                new SerialDataReceivedEventHandler(serialPort1_DataReceived);
            AvailableSerialPort = new string[32];
            SPComm_Init();

        }

        public void SPComm_Init()
        {
            AvailableSerialPortNumber = 0;             //extract the available Serial Port

            // Each port is found by opening and closing it. A port that does not exist or is held
            // by another program throws on Open and is skipped by the empty catch.
            for (int i = 1; i <= 32; i++)   //try all serial port from 1 to 32
            {
                try
                {
                    serialPort1.PortName = "COM" + i.ToString();     //set serial port
                    serialPort1.Open();      // open serial port
                    if (serialPort1.IsOpen)   // open successfully
                    {
                        serialPort1.Close();
                        //add into the array
                        AvailableSerialPort[AvailableSerialPortNumber] = serialPort1.PortName;
                        //increase element by 1
                        AvailableSerialPortNumber++;
                    }
                }
                catch { ;}
            }
            // The receive buffer and both pointers are reset only after probing, so bytes from a
            // previous session are dropped.
            bOnOff = false;
            rcvbuffer = new byte[4096];
            rcv_inpointer = rcv_outpointer = 0;
        }

        public void add()
        {
            byte[] d;
            // Only the bytes already counted by BytesToRead are read, so this call takes what is
            // waiting and returns without blocking for more. No more is read than the ring has room
            // for, so unread bytes are never overwritten; the rest waits in the port for a later call.
            // With nothing to read no Read is made: Mono's Read of 0 bytes waits for input.
            int numReceiveBytes = Math.Min(serialPort1.BytesToRead, (rcv_outpointer - rcv_inpointer + 4095) % 4096);
            if (numReceiveBytes == 0) return;
            d = new byte[numReceiveBytes];
            numReceiveBytes = serialPort1.Read(d, 0, numReceiveBytes);
            for (int i = 0; i < numReceiveBytes; i++)
            {
                // The buffer is a ring of 4096 bytes, of which 4095 hold data at most. The write
                // pointer wraps to 0 after index 4095, so it always stays inside the array.
                rcvbuffer[rcv_inpointer] = d[i];
                rcv_inpointer++;
                if (rcv_inpointer >= 4096) rcv_inpointer = 0;
            }
        }

        public int Get()
        {
            byte temp;
            // Equal pointers mean the buffer is empty. A returned value of 0 to 255 is a byte and
            // -1 means nothing is waiting, so callers must test for -1 before casting to byte.
            if (rcv_outpointer != rcv_inpointer)
            {
                temp = rcvbuffer[rcv_outpointer];
                rcv_outpointer++;
                if (rcv_outpointer >= 4096)
                {
                    rcv_outpointer = 0;
                }
                return temp;
            }
            else
                return -1;
        }

        private void SPComm_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// SerialPort raises DataReceived on a secondary thread, not the UI thread, so add() runs
        /// there.
        /// </summary>
        private void serialPort1_DataReceived(object sender,
                SerialDataReceivedEventArgs e)
        {
            add();

        }
 
        public void SendMessage(string str)
        {
            if(!bOnOff)     MessageBox.Show("请先打开串行端口", "通信错误", MessageBoxButtons.OK, MessageBoxIcon.Error  );
            else    serialPort1.WriteLine(str);
        }

        public bool SendData(byte[] data, int length)
        {
            if(!bOnOff)
            {
                MessageBox.Show("请先打开串行端口", "通信错误", MessageBoxButtons.OK, MessageBoxIcon.Error );
                return false;
            }
            else
            {
                serialPort1.Write(data, 0, length);
                return true;
            }
        }

        public string GetAvailableSerialPortName(int index)
        {
            return AvailableSerialPort[index];
        }

        //set the serial port property
        public void SetupSerialPort(string portname, bool onoff)
        {
            // PortName cannot be changed while the port is open, so the port is closed first.
            if(serialPort1.IsOpen)  serialPort1.Close();
            serialPort1.PortName = portname;

            try
            {
                if (onoff)
                {
                    serialPort1.Open();
                    bOnOff = true;
                    Status = "Opened";
                }
                else
                {
                    bOnOff = false;
                    Status = "Closed";
                }
            }
            catch { bOnOff = false; Status = "Closed"; MessageBox.Show( "设置串口参数错误" ); ;}
            
            // These fields are read back from the port even when Open failed, so they show the
            // port's current settings.
            PortName = serialPort1.PortName;
            BaudRate = serialPort1.BaudRate.ToString();
            DataBits = serialPort1.DataBits.ToString();
            Parity = serialPort1.Parity.ToString().ToUpper();
            // Any stop-bit setting other than One is reported as "2".
            if (serialPort1.StopBits.ToString() == "One") StopBits = "1";
            else StopBits = "2";
        }

        /// <summary>
        /// Returns null on success, or a message naming the argument or port that failed. The
        /// fields above are stored before any check.
        /// </summary>
        public string SetupSerialPort(string portname, int baudrate, int databits, string parity, string stopbits)
        {
            if (serialPort1.IsOpen) serialPort1.Close();
            PortName = portname;
            BaudRate = baudrate.ToString();
            DataBits = databits.ToString();
            Parity = parity;
            StopBits = stopbits;
            // Status and bOnOff stay closed if a parity or stop-bit check or Open fails below.
            Status = "Closed";
            bOnOff = false;
            serialPort1.PortName = portname;
            serialPort1.BaudRate = baudrate;
            serialPort1.DataBits = databits;
            // Parity must be given in upper case, matching what the other overload writes into
            // Parity.
            switch (parity)
            {
                case "NONE":
                    serialPort1.Parity = System.IO.Ports.Parity.None;
                    break;
                case "ODD":
                    serialPort1.Parity = System.IO.Ports.Parity.Odd;
                    break;
                case "EVEN":
                    serialPort1.Parity = System.IO.Ports.Parity.Even;
                    break;
                default:
                    return "参数Parity错误";
            }
            if (stopbits == "1")
                serialPort1.StopBits = System.IO.Ports.StopBits.One;
            else if (StopBits == "2")
                serialPort1.StopBits = System.IO.Ports.StopBits.Two;
            else
                return "参数StopBits错误";
            try
            {
                serialPort1.Open();
                bOnOff = true;
            }
            catch
            {
                return "无法设置串口" + serialPort1.PortName;
            }
            Status = "Opened";
            return null;
        }
    }
}
