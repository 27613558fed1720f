/*
 * Talks to a card reader over a serial port. Each command is a byte frame whose first byte counts
 * the bytes after it and whose last two bytes are a CRC-16, low byte first. Replies are gathered
 * in SerialBuff and told apart by their length and leading bytes. A 14-byte serial reply starts a
 * chain: the DataReceived handler sends a read, checks the card's bytes against values derived
 * from the serial, then sends writes, and each 5-byte write acknowledgement may trigger the next
 * write until CardDateTime is empty or WriteCnt reaches 8. Outcomes reach subscribers through
 * Event as comma-separated strings: "1,serial,count" on success, "-1,..." for card failures and
 * "-2,..." for reader trouble. The handler and the commands share Serial, WriteCnt, RFrdCnt,
 * cardUseCountValue, ptMode and the two byte queues, and RFinitPort must succeed before any
 * command is written.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Timers;

namespace BrateRio
{
    /// <summary>
    /// Event is raised from the serial port's DataReceived callback and from the
    /// System.Timers.Timer Elapsed callback, and both run on worker threads, so a Windows Forms
    /// subscriber must marshal to the UI thread before touching controls.
    /// </summary>
    delegate void EventDelegate(string str);

    class RfReaderController
    {
        private delegate void RFtimerEventFiredDelegate();

        private const int STX = 2;
        private const int ETX = 3;

        /// <summary>
        /// Created and configured in RFinitPort and null until then, so a command sent earlier
        /// throws inside its try block; ClosePort checks for null first.
        /// </summary>
        private System.IO.Ports.SerialPort RFPortControl = null;
        /// <summary>
        /// Counts RFtimer expiries since the last reset. RFWork reports a reader fault once the
        /// count passes 2, and the handler resets it on a serial reply or on the 04 00 0E 2C B3
        /// reply.
        /// </summary>
        private int RFrdCnt = 0;
        /// <summary>
        /// The block byte of each write frame is WriteCnt + 1. A serial reply sets it to 0, so the
        /// first write addresses block 1, and each acknowledgement increments it before the next
        /// write, which caps the chain at block 9.
        /// </summary>
        private int WriteCnt = 0;
        public System.Timers.Timer RFtimer;

        private string snNumber;

        /// <summary>
        /// Eight-byte card serial copied from bytes 4 to 11 of the latest 14-byte reply; every
        /// later frame, check value and XOR mask in the chain is built from it.
        /// </summary>
        private byte[] Serial = new byte[8];
        private byte[] WriteByte;
        /// <summary>
        /// Keeps reply bytes across DataReceived events, so a reply that arrives in pieces is
        /// matched only once its full length is present.
        /// </summary>
        private Queue<byte> SerialBuff = new Queue<byte>(8);
        /// <summary>
        /// Payload for the first write frame; CallRFWriteCardData1 dequeues up to two bytes and
        /// pads with zeros when fewer remain.
        /// </summary>
        private Queue<byte> CardInfo;
        /// <summary>
        /// Payload for the follow-up write frames, consumed up to four bytes per block; once it is
        /// empty, the next acknowledgement ends the chain with a success event.
        /// </summary>
        private Queue<byte> CardDateTime;

        private string rfPort = "COM1";
        public string ValidDate = "";
        /// <summary>
        /// Use count read from byte 9 of the 20-byte reply; it becomes the third field of the
        /// success string.
        /// </summary>
        public int cardUseCountValue = 0;

        public event EventDelegate Event;

        public bool isPrint = true;

        public int ptMode = 1; //카드 모드, 1:결제, 2:수거, 3:교통, 4:결제&수거

        public void EventHandler(string str) 
        {
            Event(str);
        }

        /// <summary>
        /// Only stores the port name and prepares the timer; the port is not opened until
        /// RFinitPort runs, and the timer does not run until it is started.
        /// </summary>
        public RfReaderController(string _rfPort) 
        {
            rfPort = _rfPort;
            ValidDate = "1403261230150530163011" + "01";
            CardInfo = new Queue<byte>(2);
            CardDateTime = new Queue<byte>(8);
            WriteByte = new byte[19];
            WriteByte[0] = 0x12; WriteByte[1] = 0x00; WriteByte[2] = 0x21; WriteByte[3] = 0x08;
            RFtimer = new System.Timers.Timer();
            // The interval is in milliseconds; RFtimer_Elapsed stops the timer first, so each
            // start normally leads to a single RFWork call.
            RFtimer.Interval = 100;
            RFtimer.Elapsed += RFtimer_Elapsed;
        }
        

        //RF 이니셜 처리
        public bool RFinitPort()
        {
            // Builds a fresh port at 19200 baud, 8 data bits, no parity, one stop bit and no
            // handshake, then opens it through RFReadOpen; any exception is logged and reported as
            // false.
            RFPortControl = new System.IO.Ports.SerialPort();
            RFPortControl.BaudRate = 19200;
            RFPortControl.Parity = System.IO.Ports.Parity.None;
            RFPortControl.StopBits = System.IO.Ports.StopBits.One;
            RFPortControl.DataBits = 8;
            RFPortControl.Handshake = System.IO.Ports.Handshake.None;
            RFPortControl.DataReceived +=
                new System.IO.Ports.SerialDataReceivedEventHandler(RFDataReceviedHandler);

            try
            {
                if (!RFReadOpen())
                {
                    return false;
                }
                return true;
            }
            catch (Exception exc)
            {
                SaveErrLog(exc.ToString());
                return false;
            }
        }

        //RF 오픈 처리
        private bool RFReadOpen()
        {
            try
            {
                string sPortName = rfPort;

                // An empty port name returns false before the port is touched.
                if (sPortName.Equals(""))
                {
                    return false;
                }

                if (!RFPortControl.IsOpen)
                {
                    RFPortControl.PortName = sPortName;
                    RFPortControl.Open();
                }
                else
                {
                    // An open port is closed first, because SerialPort rejects a change of
                    // PortName while the port is open.
                    RFPortControl.Close();
                    RFPortControl.PortName = sPortName;
                    RFPortControl.Open();
                }

                return true;

            }
            catch (Exception)
            {
                return false;
            }
        }

        public void ClosePort()
        {
            try
            {
                if (RFPortControl != null && RFPortControl.IsOpen)
                {
                    // The handler is detached before Close, so later DataReceived events on this
                    // port no longer call it; a port that was never opened is left alone.
                    RFPortControl.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(RFDataReceviedHandler);
                    RFPortControl.Close();
                }
            }
            catch (Exception exc)
            { }
        }

        #region crc_16

        //ByteArray crc 16
        private long crc_16all(byte[] data_p)
        {
            int i, j;

            // Reflected CRC-16 with polynomial 0x8408, start value 0xFFFF and no final inversion,
            // taken over every byte of data_p. Each byte is XORed into the low end and then
            // shifted out one bit at a time.
            long bit_test = 0x8408;
            long crc_16a = 0xFFFF;
            long dd_data = crc_16a;

            for (i = 0; i < data_p.Length; i++)
            {
                dd_data = dd_data ^ data_p[i];
                for (j = 0; j < 8; j++)
                {
                    // When the bit shifted out is 1, the polynomial is XORed in, and the UInt16
                    // cast keeps the register at 16 bits. Example: a register of 0x0001 becomes
                    // 0x0000 ^ 0x8408 = 0x8408.
                    if ((dd_data & 0x01) > 0)
                        dd_data = (UInt16)((dd_data >> 1) ^ bit_test);
                    else
                        dd_data = dd_data >> 1;
                }
            }
            return dd_data;
        }

        // CRC계산 /ByteArray
        private long crc_16(byte[] data_p)
        {
            int i, j;
            long bit_test = 0x8408;
            long crc_16a = 0xFFFF;

            long dd_data = crc_16a;
            // Stops two bytes short of the end, because the last two slots of every command frame
            // receive this CRC. Example: for a 19-byte write frame it covers bytes 0 to 16, and
            // the result fills bytes 17 and 18.
            for (i = 0; i < data_p.Length - 2; i++)
            {
                dd_data = dd_data ^ data_p[i];
                for (j = 0; j < 8; j++)
                {
                    if ((dd_data & 0x01) > 0)
                        dd_data = (UInt16)((dd_data >> 1) ^ bit_test);
                    else
                        dd_data = dd_data >> 1;
                }
            }
            return dd_data;
        }

        #endregion


        #region RR3036Send
        //리더 통신 검증
        public bool SendRRReader()
        {
            //리더 검증 코드

            byte[] buf = new byte[6];
            // Fixed six-byte probe frame with length byte 0x05; RFWork sends it on each timer
            // expiry. A true return means only that Write did not throw.
            buf[0] = 0x05;
            buf[1] = 0x00;
            buf[2] = 0x01;
            buf[3] = 0x06;
            buf[4] = 0x98;
            buf[5] = 0x11;

            try
            {
                RFPortControl.Write(buf, 0, buf.Length);
                return true;
            }
            catch (Exception exc)
            {
                return false;
            }
        }

        public void sCardInfo(byte[] data)
        {
            // Replaces the previous contents rather than appending, so whatever was set last
            // before a card is read is what the first write uses.
            CardInfo.Clear();
            foreach (byte i in data)
                CardInfo.Enqueue(i);
        }

        public void sCardTime(byte[] data)
        {
            // Same replace rule for the payload that CallRFWriteCardData2 spreads over later
            // blocks; collect mode clears it so that the collect write is the last one.
            CardDateTime.Clear();
            foreach (byte i in data)
                CardDateTime.Enqueue(i);
        }

        #endregion

        //카드리더 비동기 결과 처리
        private void RFDataReceviedHandler(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            try
            {
                // Any incoming data stops the probe timer, so a reader that answers keeps RFWork
                // from counting another expiry.
                RFtimer.Stop();
                // The pause lets more of the reply reach the driver buffer before BytesToRead is
                // sampled; frames that still arrive split are reassembled through SerialBuff.
                System.Threading.Thread.Sleep(50);

                int RBuf = 0;

                RBuf = RFPortControl.BytesToRead;
                Byte[] bBuf = new Byte[RBuf];
                RFPortControl.Read(bBuf, 0, RBuf);

                for (int i = 0; i < bBuf.Length; i++)
                {
                    SerialBuff.Enqueue(bBuf[i]);
                }

                Byte[] Readbite = SerialBuff.ToArray();

                //5바이트 응답 일때
                if (SerialBuff.Count == 5)
                {
                    // This exact reply clears the serial string and the probe counter before
                    // rf_fail is reported.
                    if (Readbite[0] == 0x04 & Readbite[1] == 0x00 & Readbite[2] == 0x0E & Readbite[3] == 0x2C & Readbite[4] == 0xB3)
                    {
                        // 11/12/13 에러
                        snNumber = "";
                        RFrdCnt = 0;

                        Event("-1" + "," + "rf_fail");

                        SerialBuff.Clear();

                        return;
                    }

                    // Write acknowledgement. While CardDateTime has bytes and WriteCnt is below 8,
                    // WriteCnt is incremented before the call, so the next frame addresses block
                    // WriteCnt + 1; otherwise "1,serial,count" is raised. After a collect write
                    // the queue is empty, so success follows at once.
                    if (Readbite[0] == 4 & Readbite[1] == 0 & Readbite[2] == 0 & Readbite[3] == 0x52 & Readbite[4] == 0x5a) //연속 쓰기 Response = 수거 포함
                    {
                        SerialBuff.Clear();

                        if (CardDateTime.Count > 0 && WriteCnt < 8)
                            CallRFWriteCardData2(Serial, ++WriteCnt, CardDateTime);
                        else
                            Event("1" + "," + snNumber + "," + cardUseCountValue.ToString());

                        return;
                    }

                    // Only three bytes are compared here, so any five-byte reply starting 04 00 0A
                    // reports rf_fail. A five-byte reply that matches no pattern is left to the
                    // cleanup at the end of the handler.
                    if (Readbite[0] == 0x04 & Readbite[1] == 0x00 & Readbite[2] == 0x0A) //Timeout 5->여러장 대기
                    {
                        SerialBuff.Clear();

                        Event("-1" + "," + "rf_fail");

                        return;
                    }
                }

                //6바이트 응답일때
                else if (SerialBuff.Count == 6)
                {
                    if (Readbite[0] == 0x05 & Readbite[1] == 0x00 & Readbite[2] == 0x0F & Readbite[3] == 0x0F)
                    {
                        SerialBuff.Clear();

                        Event("-1" + "," + "rf_fail");

                        return;
                    }
                }

                //14바이트 응답일때
                else if (SerialBuff.Count == 14)
                {
                    // Serial reply. The counters are reset for the new card, bytes 4 to 11 become
                    // Serial, and the read command is sent immediately; the chain continues when
                    // its reply arrives.
                    if (Readbite[0] == 0x0D & Readbite[1] == 0x00 & Readbite[2] == 0x00 & Readbite[3] == 0x00) // Serial Response
                    {
                        SerialBuff.Clear();

                        WriteCnt = 0; RFrdCnt = 0; cardUseCountValue = 0;

                        for (int i = 0; i < 8; i++)
                        {
                            Serial[i] = Readbite[i + 4];
                        }

                        // BitConverter yields dash-separated uppercase hex pairs, and removing the
                        // dashes leaves 16 hex digits; for example, bytes 01 A2 ... become
                        // "01A2...".
                        snNumber = BitConverter.ToString(Serial);
                        snNumber = snNumber.Replace("-", "");

                        CallReadEncrypt(Serial);

                        return;
                    }
                }//16 32A(암호화)
                else if (SerialBuff.Count == 16)
                {
                    if (Readbite[0] == 0x09 & Readbite[1] == 0x00 & Readbite[2] == 0x00) //Response 교통 s 정상
                    {
                        SerialBuff.Clear();
                        // Reply bytes 4 to 7 must equal the four bytes EncryptMJ derives from the
                        // serial; any mismatch raises rf_prefail, and no write is sent.
                        byte[] test = EncryptMJ(Serial);
                        for (int j = 0; j < 4; j++)
                        {
                            if (Readbite[j + 4] != test[j])
                            {
                                Event("-1" + "," + "rf_prefail");
                                return;
                            }
                        }

                        // Once the check passes, the first write goes out with a use count of 0
                        // and WriteCnt 0, which addresses block 1.
                        CallRFWriteCardData1(Serial, WriteCnt, 0, CardInfo);
                    }
                }

                //20바이트 응답일때
                else if (SerialBuff.Count == 20)
                {
                    if (Readbite[0] == 0x13 & Readbite[1] == 0x00 & Readbite[2] == 0x00) //Response 교통권 응답
                    {
                        SerialBuff.Clear();
                        byte[] test = EncryptMJ(Serial);
                        for (int j = 0; j < 4; j++)
                        {
                            if (Readbite[j + 4] != test[j])
                            {
                                Event("-1" + "," + "rf_prefail");
                                return;
                            }
                        }
                        // Byte 9 is the stored use count. Byte 10 must equal the first Encrypt2MJ
                        // byte of that count XORed with Serial[0], the same formula
                        // CallRFWriteCardData1 uses for buf[14].
                        byte[] tmpCode = new byte[1];
                        tmpCode[0] = Readbite[9];
                        test = Encrypt2MJ(tmpCode);
                        cardUseCountValue = tmpCode[0];
                        // Collect mode sends the collect write before the byte-14 and count
                        // checks, so those bytes do not stop it.
                        if (ptMode.Equals(2)) // 수거 완료 1번만 실행
                        {
                            CardDateTime.Clear();
                            CallRFWriteCardData_Collect(Serial);

                            return;
                        }

                        // Outside collect mode, a nonzero byte 14 ends the chain with rf_noreturn.
                        if (Readbite[14] != 0) // 지정되지 않는 충전기 에러
                        {
                            Event("-1" + "," + "rf_noreturn");
                            return;
                        }

                        // Mode 4 sends the same collect write and also switches ptMode to 2, which
                        // stays in effect for later cards until outside code changes it.
                        if (ptMode.Equals(4)) // 결제 & 수거
                        {
                            ptMode = 2; // 수거 모드
                            CardDateTime.Clear();
                            CallRFWriteCardData_Collect(Serial);
                            return;
                        }
                        
                        // A nonzero count needs a matching check byte, while a count of 0 skips
                        // the test. Example: count 3 passes only if byte 10 equals
                        // Encrypt2MJ([3])[0] XOR Serial[0].
                        if (tmpCode[0] != 0)
                        {
                            if ((test[0] ^ Serial[0]) != Readbite[10])
                            {
                                Event("-1" + "," + "rf_fullfail");
                                return;
                            }
                        }

                        // The count byte ranges from 0 to 255. A count of 0 or above 5 is written
                        // as 0, and 5 is refused with rf_fullfail. Example: in mode 1, count 3
                        // writes 4, and a checked count of 200 writes 1.
                        if (tmpCode[0] == 0 || cardUseCountValue < 0 || cardUseCountValue > 5) //교통권정보가 0 or 비정상일때 리셋
                        {
                            cardUseCountValue = 0;
                        }
                        else if (cardUseCountValue == 5) //6회차 예외 초기화
                        {
                            Event("-1" + "," + "rf_fullfail");
                            return;
                        }
                        // Mode 1 writes the count plus one and mode 3 writes it unchanged. Any
                        // other ptMode value reaches no write here, and no event is raised for
                        // that card.
                        if (ptMode.Equals(1))
                            CallRFWriteCardData1(Serial, WriteCnt, cardUseCountValue + 1, CardInfo);
                        else if (ptMode.Equals(3))
                            CallRFWriteCardData1(Serial, WriteCnt, cardUseCountValue, CardInfo); // 교통 정보 확인 카드 쓰기 x
                    }
                }


                // A frame's first byte counts the bytes after it. A buffer longer than that, or
                // longer than 20 bytes, holds a whole frame that no branch used, so it is dropped.
                // Example: a serial reply arriving as 8 then 6 bytes starts with 0x0D; 8 is not
                // above 13, so the bytes wait and the next event sees 14.
                if (SerialBuff.Count > 20 || (SerialBuff.Count > 0 && SerialBuff.Count > Readbite[0])) // 처리 안 된 완전한 응답은 버림
                    SerialBuff.Clear();
            }
            catch (Exception ex)
            {
                // Errors are logged and reported only while the port is open, so exceptions raised
                // after ClosePort produce no event.
                if (RFPortControl.IsOpen)
                {
                    SaveErrLog(ex.ToString());
                    Event("-1" + "," + ex.ToString());
                }
            }
        }

        // 카드 블락 1/4 Lock 
        public bool CallRFWriteLock(Byte[] Serial, int blockNum)
        {
            try
            {
                // 15-byte frame: length 0x0E, three header bytes, the serial in bytes 4 to 11, the
                // block number (truncated to a byte) in byte 12, then the CRC.
                byte[] buf = new byte[15];
                buf[0] = 0x0E;
                buf[1] = 0x00;
                buf[2] = 0x22;
                buf[3] = 0x08;
                for (int i = 0; i < 8; i++)
                {
                    buf[i + 4] = Serial[i];
                }
                buf[12] = (byte)blockNum;

                buf[13] = Convert.ToByte(crc_16(buf) & 0x00FF);
                buf[14] = Convert.ToByte((crc_16(buf) >> 8) & 0x00FF);

                RFPortControl.Write(buf, 0, buf.Length);
                return true;
            }
            catch (Exception exc)
            {
                return false;
            }
        }

        // 시내버스 암호화 생성
        public byte[] EncryptMJ(byte[] serial)
        {
            // 첫 부분 암호화
            byte[] former = new byte[8];
            // The first four serial bytes, padded with four zeros, go through crc_16all. The low
            // CRC byte feeds the first two results and the high byte the last two, each through a
            // fixed mask; the 16- and 20-byte branches compare reply bytes 4 to 7 with this
            // result.
            former[0] = serial[0];
            former[1] = serial[1];
            former[2] = serial[2];
            former[3] = serial[3];
            former[4] = 0x00;
            former[5] = 0x00;
            former[6] = 0x00;
            former[7] = 0x00;

            byte crc1 = Convert.ToByte(crc_16all(former) & 0x00ff);
            byte crc2 = Convert.ToByte((crc_16all(former) >> 8) & 0x00ff);

            byte[] ad = new byte[4];
            ad[0] = Convert.ToByte(crc1 & 0x74);
            ad[1] = Convert.ToByte(crc1 & 0x6f);
            ad[2] = Convert.ToByte(crc2 & 0x00);
            ad[3] = Convert.ToByte(crc2 & 0x05);

            return ad;
        }

        //시내버스 다음 구간 암호화
        public byte[] Encrypt2MJ(byte[] data)
        {
            // Four zero bytes are appended before the CRC, so a one-byte count becomes a five-byte
            // input. The two masked results come from the low and then the high CRC byte.
            byte[] src = new byte[data.Length + 4];
            int i;
            for (i = 0; i < data.Length; i++)
            {
                src[i] = data[i];
            }
            src[i] = 0x00;
            src[i + 1] = 0x00;
            src[i + 2] = 0x00;
            src[i + 3] = 0x00;

            byte crc1 = Convert.ToByte(crc_16all(src) & 0x00ff);
            byte crc2 = Convert.ToByte((crc_16all(src) >> 8) & 0x00ff);

            byte[] srcArr = new byte[2];
            srcArr[0] = Convert.ToByte(crc1 & 0x74);
            srcArr[1] = Convert.ToByte(crc2 & 0x6f);
            return srcArr;
        }


        // 용산버스 암호화 생성
        public byte[] EncryptYP(byte[] serial)
        {

            // 첫 부분 암호화
            byte[] former = new byte[8];
            // Same derivation as EncryptMJ; only the masks applied to each CRC byte differ.
            former[0] = serial[0];
            former[1] = serial[1];
            former[2] = serial[2];
            former[3] = serial[3];
            former[4] = 0x00;
            former[5] = 0x00;
            former[6] = 0x00;
            former[7] = 0x00;

            byte crc1 = Convert.ToByte(crc_16all(former) & 0x00ff);
            byte crc2 = Convert.ToByte((crc_16all(former) >> 8) & 0x00ff);

            byte[] ad = new byte[4];

            ad[0] = Convert.ToByte(crc1 & 0x70);
            ad[1] = Convert.ToByte(crc1 & 0x79);
            ad[2] = Convert.ToByte(crc2 & 0x6e);
            ad[3] = Convert.ToByte(crc2 & 0x67);

            return ad;
        }

        //용산버스 다음 구간 암호화
        public byte[] Encrypt2YP(byte[] data)
        {
            // 용산 버스 영역 암호화 (용산)
            byte[] src = new byte[data.Length + 4];
            int i;

            for (i = 0; i < data.Length; i++)
            {
                src[i] = data[i];
            }

            src[i] = 0x00;
            src[i + 1] = 0x00;
            src[i + 2] = 0x00;
            src[i + 3] = 0x00;

            byte crc1 = Convert.ToByte(crc_16all(src) & 0x00ff);
            byte crc2 = Convert.ToByte((crc_16all(src) >> 8) & 0x00ff);

            byte[] srcArr = new byte[2];
            srcArr[0] = Convert.ToByte(crc1 & 0x70);
            srcArr[1] = Convert.ToByte(crc2 & 0x79);
            return srcArr;
        }


        // 완행버스 암호화 생성
        public byte[] EncryptWH(byte[] serial)
        {

            // 첫 부분 암호화
            byte[] former = new byte[8];
            former[0] = serial[0];
            former[1] = serial[1];
            former[2] = serial[2];
            former[3] = serial[3];
            former[4] = 0x00;
            former[5] = 0x00;
            former[6] = 0x00;
            former[7] = 0x00;

            byte crc1 = Convert.ToByte(crc_16all(former) & 0x00ff);
            byte crc2 = Convert.ToByte((crc_16all(former) >> 8) & 0x00ff);

            byte[] ad = new byte[4];

            ad[0] = Convert.ToByte(crc1 & 0x01);
            ad[1] = Convert.ToByte(crc1 & 0x02);
            ad[2] = Convert.ToByte(crc2 & 0x00);
            ad[3] = Convert.ToByte(crc2 & 0x64);

            return ad;
        }

        //완행버스 다음 구간 암호화
        public byte[] Encrypt2WH(byte[] data)
        {
            // Same derivation as Encrypt2MJ, with its own masks.
            byte[] src = new byte[data.Length + 4];
            int i;
            for (i = 0; i < data.Length; i++)
            {
                src[i] = data[i];
            }

            src[i] = 0x00;
            src[i + 1] = 0x00;
            src[i + 2] = 0x00;
            src[i + 3] = 0x00;

            byte crc1 = Convert.ToByte(crc_16all(src) & 0x00ff);
            byte crc2 = Convert.ToByte((crc_16all(src) >> 8) & 0x00ff);

            byte[] srcArr = new byte[2];
            srcArr[0] = Convert.ToByte(crc1 & 0x64);
            srcArr[1] = Convert.ToByte(crc2 & 0x02);
            return srcArr;
        }


        // 이벤트 버스 암호화 생성
        public byte[] EncryptEV(byte[] serial)
        {

            // 첫 부분 암호화
            byte[] former = new byte[8];
            former[0] = serial[0];
            former[1] = serial[1];
            former[2] = serial[2];
            former[3] = serial[3];
            former[4] = 0x00;
            former[5] = 0x00;
            former[6] = 0x00;
            former[7] = 0x00;

            byte crc1 = Convert.ToByte(crc_16all(former) & 0x00ff);
            byte crc2 = Convert.ToByte((crc_16all(former) >> 8) & 0x00ff);

            byte[] ad = new byte[4];

            ad[0] = Convert.ToByte(crc1 & 0x56);
            ad[1] = Convert.ToByte(crc1 & 0x41);
            ad[2] = Convert.ToByte(crc2 & 0x4c);
            ad[3] = Convert.ToByte(crc2 & 0x59);

            return ad;
        }

        // 이벤트버스 다음 구간 암호화
        public byte[] Encrypt2EV(byte[] data)
        {
            // Same derivation as Encrypt2MJ, with its own masks.
            byte[] src = new byte[data.Length + 4];
            int i;
            for (i = 0; i < data.Length; i++)
            {
                src[i] = data[i];
            }

            src[i] = 0x00;
            src[i + 1] = 0x00;
            src[i + 2] = 0x00;
            src[i + 3] = 0x00;

            byte crc1 = Convert.ToByte(crc_16all(src) & 0x00ff);
            byte crc2 = Convert.ToByte((crc_16all(src) >> 8) & 0x00ff);

            byte[] srcArr = new byte[2];
            srcArr[0] = Convert.ToByte(crc1 & 0x56);
            srcArr[1] = Convert.ToByte(crc2 & 0x41);
            return srcArr;
        }


        // 교통 카드 판독기 명령 생성 교통권 처리
        public bool CallReadEncrypt(Byte[] Serial)
        {

            try
            {
                // 16-byte read frame with length 0x0F and command byte 0x23, the serial in bytes 4
                // to 11, and the CRC over bytes 0 to 13; the handler sends it right after a serial
                // reply.
                byte[] buf = new byte[16];
                buf[0] = 0x0F;
                buf[1] = 0x00;
                buf[2] = 0x23;
                buf[3] = 0x00;
                for (int i = 0; i < 8; i++)
                {
                    buf[i + 4] = Serial[i];
                }
                buf[12] = 0x00;
                buf[13] = (byte)0x03; //교통권

                buf[14] = Convert.ToByte(crc_16(buf) & 0x00ff);
                buf[15] = Convert.ToByte((crc_16(buf) >> 8) & 0x00ff);

                RFPortControl.Write(buf, 0, buf.Length);
                return true;
            }
            catch (Exception exc)
            {
                return false;
            }
        }

        // v1.2 카드 리더 명령 최종구매 교통 용
        public bool CallRFWriteCardData1(Byte[] Serial, int WriteCnt, int cardUseCountValue, Queue<byte> _queue)
        {
            try
            {
                // 19-byte write layout shared by every write sender: length 0x12, header bytes,
                // the serial in bytes 4 to 11, the block byte at 12, four data bytes at 13 to 16,
                // and the CRC at 17 and 18.
                byte[] buf = new byte[19];
                buf[0] = 0x12;
                buf[1] = 0x00;
                buf[2] = 0x21;
                buf[3] = 0x08;
                buf[4] = Serial[0];
                buf[5] = Serial[1];
                buf[6] = Serial[2];
                buf[7] = Serial[3];
                buf[8] = Serial[4];
                buf[9] = Serial[5];
                buf[10] = Serial[6];
                buf[11] = Serial[7];
                buf[12] = (byte)(WriteCnt + 1); // 1/0110 or 2/0000

                byte[] tBuf = new byte[1];
                tBuf[0] = (byte)cardUseCountValue;
                // Byte 13 carries the count unmasked and byte 14 its check value; the 20-byte
                // branch applies the same formula to reply bytes 9 and 10.
                byte[] test = Encrypt2MJ(tBuf);
                buf[13] = tBuf[0];
                buf[14] = (byte)(test[0] ^ Serial[0]);
                //정보 처리


                for (int i = 0; i < 2; i++)
                {
                    // Each CardInfo byte is XORed with Serial[0]. Dequeueing consumes them, so
                    // sCardInfo must be called again before the next card is read.
                    if (_queue.Count > 0)
                        buf[15 + i] = (byte)((_queue.Dequeue()) ^ Serial[0]);
                    else
                        buf[15 + i] = 0x00;
                    //마지막 처리

                }


                buf[17] = Convert.ToByte(crc_16(buf) & 0x00ff);
                buf[18] = Convert.ToByte((crc_16(buf) >> 8) & 0x00ff);
                RFPortControl.Write(buf, 0, buf.Length);
                return true;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString());
                return false;
            }
        }

        // v1.2 카드 리더 명령 취소 & 출구
        public bool CallRFWriteCardData2(Byte[] Serial, int WriteCnt, Queue<byte> _queue)
        {
            try
            {
                byte[] buf = new byte[19];
                buf[0] = 0x12;
                buf[1] = 0x00;
                buf[2] = 0x21;
                buf[3] = 0x08;
                buf[4] = Serial[0];
                buf[5] = Serial[1];
                buf[6] = Serial[2];
                buf[7] = Serial[3];
                buf[8] = Serial[4];
                buf[9] = Serial[5];
                buf[10] = Serial[6];
                buf[11] = Serial[7];
                // The handler passes WriteCnt already incremented, so the first follow-up write
                // addresses block 2.
                buf[12] = (byte)(WriteCnt + 1);

                for (int i = 0; i < 4; i++)
                {
                    // On block 2, byte 13 is fixed at 0x01 and only three queue bytes follow;
                    // later blocks take four. Example: with seven bytes queued, block 2 gets 0x01
                    // plus three bytes, block 3 gets the other four, and the next acknowledgement
                    // reports success.
                    if (WriteCnt == 1 && i == 0)
                        buf[13 + i] = 0x01;
                    else if (_queue.Count > 0)
                        buf[13 + i] = (byte)((_queue.Dequeue()) ^ Serial[0]);
                    else
                        buf[13 + i] = 0x00;
                }

                buf[17] = Convert.ToByte(crc_16(buf) & 0x00ff);
                buf[18] = Convert.ToByte((crc_16(buf) >> 8) & 0x00ff);

                RFPortControl.Write(buf, 0, buf.Length);
                return true;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString());
                return false;
            }
        }

        // 카드 회수 명령
        public bool CallRFWriteCardData_Collect(Byte[] Serial)
        {
            try
            {
                byte[] buf = new byte[19];
                buf[0] = 0x12;
                buf[1] = 0x00;
                buf[2] = 0x21;
                buf[3] = 0x08;
                buf[4] = Serial[0];
                buf[5] = Serial[1];
                buf[6] = Serial[2];
                buf[7] = Serial[3];
                buf[8] = Serial[4];
                buf[9] = Serial[5];
                buf[10] = Serial[6];
                buf[11] = Serial[7];
                // Collect frame: the block byte is 0x02 and all four data bytes are zero; modes 2
                // and 4 send it after clearing CardDateTime.
                buf[12] = (byte)(0x02);//0x00 0x02 = 수거모드 :1110 >1010

                buf[13] = 0x00;
                buf[14] = 0x00;
                buf[15] = 0x00;
                buf[16] = 0x00;

                buf[17] = Convert.ToByte(crc_16(buf) & 0x00ff);
                buf[18] = Convert.ToByte((crc_16(buf) >> 8) & 0x00ff);
                RFPortControl.Write(buf, 0, buf.Length);
                return true;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString());
                return false;
            }
        }


        // 카드 데이터 쓰기
        public bool CallRFWrite(Byte[] Serial, int WriteCnt, String wb_str)
        {
            try
            {
                byte[] buf = new byte[19];
                buf[0] = 0x12;
                buf[1] = 0x00;
                buf[2] = 0x21;
                buf[3] = 0x08;
                buf[4] = Serial[0];
                buf[5] = Serial[1];
                buf[6] = Serial[2];
                buf[7] = Serial[3];
                buf[8] = Serial[4];
                buf[9] = Serial[5];
                buf[10] = Serial[6];
                buf[11] = Serial[7];
                buf[12] = (byte)(WriteCnt + 1);

                // Each two-character pair at offset WriteCnt * 8 is parsed as a decimal number,
                // cast to a byte and XORed with Serial[0]; for example, WriteCnt 1 reads
                // characters 8 to 15. A string that is too short or not numeric throws, and the
                // method returns false.
                buf[13] = (byte)(((byte)int.Parse(wb_str.Substring(WriteCnt * 8, 2))) ^ Serial[0]);
                buf[14] = (byte)(((byte)int.Parse(wb_str.Substring((WriteCnt * 8) + 2, 2))) ^ Serial[0]);
                buf[15] = (byte)(((byte)int.Parse(wb_str.Substring((WriteCnt * 8) + 4, 2))) ^ Serial[0]);
                buf[16] = (byte)(((byte)int.Parse(wb_str.Substring((WriteCnt * 8) + 6, 2))) ^ Serial[0]);

                buf[17] = Convert.ToByte(crc_16(buf) & 0x00ff);
                buf[18] = Convert.ToByte((crc_16(buf) >> 8) & 0x00ff);
                RFPortControl.Write(buf, 0, buf.Length);
                return true;
            }
            catch (Exception exc)
            {
                return false;
            }
        }

        // 카드 데이터 중 교통 접두부 쓰기 수정 전
        public bool CallRFWriteTwentySixB(Byte[] Serial, int WriteCnt, int cardUseCountValue, String wb_str)
        {
            try
            {
                int i;
                // The array has one slot per two characters plus one more. The loop fills whole
                // groups of four from eight characters each, and the slot after those groups takes
                // the masked count. Example: 16 characters give 9 slots, slots 0 to 7 come from
                // the string, and slot 8 holds the count.
                byte[] tmpArray = new byte[wb_str.Length / 2 + 1];

                for (i = 0; i < tmpArray.Length / 4; i++)
                {
                    tmpArray[i * 4] = (byte)(((byte)int.Parse(wb_str.Substring(i * 8, 2))) ^ Serial[0]);
                    tmpArray[(i * 4) + 1] = (byte)(((byte)int.Parse(wb_str.Substring((i * 8) + 2, 2))) ^ Serial[0]);
                    tmpArray[(i * 4) + 2] = (byte)(((byte)int.Parse(wb_str.Substring((i * 8) + 4, 2))) ^ Serial[0]);
                    tmpArray[(i * 4) + 3] = (byte)(((byte)int.Parse(wb_str.Substring((i * 8) + 6, 2))) ^ Serial[0]);
                }

                tmpArray[i * 4] = (byte)(cardUseCountValue ^ Serial[0]);
                // + 암호화


                byte[] test = Encrypt2MJ(tmpArray);
                // - 암호화

                byte[] buf = new byte[19];
                buf[0] = 0x12;
                buf[1] = 0x00;
                buf[2] = 0x21;
                buf[3] = 0x08;
                buf[4] = Serial[0];
                buf[5] = Serial[1];
                buf[6] = Serial[2];
                buf[7] = Serial[3];
                buf[8] = Serial[4];
                buf[9] = Serial[5];
                buf[10] = Serial[6];
                buf[11] = Serial[7];
                buf[12] = (byte)(WriteCnt + 1);

                // Only the masked count and the two Encrypt2MJ bytes computed over the whole array
                // go into the frame; byte 16 is zero.
                buf[13] = (byte)(cardUseCountValue ^ Serial[0]);
                buf[14] = test[0];
                buf[15] = test[1];

                buf[16] = 0; //수정 전

                buf[17] = Convert.ToByte(crc_16(buf) & 0x00ff);
                buf[18] = Convert.ToByte((crc_16(buf) >> 8) & 0x00ff);
                RFPortControl.Write(buf, 0, buf.Length);
                return true;
            }
            catch (Exception exc)
            {
                return false;
            }
        }


        private void RFtimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first keeps the timer from firing again while RFWork runs; it stays stopped
            // until it is started again.
            RFtimer.Stop();
            RFWork();
        }

        private void RFWork()
        {
            // The counter is incremented before the test, so the first two expiries send probes
            // and the third logs and reports "-2" and resets the count.
            if (++RFrdCnt > 2)
            {
                RFtimer.Stop();

                RFrdCnt = 0;

                SaveErrLog("리더기 통신 장애");
                Event("-2" + "," + "리더기 통신 장애");
            }
            else
            {
                // A probe whose write fails reports the install message; the expiry has already
                // been counted toward the limit.
                if (!SendRRReader())
                {
                    Event("-2" + "," + "리더기를 설치해 주십시오.");
                }
            }
        }


        public void SaveErrLog(string ex)
        {
            // Appends to Err_3036.txt in the process's current directory, creating the file when
            // it is absent, and lets other writers share it.
            FileStream file = new FileStream(System.Environment.CurrentDirectory + @"\Err_3036.txt", FileMode.Append, FileAccess.Write, FileShare.Write);
            StreamWriter sw = new StreamWriter(file);

            // Each entry is one line: the local time as yyyy-MM-dd HH:mm:ss, a tab, then the
            // message. Closing the writer also closes the FileStream.
            string msg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + ex;
            sw.WriteLine(msg);
            sw.Flush();
            sw.Close();
        }
    }
}
