/*
 * Runs IapToolClient against real serial links and checks the FactoryPortItem rows it fills, and
 * also checks KEF verification and PRF export through KefPrfService. RunAsync follows the view's
 * order: Begin and Resume the row, send every tool message into ApplyMessage, wait for the exit
 * code, then call Finish with the client's last result. PtyPair gives a port whose far end keeps
 * what the tool writes, so the bytes sent can be compared with the program.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TallaNor.Models;
using TallaNor.Services;
using Xunit;

namespace TallaNor.Tests
{
    /// <summary>
    /// Runs the bundled tool as FactoryDownloadView does: messages into the row, then Finish.
    /// </summary>
    public class FlashingTests
    {
        /// <summary>
        /// Returns the row after Finish. The optional during callback runs while the tool is still
        /// active and gets both the row and the client, so a test can poll the counters and stop
        /// the run; whether it was given is passed to Finish as its third argument.
        /// </summary>
        private static async Task<FactoryPortItem> RunAsync(string port, string firmware, bool continuous, Func<FactoryPortItem, IapToolClient, Task> during = null)
        {
            var item = new FactoryPortItem(new SerialPortInfo(port, "", "", ""));
            item.Begin(continuous);
            item.Resume();
            using (var client = new IapToolClient())
            {
                // ApplyMessage and Finish both lock on the item, so they never interleave with
                // each other or with a test reading the row.
                client.MessageReceived += (sender, e) => { lock (item) item.ApplyMessage(e.Message); };
                // The tool is started before during runs, so the callback sees a live run, and
                // awaiting run afterwards still collects the exit code after a stop.
                Task<int> run = client.RunAsync("upgrade", port, 115200, firmware, continuous, "TX_Link");
                if (during != null) await during(item, client);
                int exitCode = await run;
                lock (item) item.Finish(client.LastResult, exitCode, during != null);
            }
            return item;
        }

        [Fact]
        public async Task OneRoundWritesTheProgramToThePort()
        {
            byte[] program = TestFiles.Program(1500);
            string dlf = TestFiles.Write(TestFiles.NewFolder(), "fw.dlf", TestFiles.Dlf(program));
            using (var pty = new PtyPair())
            {
                FactoryPortItem item = await RunAsync(pty.Port, dlf, false);
                Assert.Equal("Success", item.Outcome);
                Assert.Equal(1, item.SuccessCount);
                Assert.Equal(100, item.Percent);
                // The peer must receive exactly the program bytes in order, so any header bytes
                // sent before them would make this comparison fail.
                Assert.Equal(program, pty.Received(program.Length));
            }
        }

        [Fact]
        public async Task MonitorModeCountsChipsUntilStopped()
        {
            string dlf = TestFiles.Write(TestFiles.NewFolder(), "fw.dlf", TestFiles.Dlf(TestFiles.Program(300)));
            using (var pty = new PtyPair())
            {
                FactoryPortItem item = await RunAsync(pty.Port, dlf, true, async (row, client) =>
                {
                    // Polls every 50 ms for at most 200 rounds, about 10 s, until two chips have
                    // succeeded, then stops; on timeout it stops anyway and the count check below
                    // fails.
                    for (int i = 0; i < 200 && row.SuccessCount < 2; i++) await Task.Delay(50);
                    await client.StopAsync();
                });
                // Stopping a continuous run ends as Stopped rather than Failed and keeps the
                // per-chip counts.
                Assert.Equal("Stopped", item.Outcome);
                Assert.Equal(2, item.SuccessCount);
                Assert.Equal(0, item.FailureCount);
            }
        }

        [Fact]
        public async Task AMissingPortFails()
        {
            string dlf = TestFiles.Write(TestFiles.NewFolder(), "fw.dlf", TestFiles.Dlf(TestFiles.Program(64)));
            // The port path does not exist, so opening it fails and the row ends Failed with the
            // open-failure text in Status.
            FactoryPortItem item = await RunAsync("/dev/ttyUSB-missing", dlf, false);
            Assert.Equal("Failed", item.Outcome);
            Assert.Contains("串口打开失败", item.Status);
        }

        [Fact]
        public void VerifyAcceptsAGoodKefAndRejectsACorruptOne()
        {
            string folder = TestFiles.NewFolder();
            byte[] kef = TestFiles.Kef(0x04030201, 9);
            KefSummary summary = KefPrfService.Verify(TestFiles.Write(folder, "good.kef", kef));
            // Crc is the unsigned 16-bit value at offset 24, and Id is the id 0x04030201 written
            // as hex in byte order, 01020304.
            Assert.Equal(BitConverter.ToUInt16(kef, 24), summary.Crc);
            Assert.Equal("01020304", summary.Id);
            // Inverting every bit of byte 10 makes Verify throw InvalidDataException.
            kef[10] ^= 0xff;
            Assert.Throws<InvalidDataException>(() => KefPrfService.Verify(TestFiles.Write(folder, "bad.kef", kef)));
        }

        [Fact]
        public void ExportBindsTheDlfWithOrWithoutAKef()
        {
            string folder = TestFiles.NewFolder();
            // The DLF has chip id 0xABCD and its model only in the older slot, and both must carry
            // over into each PRF.
            string dlf = TestFiles.Write(folder, "fw.dlf", TestFiles.Dlf(TestFiles.Program(700), 0xABCD, newModel: null, oldModel: "TX220F1"));
            byte[] kef = TestFiles.Kef(7, 1);
            string kefPath = TestFiles.Write(folder, "k.kef", kef);
            FirmwareFileInfo source = KefPrfService.ReadFirmwareInfo(dlf);

            // Without a KEF, Export returns null and the PRF is bound to DefaultKey; with a KEF it
            // returns the KEF summary, whose Crc is stored in the PRF as KefCrc.
            Assert.Null(KefPrfService.Export(dlf, null, Path.Combine(folder, "plain.prf")));
            FirmwareFileInfo plain = KefPrfService.ReadFirmwareInfo(Path.Combine(folder, "plain.prf"));
            Assert.Equal(FirmwareBinding.DefaultKey, plain.Binding);

            Assert.Equal(BitConverter.ToUInt16(kef, 24), KefPrfService.Export(dlf, kefPath, Path.Combine(folder, "keyed.prf")).Crc);
            FirmwareFileInfo keyed = KefPrfService.ReadPrfInfo(Path.Combine(folder, "keyed.prf"));
            Assert.Equal(FirmwareBinding.CustomerKey, keyed.Binding);
            Assert.Equal(BitConverter.ToUInt16(kef, 24), keyed.KefCrc);
            // Both outputs keep the DLF's checksum, chip id and model, including the model that
            // sat only in the older slot.
            foreach (FirmwareFileInfo prf in new[] { plain, keyed })
            {
                Assert.Equal(FirmwareFormat.Prf, prf.Format);
                Assert.Equal(source.Checksum, prf.Checksum);
                Assert.Equal(0xABCDu, prf.NativeChipId);
                Assert.Equal("TX220F1", prf.ChipModel);
            }

            // Exporting onto an existing file throws IOException and leaves its bytes untouched.
            // The folder then holds exactly four files: the DLF, the KEF and the two PRFs.
            byte[] before = File.ReadAllBytes(Path.Combine(folder, "plain.prf"));
            Assert.Throws<IOException>(() => KefPrfService.Export(dlf, kefPath, Path.Combine(folder, "plain.prf")));
            Assert.Equal(before, File.ReadAllBytes(Path.Combine(folder, "plain.prf")));
            Assert.Equal(4, Directory.GetFiles(folder).Length);
        }
    }
}
