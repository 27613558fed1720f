// Stand-in for a serial cable between the PC and a device: a socat pty pair. The library opens Port;
// the device stand-in (a Device) opens DevicePort, once to read and once to write, since Mono's
// FileStream shares one buffer between reads and writes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Stubs
{
    public class SerialLine : IDisposable
    {
        public readonly string Port;
        public readonly string DevicePort;
        private readonly Process socat;

        public SerialLine(string port)
        {
            Port = port;
            DevicePort = port + ".dev";
            socat = Process.Start(new ProcessStartInfo("socat", "pty,rawer,link=" + Port + " pty,rawer,link=" + DevicePort) { UseShellExecute = false });
            while (!File.Exists(Port) || !File.Exists(DevicePort))
            {
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
        }
    }

    public abstract class Device
    {
        private readonly FileStream input;
        private readonly FileStream output;

        protected Device(string devicePort)
        {
            input = new FileStream(devicePort, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            output = new FileStream(devicePort, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            new Thread(Run) { IsBackground = true }.Start();
        }

        // Takes every whole frame from the front of pending and answers it.
        protected abstract void Receive(List<byte> pending);

        public void Send(byte[] frame)
        {
            lock (output)
            {
                output.Write(frame, 0, frame.Length);
                output.Flush();
            }
        }

        private void Run()
        {
            List<byte> pending = new List<byte>();
            byte[] chunk = new byte[256];
            try
            {
                int count;
                while ((count = input.Read(chunk, 0, chunk.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        pending.Add(chunk[i]);
                    }
                    Receive(pending);
                }
            }
            catch (Exception)
            {
                // the line is gone (socat stopped)
            }
        }
    }
}
