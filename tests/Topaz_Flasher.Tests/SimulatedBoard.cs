using System;
using System.IO;
using Xunit;

// The tests share Settings.Default and the stand-in's environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Topaz_Flasher.Tests
{
    /// <summary>
    /// Points the WinUSBDevice stand-in at a flash file of this test's own and starts the next
    /// board in the given kernel; makes the test's image files.
    /// </summary>
    sealed class SimulatedBoard : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "topaz-test-" + Guid.NewGuid());

        public string FlashPath => Path.Combine(folder, "board.flash");

        public SimulatedBoard(string kernel = null)
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("TOPAZ_BOARD_FLASH", FlashPath);
            Environment.SetEnvironmentVariable("TOPAZ_BOARD_KERNEL", kernel);
        }

        public static byte[] Bytes(int length, int seed)
        {
            byte[] data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        public string Image(string name, byte[] data)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        public byte[] ReadFlash(uint address, int length)
        {
            using (FileStream flash = File.OpenRead(FlashPath))
            {
                byte[] data = new byte[length];
                flash.Position = address;
                Assert.Equal(length, flash.Read(data, 0, length));
                return data;
            }
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }
    }
}
