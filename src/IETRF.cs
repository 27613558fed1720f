using System;

namespace BrateRio
{
    /// <summary>
    /// Contract for the card kiosk. InitValue takes two separate COM port names. PrintCmd carries
    /// three print lines plus the Mifare S50 payload, which must not be blank. Its rewriteble flag
    /// chooses between rewritable and write-once chip data.
    /// </summary>
    public interface IETRF
    {
        /// <summary>
        /// 時間推移。指令成功通訊，PLC 會回傳 Y99.9 (Alive Signal) 到 PC ( Live Check )
        /// </summary>
        void SendLiveCheck();

        /// <summary>
        /// 印表機復歸指令。萬一印表機因故產生錯誤時，可以先用此指令復歸，若再發生錯誤，則再用 Print_Cmd 向印表機發出指令。
        /// </summary>
        void PrintReSet();

        //***********************排出感應卡 ******************************

        /// <summary>
        ///控制卡送出指令（送卡指令）。送卡馬達會開始轉動，以一定速度將卡傳送到卡匣，若 PLC 在 5 秒內接收不到 "卡到位
        /// 感應訊號"，則會回傳 Y99.6 (送卡逾時 Timeout)。若 PLC 在 5 秒內接收到 "卡到位感應訊號"，則馬達會停轉，如
        /// 此就將感應卡傳步到卡匣位置之內。
        /// </summary>
        void CardOut();

        /// <summary>
        /// 釋放通訊 Port (Com1~ Com255)
        /// </summary>
        void ClosePort();

        string getReturnString();

        /// <summary>
        /// The window handle is an int here, so a Windows Forms IntPtr handle must be converted
        /// before it is passed.
        /// </summary>
        void _setHWND(int ihWnd);
        int _getHWND();

        /// <summary>
        /// 超過 200ms，代表通訊 timeout
        /// </summary>
        /// <param name="p_Port">ex:COM1~COM255 </param>
        /// <param name="rf_Port">ex:COM1~COM255</param>
        void InitValue(string p_Port, String rf_Port);

        /// <summary>
        /// 列印指令。
        /// </summary>
        /// <param name="PrintText1">1.****** 為接受列印內容，可以自由更動內容 2.接收列印結果</param>
        /// <param name="PrintText2">1.****** 為接受列印內容，可以自由更動內容 2.接收列印結果</param>
        /// <param name="PrintText3">1.****** 為接受列印內容，可以自由更動內容 2.接收列印結果</param>
        /// <param name="wb_Text">******為寫入 MifareS50 內容，不可為空白</param>
        /// <param name="rewriteble">真>都可寫 假>只寫一次 </param>
        string PrintCmd(string PrintText1, string PrintText2, string PrintText3, string wb_Text, bool rewriteble);
    }
}
