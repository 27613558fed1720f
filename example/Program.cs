using System;
using System.Threading;
using BrateRio;
using Stubs;

namespace Example
{
    public static class Program
    {
        // Usage: Example <p_Port> <rf_Port> <hWnd> <PrintText1> <PrintText2> <PrintText3> <wb_Text> <true|false>
        public static void Main(string[] args)
        {
            IETRF etrf = new ETRF();
            etrf.InitValue(args[0], args[1]);
            SerialEvents.Watch(etrf);
            Console.WriteLine("InitValue: " + args[0] + " " + args[1]);

            etrf._setHWND(int.Parse(args[2]));
            Console.WriteLine("_getHWND: " + etrf._getHWND());

            etrf.SendLiveCheck();
            // Replies arrive through the DataReceived handler, so the pause lets the PLC answer
            // before getReturnString reads the last stored reply.
            Thread.Sleep(500);
            Console.WriteLine("SendLiveCheck: " + etrf.getReturnString());

            etrf.PrintReSet();
            Thread.Sleep(500);
            Console.WriteLine("PrintReSet: " + etrf.getReturnString());

            etrf.CardOut();
            Thread.Sleep(500);
            Console.WriteLine("CardOut: " + etrf.getReturnString());

            // PrintCmd waits for the RF reader and returns its result; the PLC reply to Print_Cmd
            // needs the pause below.
            Console.WriteLine("PrintCmd: " + etrf.PrintCmd(args[3], args[4], args[5], args[6], bool.Parse(args[7])));
            Thread.Sleep(500);
            Console.WriteLine("getReturnString: " + etrf.getReturnString());

            etrf.ClosePort();
            Console.WriteLine("ClosePort");
        }
    }
}
