/*
 * Drives iMXLib directly against SimulatedBoard in each kernel. It covers memory writes and the
 * RTK download in the ROM kernel, the switch to the RAM kernel with its detach and attach events,
 * the return to the ROM kernel on Reset, and flash calls that succeed only in the RAM kernel.
 * Flash contents are checked by reading the board's flash file back, and progress by the last
 * percentage raised.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Topaz_Flasher.Tests
{
    public class iMXLibTests
    {
        [Fact]
        public void DownloadImageAndJump2Rak_StartTheRamKernel()
        {
            // With no kernel argument, the board starts in its ROM kernel.
            using (new SimulatedBoard())
            {
                iMXLib imx = new iMXLib();
                List<string> events = new List<string>();
                List<uint> progress = new List<uint>();
                imx.TopazDisconnected += () => events.Add("disconnected");
                imx.TopazConnected += () => events.Add("connected");
                imx.Progress += percentage => progress.Add(percentage);

                // A 32-bit write gets the command ack and then the write ack; the board writes
                // only widths of 8, 16 and 32.
                Assert.True(imx.WriteMemory(0x53F80000, 0x12345678, 32));
                Assert.False(imx.WriteMemory(0x53F80000, 0x12345678, 64));    // no write ack follows
                // In the ROM kernel the query still succeeds, but with a null model and an mxType
                // of -1, which is the case Flash treats as needing an RTK.
                Assert.True(imx.GetRKLVersion(out string model, out int mxType));
                Assert.Equal((null, -1), (model, mxType));
                Assert.False(imx.Jump2Rak());    // nothing to start yet

                // 0x91300000 is the NAND CSP base, where Flash sends the RTK.
                Assert.True(imx.DownloadImage(0x91300000, SimulatedBoard.Bytes(40000, 1)));
                Assert.Equal(100u, progress.Last());
                Assert.True(imx.Jump2Rak());
                // The board drops off the bus and reattaches once, in its RAM kernel, so exactly
                // these two events arrive, in this order.
                Assert.Equal(new[] { "disconnected", "connected" }, events);
                Assert.True(imx.GetRKLVersion(out model, out mxType));
                // Topaz and 51 are the model and chip type the board reports in its RAM kernel.
                Assert.Equal(("Topaz", 51), (model, mxType));
            }
        }

        [Fact]
        public void Reset_ReturnsTheBoardToItsRomKernel()
        {
            using (new SimulatedBoard("rkl"))
            {
                iMXLib imx = new iMXLib();
                // The board does not answer a reset, yet Reset returns true; the board comes back
                // in its ROM kernel, where the model is null.
                Assert.True(imx.Reset());
                Assert.True(imx.GetRKLVersion(out string model, out int mxType));
                Assert.Null(model);
            }
        }

        [Theory]
        [InlineData("rkl", true)]
        [InlineData(null, false)]
        public void RamKernelCalls_SucceedOnlyOnABoardInItsRamKernel(string kernel, bool ramKernel)
        {
            using (new SimulatedBoard(kernel))
            {
                iMXLib imx = new iMXLib();
                // In the ROM kernel each of these calls fails: the flags read back false, the
                // capacity is 0, and the flash calls return false.
                imx.EnableBISwap = imx.EnableInterleave = imx.EnableBBT = imx.EnableLBA = true;

                Assert.Equal(Enumerable.Repeat(ramKernel, 4), new[] { imx.EnableBISwap, imx.EnableInterleave, imx.EnableBBT, imx.EnableLBA });
                // 0x04000000 bytes is the 64 MB the board reports as its capacity.
                Assert.Equal(ramKernel ? 0x04000000 : 0, imx.GetFlashCapacity());
                Assert.Equal(ramKernel, imx.InitFlash());
                Assert.Equal(ramKernel, imx.EraseFlash(0, 0x1000));
                Assert.Equal(ramKernel, imx.ProgramFlash(0, new byte[0x1000], false));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ProgramFlash_WritesSeveralCommandsAtTheAddress(bool verify)
        {
            using (SimulatedBoard board = new SimulatedBoard("rkl"))
            {
                iMXLib imx = new iMXLib();
                List<uint> progress = new List<uint>();
                imx.Progress += percentage => progress.Add(percentage);
                imx.ReadTimeout = 1234;
                byte[] data = SimulatedBoard.Bytes(0x500000, 2);

                Assert.True(imx.ProgramFlash(0x100000, data, verify));
                Assert.Equal(100u, progress.Last());
                Assert.Equal(data, board.ReadFlash(0x100000, data.Length));
                Assert.Equal(1234u, imx.ReadTimeout);

                // The same image over two calls: the first half ends at 50, the second at 100.
                int half = data.Length / 2;
                // The last two arguments are the whole image's length and this part's start within
                // it, so the percentages are reckoned against the full image.
                Assert.True(imx.ProgramFlash(0x100000, data.SubArray(0, half), verify, data.Length, 0));
                Assert.Equal(50u, progress.Last());
                Assert.True(imx.ProgramFlash(0x100000 + (uint)half, data.SubArray(half, half), verify, data.Length, half));
                Assert.Equal(100u, progress.Last());
            }
        }

        [Fact]
        public void EraseFlash_TurnsOnlyTheRangeTo0xFF()
        {
            using (SimulatedBoard board = new SimulatedBoard("rkl"))
            {
                iMXLib imx = new iMXLib();
                List<uint> progress = new List<uint>();
                byte[] data = SimulatedBoard.Bytes(0x60000, 3);
                // The data is programmed before Progress is subscribed, so only the erase's
                // percentages are recorded.
                Assert.True(imx.ProgramFlash(0x40000, data, false));
                imx.Progress += percentage => progress.Add(percentage);

                // Only the first 0x40000 of the 0x60000 programmed bytes are erased; the last
                // 0x20000 must stay as programmed.
                Assert.True(imx.EraseFlash(0x40000, 0x40000));
                Assert.Equal(100u, progress.Last());
                byte[] flash = board.ReadFlash(0x40000, data.Length);
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 0x40000), flash.Take(0x40000));
                Assert.Equal(data.Skip(0x40000), flash.Skip(0x40000));
            }
        }
    }
}
