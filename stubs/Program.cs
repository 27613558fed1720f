// Stand-in program for the kiosk's devices: makes <folder>/plc and <folder>/rf (socat pty pairs) for
// the library, runs the kiosk PLC (feeder, printer) and the RR3036 reader with a new card on their
// device ends, prints each print job and each block written or locked, and runs until stopped.
// Usage: Stubs <folder> [--stock N] [--no-card]
using System;
using System.IO;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int stock = Array.IndexOf(args, "--stock");
            Directory.CreateDirectory(args[0]);
            SerialLine plcLine = new SerialLine(Path.Combine(args[0], "plc"));
            SerialLine rfLine = new SerialLine(Path.Combine(args[0], "rf"));
            new KioskPlc(plcLine.DevicePort, stock < 0 ? 10 : int.Parse(args[stock + 1]));
            new Rr3036Reader(rfLine.DevicePort, Array.IndexOf(args, "--no-card") < 0 ? new Card() : null);
            Console.WriteLine("ready: " + plcLine.Port + " " + rfLine.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
