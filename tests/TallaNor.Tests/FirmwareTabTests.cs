/*
 * Runs the firmware tab's call sequence end to end against a serial pair. StartAsync repeats the
 * start button's order (Prepare on a worker thread, then CheckAsync, then RunAsync) with a fixed
 * upgrade on TX_Link at 115200. The tests cover a flash followed by identification, a corrupt KEF,
 * and a PRF bound to one customer key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TallaNor.Models;
using TallaNor.Services;
using Xunit;

namespace TallaNor.Tests
{
    /// <summary>
    /// The calls the single firmware tab makes: Prepare, CheckAsync, RunAsync; and 识别设备.
    /// </summary>
    public class FirmwareTabTests
    {
        private static async Task<int> StartAsync(IapToolClient client, string firmware, string kef, string port)
        {
            // Disposing prepared through using matches the finally block of the start button.
            using (PreparedFirmware prepared = await Task.Run(() => FirmwareOperation.Prepare(firmware, kef != null, kef, "upgrade", "TX_Link", CancellationToken.None)))
            {
                await client.CheckAsync(prepared.Request, CancellationToken.None);
                return await prepared.RunAsync(client, port, 115200, false, CancellationToken.None);
            }
        }

        [Fact]
        public async Task ADlfWithAKefIsFlashedAndThenIdentified()
        {
            string folder = TestFiles.NewFolder();
            // Built with chip ID 0x7788 and a 900-byte program, which the info check later expects
            // back.
            string dlf = TestFiles.Write(folder, "fw.dlf", TestFiles.Dlf(TestFiles.Program(900), 0x7788));
            string kef = TestFiles.Write(folder, "k.kef", TestFiles.Kef(3, 3));
            using (var pty = new PtyPair())
            using (var client = new IapToolClient())
            {
                Assert.Equal(0, await StartAsync(client, dlf, kef, pty.Port));
                Assert.True(client.LastResult.Success);

                var messages = new List<IapMessage>();
                // Subscribed only after the flash, so the list holds only the info run's messages.
                client.MessageReceived += (s, e) => { lock (messages) messages.Add(e.Message); };
                // Identification uses the same port name as the flash, which is what ties the two
                // runs together.
                Assert.Equal(0, await client.RunAsync("info", pty.Port, 2000000, null, false, "TX_Link_pro"));
                IapMessage info = messages.Find(m => m.ChipId != null);
                Assert.Equal(0x7788u, info.ChipId);
                Assert.Equal(900, info.ProgramBytes);
                // HasKey is expected because the flash used a KEF.
                Assert.True(info.HasKey);
            }
        }

        [Fact]
        public void ARejectedKefStopsThePreparation()
        {
            string folder = TestFiles.NewFolder();
            string dlf = TestFiles.Write(folder, "fw.dlf", TestFiles.Dlf(TestFiles.Program(64)));
            byte[] kef = TestFiles.Kef(3, 3);
            // Changing the first byte breaks the KEF header, so Prepare must throw before anything
            // runs.
            kef[0] = (byte)'X';
            string bad = TestFiles.Write(folder, "bad.kef", kef);
            Assert.Throws<KeyValidationException>(() => FirmwareOperation.Prepare(dlf, true, bad, "upgrade", "TX_Link", CancellationToken.None));
        }

        [Fact]
        public async Task APrfBoundToACustomerKeyNeedsThatKey()
        {
            string folder = TestFiles.NewFolder();
            string dlf = TestFiles.Write(folder, "fw.dlf", TestFiles.Dlf(TestFiles.Program(64)));
            string kef = TestFiles.Write(folder, "k.kef", TestFiles.Kef(3, 3));
            string other = TestFiles.Write(folder, "other.kef", TestFiles.Kef(4, 4));
            string prf = Path.Combine(folder, "fw.prf");
            // The export binds the PRF to k.kef.
            KefPrfService.Export(dlf, kef, prf);

            // This is the exception and message the start button shows through its general catch.
            var error = Assert.Throws<InvalidOperationException>(() => FirmwareOperation.Prepare(prf, false, null, "upgrade", "TX_Link", CancellationToken.None));
            Assert.Equal("请启用KEY", error.Message);
            // A KEF other than the bound one must fail the start path with KeyValidationException.
            using (var client = new IapToolClient())
                await Assert.ThrowsAsync<KeyValidationException>(() => StartAsync(client, prf, other, "/dev/ttyUSB-unused"));
        }
    }
}
