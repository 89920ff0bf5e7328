using Xunit;

namespace Topaz_Flasher.Tests
{
    public class FlashAddressesTests
    {
        /// <summary>
        /// CSP base, then the XLDR, EBOOT, boot config, splash and NK offsets, then NK's max size.
        /// NAND starts every image on a 128 KB boundary; SD/MMC packs them after one another.
        /// </summary>
        [Theory]
        [InlineData(BOOT_SOURCE.BOOT_NAND, new uint[] { 0x91300000, 0, 0x20000, 0x120000, 0x60000, 0x140000, 0x02400000 - 0x140000 })]
        [InlineData(BOOT_SOURCE.BOOT_SDMMC, new uint[] { 0x93700000, 0x400, 0x1400, 0x41400, 0x41800, 0xFD400, 0x04000000 - 0xFD400 })]
        public void FlashAddresses_GiveTheLayoutOfTheBootSource(BOOT_SOURCE bootSource, uint[] layout)
        {
            FlashAddresses a = new FlashAddresses(bootSource);
            Assert.Equal(layout, new[] { a.CSP_BASE_ADDRESS, a.XldrOffset, a.EbootOffset, a.BootConfigOffset,
                                         a.SplashImageOffset, a.NkOffset, a.NkMaxSize });
        }
    }
}
