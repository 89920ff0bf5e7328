using Xunit;

namespace Topaz_Flasher.Tests
{
    public class FlashAddressesTests
    {
        [Fact]
        public void Nand_StartsEveryImageOn128KBoundaries()
        {
            FlashAddresses nand = new FlashAddresses(BOOT_SOURCE.BOOT_NAND);
            Assert.Equal(
                new uint[] { 0x91300000, 0, 0x20000, 0x60000, 0x120000, 0x140000, 0x02400000 - 0x140000 },
                new[] { nand.CSP_BASE_ADDRESS, nand.XldrOffset, nand.EbootOffset, nand.SplashImageOffset,
                        nand.BootConfigOffset, nand.NkOffset, nand.NkMaxSize });
        }

        [Fact]
        public void SdMmc_PacksTheImagesAfterOneAnother()
        {
            FlashAddresses sd = new FlashAddresses(BOOT_SOURCE.BOOT_SDMMC);
            Assert.Equal(
                new uint[] { 0x93700000, 0x400, 0x1400, 0x41400, 0x41800, 0xFD400, 0x04000000 - 0xFD400 },
                new[] { sd.CSP_BASE_ADDRESS, sd.XldrOffset, sd.EbootOffset, sd.BootConfigOffset,
                        sd.SplashImageOffset, sd.NkOffset, sd.NkMaxSize });
        }
    }
}
