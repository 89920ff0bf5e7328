/*
 * Computes where each boot image lives in flash for a given boot source, as offsets from
 * CSP_BASE_ADDRESS plus a maximum size per region, all set once in the constructor. Regions sit
 * back to back, each starting where the previous one ends, rounded up by AlignUp where needed; NK
 * takes all space left up to a fixed end.
 */
namespace Topaz_Flasher
{
    public class FlashAddresses
    {
        public uint CSP_BASE_ADDRESS { get; private set; }

        public uint XldrOffset { get; private set; }
        public uint XldrMaxSize { get; private set; }
        public uint EbootOffset { get; private set; }
        public uint EbootMaxSize { get; private set; }
        public uint NkOffset { get; private set; }
        public uint NkMaxSize { get; private set; }
        public uint BootConfigOffset { get; private set; }
        public uint BootConfigMaxSize { get; private set; }
        public uint SplashImageOffset { get; private set; }
        public uint SplashImageMaxSize { get; private set; }

        /// <summary>
        /// Rounds addr up to a multiple of size, which must be a power of two for the mask to work;
        /// AlignUp(0x1000, 0x20000) gives 0x20000, and aligned values stay unchanged.
        /// </summary>
        private uint AlignUp(uint addr, uint size) =>
            (addr + size - 1) & ~(size - 1);

        public FlashAddresses(BOOT_SOURCE bootSource)
        {
            switch (bootSource)
            {
                // Splash ends at 0x41800 + 768066 = 0xFD042, so 1024-byte alignment puts NK at
                // 0xFD400.
                case BOOT_SOURCE.BOOT_SDMMC:
                    CSP_BASE_ADDRESS = 0x93700000u; //SDMMC area
                    XldrOffset = 0x400;
                    XldrMaxSize = 4 * 1024;
                    EbootOffset = XldrOffset + XldrMaxSize;
                    EbootMaxSize = 256 * 1024;
                    BootConfigOffset = EbootOffset + EbootMaxSize;
                    BootConfigMaxSize = 1024;
                    SplashImageOffset = BootConfigOffset + BootConfigMaxSize;
                    SplashImageMaxSize = 800 * 480 * 2 + 66;
                    NkOffset = AlignUp(SplashImageOffset + SplashImageMaxSize, 1024);
                    NkMaxSize = 0x04000000 - NkOffset;
                    break;
                // Every region starts on a 128 KiB boundary, and splash precedes boot config here:
                // splash ends at 0x11B842, giving boot config 0x120000 and NK 0x140000.
                default:
                    CSP_BASE_ADDRESS = 0x91300000u;
                    XldrOffset = 0;
                    XldrMaxSize = 4 * 1024;
                    EbootOffset = AlignUp(XldrOffset + XldrMaxSize, 128 * 1024);
                    EbootMaxSize = 256 * 1024;
                    SplashImageOffset = AlignUp(EbootOffset + EbootMaxSize, 128 * 1024);
                    SplashImageMaxSize = 800 * 480 * 2 + 66;
                    BootConfigOffset = AlignUp(SplashImageOffset + SplashImageMaxSize, 128 * 1024);
                    BootConfigMaxSize = 1024;
                    NkOffset = AlignUp(BootConfigOffset + BootConfigMaxSize, 128 * 1024);
                    NkMaxSize = 0x02400000 - NkOffset;
                    break;
            }
        }
    }
}
