namespace Topaz_Flasher
{
    /// <summary>
    /// Where the board boots from, and so which layout FlashAddresses gives. Settings.BootSource
    /// keeps it as a byte.
    /// </summary>
    public enum BOOT_SOURCE : byte
    {
        BOOT_NAND = 0,
        BOOT_SDMMC = 1
    }
}
