// Stand-in for the kiosk PLC with its card feeder and card printer (no such device on this machine).
// Frames are STX + command + ETX; it answers STX + signal + ETX: "Y99.9" when it took the command,
// "Y99.6" 5 s after a Card_Out that found the feeder empty.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public class KioskPlc : Device
    {
        private const byte STX = 2;
        private const byte ETX = 3;

        public int Stock;
        public volatile string LastCommand;

        public KioskPlc(string devicePort, int stock) : base(devicePort)
        {
            Stock = stock;
        }

        protected override void Receive(List<byte> pending)
        {
            int end;
            while ((end = pending.IndexOf(ETX)) >= 0)
            {
                string command = Encoding.ASCII.GetString(pending.GetRange(0, end).ToArray()).TrimStart((char)STX);
                pending.RemoveRange(0, end + 1);
                LastCommand = command;
                Take(command);
            }
        }

        private void Take(string command)
        {
            if (command == "Card_Out" && Stock == 0)
            {
                Task.Delay(5000).ContinueWith(t => Answer("Y99.6"));
                return;
            }
            if (command == "Card_Out")
            {
                Stock--;
            }
            else if (command.StartsWith("Print_Cmd,"))
            {
                Console.WriteLine("printer: " + string.Join(" | ", command.Split(',')));
            }
            else if (command != "Live_Check" && command != "Print_ReSet")
            {
                return;
            }
            Answer("Y99.9");
        }

        private void Answer(string signal)
        {
            Send(Encoding.ASCII.GetBytes((char)STX + signal + (char)ETX));
        }
    }
}
