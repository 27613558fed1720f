using System;
using System.IO;
using System.Linq;
using System.Threading;
using BrateRio;
using Stubs;
using Xunit;

namespace BrateRio.Tests
{
    // The library's ports on socat pairs, the stand-ins of stubs/ on their device ends.
    public sealed class Kiosk : IDisposable
    {
        /// <summary>
        /// A fresh temp folder per Kiosk keeps each Kiosk's line ends apart.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly SerialLine plcLine;
        private readonly SerialLine rfLine;
        public readonly KioskPlc Plc;
        public readonly Rr3036Reader Reader;
        public readonly ETRF Etrf = new ETRF();

        public Kiosk(bool readerOn = true)
        {
            Directory.CreateDirectory(folder);
            plcLine = new SerialLine(Path.Combine(folder, "plc"));
            rfLine = new SerialLine(Path.Combine(folder, "rf"));
            Plc = new KioskPlc(plcLine.DevicePort, 1);
            // Without a reader the rf line has no device end, so Reader stays null and PrintCmd
            // gets no answer.
            if (readerOn)
            {
                Reader = new Rr3036Reader(rfLine.DevicePort, new Card());
            }
            Etrf.InitValue(plcLine.Port, rfLine.Port);
            SerialEvents.Watch(Etrf);
        }

        public void Dispose()
        {
            Etrf.ClosePort();
            plcLine.Dispose();
            rfLine.Dispose();
            Directory.Delete(folder, true);
        }
    }

    public class EtrfTests
    {
        /// <summary>
        /// 24 digits make 12 bytes. The written data fill blocks 2 to 5 after a leading 0x01, and a
        /// write-once card locks blocks 1 to 2 + 12/4 = 5.
        /// </summary>
        private const string WbText = "140326123015053016301101";

        [Fact]
        public void LiveCheckAndPrinterResetAnswerAlive()
        {
            using (Kiosk kiosk = new Kiosk())
            {
                kiosk.Etrf.SendLiveCheck();
                Thread.Sleep(500);
                Assert.Equal("Y99.9", kiosk.Etrf.getReturnString());
                Assert.Equal("Live_Check", kiosk.Plc.LastCommand);

                kiosk.Etrf.PrintReSet();
                Thread.Sleep(500);
                Assert.Equal("Y99.9", kiosk.Etrf.getReturnString());
                Assert.Equal("Print_ReSet", kiosk.Plc.LastCommand);
            }
        }

        [Fact]
        public void CardOutFromFeederWithCardAnswersAlive()
        {
            using (Kiosk kiosk = new Kiosk())
            {
                kiosk.Etrf.CardOut();
                Thread.Sleep(500);
                Assert.Equal("Y99.9", kiosk.Etrf.getReturnString());
                Assert.Equal(0, kiosk.Plc.Stock);
            }
        }

        [Fact]
        public void IssuingRewritableCardWritesChipAndPrints()
        {
            using (Kiosk kiosk = new Kiosk())
            {
                Card card = kiosk.Reader.Card;
                string uid = BitConverter.ToString(card.Uid).Replace("-", "");

                // a reply of a status that the driver does not know, left on the line before the job
                kiosk.Reader.Send(Rr3036Reader.Frame(0x0B));
                Thread.Sleep(500);

                Assert.Equal("1," + uid + ",0", kiosk.Etrf.PrintCmd("Seoul-Busan", "2026-12-13", "Seat-12A", WbText, true));

                Assert.Equal(1, card.Blocks[1][0]);
                byte[] expected = new byte[16];
                expected[0] = 0x01;
                for (int i = 0; i < WbText.Length / 2; i++)
                {
                    // Each decimal pair is stored XORed with the first UID byte: "14" with Uid[0]
                    // 0x20 gives 0x0E ^ 0x20 = 0x2E.
                    expected[i + 1] = (byte)(int.Parse(WbText.Substring(i * 2, 2)) ^ card.Uid[0]);
                }
                Assert.Equal(expected, card.Blocks.Skip(2).Take(4).SelectMany(b => b).ToArray());
                Assert.DoesNotContain(true, card.Locked);
                Thread.Sleep(500);
                Assert.Equal("Print_Cmd,Seoul-Busan,2026-12-13,Seat-12A", kiosk.Plc.LastCommand);
            }
        }

        [Fact]
        public void IssuingWriteOnceCardLocksWrittenBlocks()
        {
            using (Kiosk kiosk = new Kiosk())
            {
                Assert.StartsWith("1,", kiosk.Etrf.PrintCmd("a", "b", "c", WbText, false));

                Assert.Equal(new[] { false, true, true, true, true, true, false }, kiosk.Reader.Card.Locked.Take(7));
            }
        }

        [Fact]
        public void BlankWbTextIsRefusedBeforeAnyDevice()
        {
            using (Kiosk kiosk = new Kiosk())
            {
                // Whitespace is refused before any port is used, so there is no PLC command and no
                // block beyond 0 is written.
                Assert.Equal("-1,wb_empty", kiosk.Etrf.PrintCmd("a", "b", "c", " ", true));

                Thread.Sleep(500);
                Assert.Null(kiosk.Plc.LastCommand);
                Assert.All(kiosk.Reader.Card.Blocks.Skip(1), b => Assert.Equal(new byte[4], b));
            }
        }

        [Fact]
        public void CardRulesRefuseCardAndPrintNothing()
        {
            using (Kiosk kiosk = new Kiosk())
            {
                Card card = kiosk.Reader.Card;
                byte[] stamp = card.Blocks[0];

                // Each case restores the card before the next, so exactly one rule fails each
                // time; the last case is left as is because the Kiosk is disposed.
                kiosk.Reader.Card = null;
                Assert.Equal("-1,rf_fail", kiosk.Etrf.PrintCmd("a", "b", "c", WbText, true));
                kiosk.Reader.Card = card;

                card.Blocks[0] = new byte[4];
                Assert.Equal("-1,rf_prefail", kiosk.Etrf.PrintCmd("a", "b", "c", WbText, true));
                card.Blocks[0] = stamp;

                card.Blocks[2] = new byte[] { 1, 0, 0, 0 };
                Assert.Equal("-1,rf_noreturn", kiosk.Etrf.PrintCmd("a", "b", "c", WbText, true));
                card.Blocks[2] = new byte[4];

                card.Blocks[1] = new byte[] { 5, 0, 0, 0 };
                Assert.Equal("-1,rf_fullfail", kiosk.Etrf.PrintCmd("a", "b", "c", WbText, true));

                Thread.Sleep(500);
                Assert.Null(kiosk.Plc.LastCommand);
            }
        }

        [Fact]
        public void SilentOrMissingReaderIsReported()
        {
            string log = Path.Combine(Environment.CurrentDirectory, "Err_3036.txt");
            // Counting lines before and after keeps earlier entries of the shared log out of the
            // check; one failed job adds one line.
            int logged = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            using (Kiosk kiosk = new Kiosk(false))
            {
                Assert.Equal("-2,리더기 통신 장애", kiosk.Etrf.PrintCmd("a", "b", "c", WbText, true));
            }
            Assert.Equal(logged + 1, File.ReadAllLines(log).Length);

            ETRF missing = new ETRF();
            // Neither path exists, so the PLC open error lands in returnString and the missing
            // reader is reported by PrintCmd.
            missing.InitValue(Path.Combine(Path.GetTempPath(), "no-plc"), Path.Combine(Path.GetTempPath(), "no-rf"));
            Assert.StartsWith("-2,", missing.getReturnString());
            Assert.Equal("-2,리더기를 설치해 주십시오.", missing.PrintCmd("a", "b", "c", WbText, true));
        }

        [Fact]
        public void ClosePortReleasesBothPorts()
        {
            using (Kiosk kiosk = new Kiosk())
            {
                kiosk.Etrf.ClosePort();

                // Dispose calls ClosePort again afterwards, so a second close must not throw.
                Assert.Equal("-2,리더기를 설치해 주십시오.", kiosk.Etrf.PrintCmd("a", "b", "c", WbText, true));
                kiosk.Etrf.SendLiveCheck();
                Assert.StartsWith("-2,", kiosk.Etrf.getReturnString());
            }
        }
    }
}
