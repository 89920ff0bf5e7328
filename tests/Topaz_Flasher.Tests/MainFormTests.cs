/*
 * Runs MainForm.Flash end to end against SimulatedBoard and reads the board's flash file back to
 * check where each image landed. Each test clears the check settings in the shared
 * Settings.Default, sets only what it needs, and calls Flash on a separate thread as the Flash
 * button does. The last theory checks that failures found before any write leave no flash file.
 */
using System;
using System.IO;
using System.Threading;
using Topaz_Flasher.Properties;
using Xunit;

namespace Topaz_Flasher.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Unchecks every row and sets the boot source, in memory only.
        /// </summary>
        static Settings Settings(BOOT_SOURCE bootSource)
        {
            // Only the check settings are cleared, so paths from an earlier test remain, but Flash
            // ignores them while their rows are unchecked.
            Settings s = Properties.Settings.Default;
            s.UseRTK = s.FlashXLDR = s.FlashEBOOT = s.FlashNK = s.FlashSplash = s.FlashCustom = false;
            s.VerifyFlash = s.BISwap = false;
            s.BootSource = (byte)bootSource;
            return s;
        }

        /// <summary>
        /// Runs the window's flash on a thread of its own, as its Flash button does.
        /// </summary>
        static string Flash()
        {
            using (MainForm form = new MainForm())
            {
                IntPtr handle = form.Handle;    // what the flash raises reaches the window through BeginInvoke
                string status = null;
                // status is written by the worker and read after Join, which makes the write
                // visible here.
                Thread thread = new Thread(() => status = form.Flash());
                thread.Start();
                thread.Join();
                return status;
            }
        }

        [Fact]
        public void Flash_DownloadsTheRtkThenPutsEachImageAtItsSdMmcPlace()
        {
            using (SimulatedBoard board = new SimulatedBoard())
            {
                // Different seeds give different contents, so an image written to another image's
                // place would not match.
                byte[] xldr = SimulatedBoard.Bytes(3000, 1), nk = SimulatedBoard.Bytes(300000, 2), custom = SimulatedBoard.Bytes(5000, 3);
                Settings s = Settings(BOOT_SOURCE.BOOT_SDMMC);
                s.UseRTK = s.FlashXLDR = s.FlashNK = s.FlashCustom = s.VerifyFlash = true;
                // A default board starts in its ROM kernel, so Flash must download the RTK first.
                s.RTK = board.Image("rtk.bin", SimulatedBoard.Bytes(20000, 4));
                s.XLDR = board.Image("xldr.nb0", xldr);
                s.NK = board.Image("nk.nb0", nk);
                s.CustomFile = board.Image("custom.bin", custom);
                // The custom file has no size limit of its own; 0x03000000 plus 5000 bytes still
                // lies inside the 0x04000000-byte flash.
                s.Address = 0x03000000;

                // The names follow the row order in Flash, not the order they were set here.
                Assert.Equal("Done: Topaz flashed with XLDR, NK, Custom file", Flash());
                // 0x400 and 0xFD400 are the SD/MMC offsets for XLDR and NK.
                Assert.Equal(xldr, board.ReadFlash(0x400, xldr.Length));
                Assert.Equal(nk, board.ReadFlash(0xFD400, nk.Length));
                Assert.Equal(custom, board.ReadFlash(0x03000000, custom.Length));
            }
        }

        [Fact]
        public void Flash_OnABoardInItsRamKernel_PutsEbootAtItsNandPlace()
        {
            // "rkl" starts the board in its RAM kernel, so no RTK is set.
            using (SimulatedBoard board = new SimulatedBoard("rkl"))
            {
                byte[] eboot = SimulatedBoard.Bytes(200000, 5);
                Settings s = Settings(BOOT_SOURCE.BOOT_NAND);
                s.FlashEBOOT = true;
                s.EBOOT = board.Image("eboot.nb0", eboot);

                Assert.Equal("Done: Topaz flashed with EBOOT", Flash());
                // 0x20000 is the NAND offset for EBOOT.
                Assert.Equal(eboot, board.ReadFlash(0x20000, eboot.Length));
            }
        }

        /// <summary>
        /// Three cases: no path chosen, a ROM-kernel board with no RTK, and an XLDR one byte over
        /// its 4096-byte NAND limit.
        /// </summary>
        [Theory]
        [InlineData(null, null, "XLDR: no file chosen")]
        [InlineData(4096, null, "The board runs its ROM kernel: it needs its RTK")]
        [InlineData(4097, "rkl", "XLDR: 4097 bytes is more than its 4096 bytes")]
        public void Flash_StopsBeforeWritingAnything(int? xldrLength, string kernel, string status)
        {
            using (SimulatedBoard board = new SimulatedBoard(kernel))
            {
                Settings s = Settings(BOOT_SOURCE.BOOT_NAND);
                s.FlashXLDR = true;
                s.XLDR = xldrLength == null ? "" : board.Image("xldr.nb0", new byte[xldrLength.Value]);

                Assert.Equal(status, Flash());
                // The board creates its flash file only when it erases or programs, so a missing
                // file proves nothing was written.
                Assert.False(File.Exists(board.FlashPath));
            }
        }
    }
}
