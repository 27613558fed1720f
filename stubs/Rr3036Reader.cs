// Stand-in for the RR3036 RF reader with one ISO 15693 card in its field (no such device on this
// machine). A frame is Len, Adr, Cmd or status, data, CRC low, CRC high; Len counts the bytes after
// itself and the CRC is CRC-16 (poly 0x8408, init 0xFFFF) over the bytes before it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stubs
{
    public class Card
    {
        public readonly byte[] Uid = new byte[8];
        public readonly byte[][] Blocks = new byte[28][];
        public readonly bool[] Locked = new bool[28];

        // A new kiosk card: a random UID, block 0 holds its stamp, every other block is zero.
        public Card()
        {
            new Random().NextBytes(Uid);
            Uid[7] = 0xE0;
            for (int i = 0; i < Blocks.Length; i++)
            {
                Blocks[i] = new byte[4];
            }
            int c = Rr3036Reader.Crc(Uid.Take(4).Concat(new byte[4]).ToArray(), 8);
            Blocks[0] = new byte[] { (byte)(c & 0x74), (byte)(c & 0x6f), 0, (byte)((c >> 8) & 0x05) };
        }
    }

    public class Rr3036Reader : Device
    {
        private const byte Ok = 0x00;
        private const byte Fail = 0x0E;

        public volatile Card Card;

        public Rr3036Reader(string devicePort, Card card) : base(devicePort)
        {
            Card = card;
        }

        public static int Crc(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
                }
            }
            return crc;
        }

        protected override void Receive(List<byte> pending)
        {
            while (pending.Count > 0 && pending.Count > pending[0])
            {
                byte[] frame = pending.GetRange(0, pending[0] + 1).ToArray();
                pending.RemoveRange(0, frame.Length);
                int crc = Crc(frame, frame.Length - 2);
                if (frame[frame.Length - 2] == (crc & 0xFF) && frame[frame.Length - 1] == crc >> 8)
                {
                    Send(Answer(frame));
                }
            }
        }

        private byte[] Answer(byte[] frame)
        {
            Card card = Card;
            byte command = frame[2];
            if (card == null)
            {
                return Frame(Fail);
            }
            if (command == 0x01)
            {
                return Frame(new byte[] { Ok, 0x00 }.Concat(card.Uid).ToArray());
            }
            if (frame.Length < 15 || !card.Uid.SequenceEqual(frame.Skip(4).Take(8)) || frame[12] >= card.Blocks.Length)
            {
                return Frame(Fail);
            }
            int block = frame[12];
            if (command == 0x23 && block + frame[13] <= card.Blocks.Length)
            {
                List<byte> data = new List<byte> { Ok };
                for (int i = block; i < block + frame[13]; i++)
                {
                    data.Add((byte)(card.Locked[i] ? 1 : 0));
                    data.AddRange(card.Blocks[i]);
                }
                return Frame(data.ToArray());
            }
            if (command == 0x21 && frame.Length == 19 && !card.Locked[block])
            {
                card.Blocks[block] = frame.Skip(13).Take(4).ToArray();
                Console.WriteLine("card: block " + block + " = " + BitConverter.ToString(card.Blocks[block]));
                return Frame(Ok);
            }
            if (command == 0x22)
            {
                card.Locked[block] = true;
                Console.WriteLine("card: block " + block + " locked");
                return Frame(Ok);
            }
            return Frame(Fail);
        }

        public static byte[] Frame(params byte[] data)
        {
            byte[] frame = new byte[data.Length + 4];
            frame[0] = (byte)(data.Length + 3);
            Array.Copy(data, 0, frame, 2, data.Length);
            int crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)(crc & 0xFF);
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }
    }
}
