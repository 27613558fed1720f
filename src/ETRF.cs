using System;
using System.IO.Ports;
using System.Threading;

namespace BrateRio
{
    /// <summary>
    /// Talks to the PLC in STX/ETX frames and to the RF reader through RfReaderController;
    /// returnString holds only the latest PLC reply or "-2,&lt;message&gt;".
    /// </summary>
    public class ETRF : IETRF
    {
        private const int STX = 2;
        private const int ETX = 3;

        private SerialPort PlcPortControl = new SerialPort();
        private RfReaderController rfReader = null;
        private AutoResetEvent rfAnswered = new AutoResetEvent(false);
        private string rfResult = "";
        private string returnString = "";
        private int hWnd = 0;

        //PLC 와 RF 포트 오픈
        public void InitValue(string p_Port, String rf_Port)
        {
            PlcPortControl.BaudRate = 9600;
            PlcPortControl.Parity = Parity.None;
            PlcPortControl.StopBits = StopBits.One;
            PlcPortControl.DataBits = 8;
            PlcPortControl.ReadTimeout = 200;
            PlcPortControl.WriteTimeout = 200;
            PlcPortControl.DataReceived += new SerialDataReceivedEventHandler(PlcDataReceivedHandler);

            try
            {
                PlcPortControl.PortName = p_Port;
                PlcPortControl.Open();
            }
            catch (Exception exc)
            {
                returnString = "-2," + exc.Message;
            }

            rfReader = new RfReaderController(rf_Port);
            rfReader.Event += new EventDelegate(RfEventHandler);
            rfReader.RFinitPort();
        }

        public void SendLiveCheck()
        {
            SendPlc("Live_Check");
        }

        public void PrintReSet()
        {
            SendPlc("Print_ReSet");
        }

        public void CardOut()
        {
            SendPlc("Card_Out");
        }

        public string getReturnString()
        {
            return returnString;
        }

        public void _setHWND(int ihWnd)
        {
            hWnd = ihWnd;
        }

        public int _getHWND()
        {
            return hWnd;
        }

        //카드 쓰기 후 인쇄
        public string PrintCmd(string PrintText1, string PrintText2, string PrintText3, string wb_Text, bool rewriteble)
        {
            if (String.IsNullOrWhiteSpace(wb_Text))
            {
                return "-1" + "," + "wb_empty";
            }

            // wb_Text is read as two-digit decimal pairs, not hex: "1403" gives bytes 14 and 3,
            // and an odd last character is dropped.
            byte[] data = new byte[wb_Text.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)int.Parse(wb_Text.Substring(i * 2, 2));
            }
            rfReader.sCardTime(data);

            // Clears any signal left by an earlier or stray reader answer, so the wait below takes
            // only this job's answer.
            rfAnswered.Reset();
            rfReader.RFtimer.Start();
            while (!rfAnswered.WaitOne(2000))
            {
                rfReader.RFtimer.Start();
            }

            string result = rfResult;
            // Success looks like "1,<16 hex UID digits>,..."; any other answer is returned as is
            // and nothing is printed.
            if (!result.StartsWith("1,"))
            {
                return result;
            }

            if (!rewriteble) // 只寫一次: 쓴 블락 모두 Lock
            {
                string uidHex = result.Split(',')[1];
                byte[] uid = new byte[8];
                for (int i = 0; i < uid.Length; i++)
                {
                    uid[i] = Convert.ToByte(uidHex.Substring(i * 2, 2), 16);
                }

                // Locks blocks 1 through 2 + bytes/4, so 12 bytes lock blocks 1 to 5. Each lock
                // answer is awaited up to 2 s and its result is not checked.
                for (int block = 1; block <= 2 + data.Length / 4; block++)
                {
                    rfAnswered.Reset();
                    rfReader.CallRFWriteLock(uid, block);
                    rfAnswered.WaitOne(2000);
                }
            }

            SendPlc("Print_Cmd," + PrintText1 + "," + PrintText2 + "," + PrintText3);
            return result;
        }

        public void ClosePort()
        {
            try
            {
                if (PlcPortControl.IsOpen)
                {
                    PlcPortControl.Close();
                }
            }
            catch (Exception exc)
            {
                returnString = "-2," + exc.Message;
            }
            rfReader.ClosePort();
        }

        private void SendPlc(string command)
        {
            try
            {
                PlcPortControl.Write((char)STX + command + (char)ETX);
            }
            catch (Exception exc)
            {
                returnString = "-2," + exc.Message;
            }
        }

        //PLC 응답 처리
        private void PlcDataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // ReadTo drops the ETX and TrimStart drops the STX; a reply not complete within
                // the 200 ms ReadTimeout is stored as "-2,<message>".
                returnString = PlcPortControl.ReadTo(((char)ETX).ToString()).TrimStart((char)STX);
            }
            catch (Exception exc)
            {
                returnString = "-2," + exc.Message;
            }
        }

        private void RfEventHandler(string str)
        {
            // rfResult must be set before Set, so the woken PrintCmd reads this answer.
            rfResult = str;
            rfAnswered.Set();
        }
    }
}
