/*
 * Drives a target board over WinUSB with two packet formats. ROM-kernel requests (WriteMemory,
 * Jump2Rak, and SendCommand2Rok with the DownloadImage that uses it) are four 32-bit words
 * flattened by ToByteArray and answered with four-byte acknowledgements. RKL requests are built by
 * Command.PackCommand as 16 big-endian bytes and answered with 8-byte replies that Response
 * decodes. Every public operation writes a request on the single shared usbTopaz and then blocks
 * reading its replies, so operations must run one at a time. Long transfers raise Progress with a
 * percentage, and device attach and detach notices are forwarded as TopazConnected and
 * TopazDisconnected.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Topaz_Flasher
{
  /// <summary>
  /// Holds one WinUSB device wrapper and four cached option flags; each flag mirrors only the last
  /// value the device acknowledged, and nothing here reads the flags back from the target.
  /// </summary>
  class iMXLib
  {
    /// <summary>
    /// The high byte of each code groups the commands the same way as CMD_FLASH, CMD_FUSE,
    /// CMD_COMMON and CMD_EXTEND below (0x00xx flash through 0x03xx extended); PackCommand writes
    /// the value big-endian into bytes 2 and 3 of the packet.
    /// </summary>
    public enum PROTOCOL_COMMAND : ushort
    {
      CMD_FLASH_INITIAL       = 0x0001,
      CMD_FLASH_ERASE         = 0x0002,
      CMD_FLASH_DUMP          = 0x0003,
      CMD_FLASH_PROGRAM       = 0x0004,
      CMD_FLASH_PROGRAM_UB    = 0x0005,
      CMD_FLASH_GET_CAPACITY  = 0x0006,
      
      CMD_FUSE_READ           = 0x0101,
      CMD_FUSE_SENSE          = 0x0102,
      CMD_FUSE_OVERRIDE       = 0x0103,
      CMD_FUSE_PROGRAM        = 0x0104,
      
      CMD_RESET               = 0x0201,
      CMD_DOWNLOAD            = 0x0202,
      CMD_EXECUTE             = 0x0203,
      CMD_GETVER              = 0x204,

      CMD_COM2USB		        = 0x0301,
      CMD_SWAP_BI		        = 0x0302,
      CMD_FL_BBT	          = 0x0303,
      CMD_FL_INTLV	        = 0x0304,
      CMD_FL_LBA	          = 0x0305
    };

    const String TOPAZ_DEVICE_GUID = "aa8bb3b9-e357-46e7-8f85-300d8018937f";
    /// <summary>
    /// Largest single bulk write used when streaming image data; a 40000-byte image goes out as
    /// 16384, 16384 and 7232 bytes.
    /// </summary>
    const int CHUNK_SIZE = 16384;

    // ROMKernel
    const UInt16 RAM_KERNEL_ACK_SIZE = 8;
    /// <summary>
    /// ROM-kernel command codes sit in the low 16 bits of the first word given to ToByteArray, so
    /// on a little-endian host they become the first two bytes of the 16-byte packet.
    /// </summary>
    const UInt16 ROM_KERNEL_CMD_GET_STAT = 0x505;
    const UInt16 ROM_KERNEL_CMD_RD_MEM = 0x101;
    const UInt16 ROM_KERNEL_CMD_WR_MEM = 0x202;
    const UInt16 ROM_KERNEL_CMD_RE_ENUM = 0x909;
    const UInt16 ROM_KERNEL_CMD_WR_FILE = 0x0404;
    const UInt16 ROM_KERNEL_CMD_COMPLETE = 0x0;
    const UInt16 ROM_KERNEL_CMD_SIZE = 16;

    /// <summary>
    /// File-type byte that SendCommand2Rok places in the last byte of a write-file command.
    /// </summary>
    const Byte ROM_KERNEL_WF_FT_CSF = 0xCC;
    const Byte ROM_KERNEL_WF_FT_DCD = 0xEE;
    const Byte ROM_KERNEL_WF_FT_APP = 0xAA;
    const Byte ROM_KERNEL_WF_FT_OTH = 0x0;

    // RKL
    const Int32 MAX_SIZE_PER_FLASH_COMMAND = 0x200000;  // 2MByte
    /// <summary>
    /// Four-byte acknowledgements are compared after BitConverter.ToUInt32, which uses host byte
    /// order, so these values are the host-order reading of the bytes the device sends.
    /// </summary>
    const UInt32 COMMAND_ACK_PROD   = 0x12343412;
    const UInt32 COMMAND_ACK        = 0x56787856;
    const UInt32 WRITE_ACK          = 0x128A8A12;

    /// <summary>
    /// Written into the first two bytes of every packed RKL command.
    /// </summary>
    const UInt16 RKL_COMMAND_MAGIC  = 0x0606;
    const UInt16 ERROR_COMMAND      = 0xffff;
    const UInt16 RET_SUCCESS        = 0;
    const UInt16 FLASH_PARTLY       = 0x1;
    const UInt16 FUSE_PARTLY        = 0x1;

    // Flash Status ACK
    const UInt16 FLASH_ERASE        = 2;
    /// <summary>
    /// Status values seen in Response.ACK while erasing and programming; progress reports with
    /// these codes carry a byte count in DataLength.
    /// </summary>
    const UInt16 FLASH_VERIFY       = 3;
    const int FLASH_FAILED          = 4;
    const int FLASH_ECC_FAILED      = 5;

    const int FLASH_ERROR_NO        = 0;
    const int FLASH_ERROR_READ      = 100;
    const int FLASH_ERROR_ECC       = 101;
    const int FLASH_ERROR_PROG      = 102;
    const int FLASH_ERROR_ERASE     = 103;
    const int FLASH_ERROR_VERIFY    = 104;
    const int FLASH_ERROR_INIT      = 105;
    const int FLASH_ERROR_OVER_ADDR = 106;
    /// <summary>
    /// EraseFlash treats this code as success, the same as RET_SUCCESS.
    /// </summary>
    const int FLASH_ERROR_PART_ERASE= 107;
    const int FLASH_ERROR_EOF       = 108;

    const UInt16 CMD_FLASH = 0;
    const UInt16 CMD_FUSE = 1;
    const UInt16 CMD_COMMON = 2;
    const UInt16 CMD_EXTEND = 3;

    /// <summary>
    /// Every method shares this one device and pairs a blocking write with the reads that follow
    /// it, so operations must not overlap.
    /// </summary>
    private WinUSBDevice.WinUSBDevice usbTopaz;

    /// <summary>
    /// Configures the wrapper before any transfer: reads use pipe index 2 and writes pipe index 1,
    /// both with 1000 ms timeouts, and attach and detach notices are routed to this class's
    /// handlers.
    /// </summary>
    public iMXLib()
    {
      usbTopaz = new WinUSBDevice.WinUSBDevice();
      usbTopaz.DeviceGuid       = new Guid(TOPAZ_DEVICE_GUID);
      usbTopaz.PipeReadIndex    = 0x02;
      usbTopaz.PipeWriteIndex   = 0x01;

      usbTopaz.SharedDevice     = null;

      usbTopaz.ReadTimeout      = 1000;
      usbTopaz.WriteTimeout     = 1000;

      usbTopaz.DeviceAttach  += new WinUSBDevice.WinUSBDevice.OnDeviceNotificationDelegate(usbTopaz_DeviceAttach);
      usbTopaz.DeviceDetach  += new WinUSBDevice.WinUSBDevice.OnDeviceNotificationDelegate(usbTopaz_DeviceDetach);
    }

    ~iMXLib()
    {
      Dispose();
    }

    public void Dispose()
    {
      usbTopaz.Dispose();
    }

    /// Event fired when target platform is attached
    public delegate void TopazAttached();
    public event TopazAttached TopazConnected;

    /// Event fired when target platform is detached
    public delegate void TopazDetached();
    public event TopazDetached TopazDisconnected;

    /// <summary>
    /// Forwards the wrapper's attach notice; with no subscriber it does nothing.
    /// </summary>
    void usbTopaz_DeviceAttach()
    {
      if (TopazConnected != null)
        TopazConnected();
    }

    void usbTopaz_DeviceDetach()
    {
      if (TopazDisconnected != null)
        TopazDisconnected();
    }

    /// Event fired to report the progress of an operation
    public delegate void UpdateProgress(UInt32 Percentage);
    public event UpdateProgress Progress;

    /// <summary>
    /// Reports the wrapper's Attached state directly; nothing is cached here.
    /// </summary>
    public bool Connected
    {
      get { return usbTopaz.Attached; }
    }

    /// Timeout value for read operation in milliseconds.
    public UInt32 ReadTimeout
    {
      get { return usbTopaz.ReadTimeout; }
      set { usbTopaz.ReadTimeout = value; }
    }

    /// Timeout for the write operation in milliseconds. 
    public UInt32 WriteTimeout
    {
      get { return usbTopaz.WriteTimeout; }
      set { usbTopaz.WriteTimeout = value; }
    }

    private bool flagBISwap = false;
    /// <summary>
    /// The getter returns the cached flag. The setter sends CMD_SWAP_BI with Param1 set to 1 or 0
    /// and updates the flag only when an 8-byte reply with ACK RET_SUCCESS arrives, so a failed or
    /// timed-out exchange keeps the old value without any error.
    /// </summary>
    public bool EnableBISwap
    {
      get { return flagBISwap; }
      set
      {
        Command cmd = new Command(PROTOCOL_COMMAND.CMD_SWAP_BI, 0x0, value == true ? (UInt16)1 : (UInt16)0);
        Byte[] send = cmd.PackCommand();
        if (send.Length == usbTopaz.WriteBlocking(send))
        {
          Byte[] buffer = usbTopaz.ReadBlocking(RAM_KERNEL_ACK_SIZE);
          if (RAM_KERNEL_ACK_SIZE == buffer.Length)
          {
            Response response = new Response();
            response.UnpackResponse(buffer);
            if (response.ACK == RET_SUCCESS)
              flagBISwap = value;
          }
        }
      }
    }

    private bool flagInterleave = false;
    /// <summary>
    /// Same exchange as EnableBISwap, using CMD_FL_INTLV.
    /// </summary>
    public bool EnableInterleave
    {
      get { return flagInterleave; }
      set
      {
        Command cmd = new Command(PROTOCOL_COMMAND.CMD_FL_INTLV, 0x0, value == true ? (UInt16)1 : (UInt16)0);
        Byte[] send = cmd.PackCommand();
        if (send.Length == usbTopaz.WriteBlocking(send))
        {
          Byte[] buffer = usbTopaz.ReadBlocking(RAM_KERNEL_ACK_SIZE);
          if (RAM_KERNEL_ACK_SIZE == buffer.Length)
          {
            Response response = new Response();
            response.UnpackResponse(buffer);
            if (response.ACK == RET_SUCCESS)
              flagInterleave = value;
          }
        }
      }
    }

    private bool flagBBT = false;
    /// <summary>
    /// Same exchange as EnableBISwap, using CMD_FL_BBT.
    /// </summary>
    public bool EnableBBT
    {
      get { return flagBBT; }
      set
      {
        Command cmd = new Command(PROTOCOL_COMMAND.CMD_FL_BBT, 0x0, value == true ? (UInt16)1 : (UInt16)0);
        Byte[] send = cmd.PackCommand();
        if (send.Length == usbTopaz.WriteBlocking(send))
        {
          Byte[] buffer = usbTopaz.ReadBlocking(RAM_KERNEL_ACK_SIZE);
          if (RAM_KERNEL_ACK_SIZE == buffer.Length)
          {
            Response response = new Response();
            response.UnpackResponse(buffer);
            if (response.ACK == RET_SUCCESS)
              flagBBT = value;
          }
        }
      }
    }

    private bool flagLBA = false;
    /// <summary>
    /// Same exchange as EnableBISwap, using CMD_FL_LBA.
    /// </summary>
    public bool EnableLBA
    {
      get { return flagLBA; }
      set
      {
        Command cmd = new Command(PROTOCOL_COMMAND.CMD_FL_LBA, 0x0, value == true ? (UInt16)1 : (UInt16)0);
        Byte[] send = cmd.PackCommand();
        if (send.Length == usbTopaz.WriteBlocking(send))
        {
          Byte[] buffer = usbTopaz.ReadBlocking(RAM_KERNEL_ACK_SIZE);
          if (RAM_KERNEL_ACK_SIZE == buffer.Length)
          {
            Response response = new Response();
            response.UnpackResponse(buffer);
            if (response.ACK == RET_SUCCESS)
              flagLBA = value;
          }
        }
      }
    }

    /// <summary>
    /// Builds a 16-byte ROM-kernel write and succeeds only if the device answers COMMAND_ACK and
    /// then WRITE_ACK. With address 0x12345678, format 0x20 and data 0xAABBCCDD, a little-endian
    /// host sends 02 02 12 34 56 78 20 00 00 00 00 AA BB CC DD 00: command, address most
    /// significant byte first, format byte, then data big-endian at offset 11.
    /// </summary>
    public bool WriteMemory(UInt32 address, UInt32 data, UInt32 format)
    {
      Boolean ret = false;
      UInt32[] cmd = new UInt32[4];
      // The masks and shifts move bytes within each word so that, once ToByteArray lays the words
      // out little-endian, multi-byte fields appear most significant byte first.
      cmd[0] = ((address & 0x00ff0000) << 8 |
                (address & 0xff000000) >> 8 |
                ROM_KERNEL_CMD_WR_MEM);

      cmd[1] = ((format & 0xff) << 16 |
                (address & 0xff) << 8 |
                (address & 0xff00) >> 8);

      cmd[2] = (data & 0xff000000);

      cmd[3] = ((data & 0x00ff0000) >> 16 |
                (data & 0x0000ff00)|
                (data & 0x000000ff) << 16);

      Byte[] send = ToByteArray(cmd);
      if (send.Length == usbTopaz.WriteBlocking(send))
      {
        // The second read happens only after the first ack matches; either read coming back short
        // makes the result false.
        Byte[] buffer = usbTopaz.ReadBlocking(4);
        if (4 == buffer.Length && 
            COMMAND_ACK == BitConverter.ToUInt32(buffer, 0))
        {
          buffer = usbTopaz.ReadBlocking(4);
          ret = (4 == buffer.Length &&
                 WRITE_ACK == BitConverter.ToUInt32(buffer, 0));
        }
      }
      return ret;
    }

    /// <summary>
    /// Sends a GET_STAT command (0x505 in the low half of the first word, every other byte zero)
    /// and returns true only if the four-byte reply reads as 0x88888888.
    /// </summary>
    public bool Jump2Rak()
    {
      Boolean ret = false;
      UInt32[] cmd = new UInt32[4];

      cmd[0] = ROM_KERNEL_CMD_GET_STAT;

      Byte[] send = ToByteArray(cmd);
      if (send.Length == usbTopaz.WriteBlocking(send))
      {
        Byte[] buffer = usbTopaz.ReadBlocking(4);
        if (4 == buffer.Length)
          ret = (0x88888888 == BitConverter.ToUInt32(buffer, 0));
      }
      return ret;
    }

    /// <summary>
    /// Streams the whole image as one write-file command of type OTH, then issues a second
    /// write-file of type APP for 1024 bytes at the same address and resends the first 1024 bytes
    /// of the image, so the image must be at least 1024 bytes long. Any short chunk write returns
    /// false at once.
    /// </summary>
    public bool DownloadImage(UInt32 address, byte[] data)
    {
      Boolean ret = false;

      // Send command to download
      int length = data.Length;
      int index = 0;
      if (SendCommand2Rok(address, (UInt32)length, ROM_KERNEL_WF_FT_OTH))
      {
        while (length > 0)
        {
          // Progress uses a truncated percentage: for 40000 bytes the three chunks report 40, 81
          // and 100.
          Int32 cLength = Math.Min(length, CHUNK_SIZE);
          Int32 dLength = usbTopaz.WriteBlocking(data.SubArray(index, cLength));
          if (cLength != dLength)
            return false;
          index += dLength;
          length -= dLength;

          // Update the display
          if (Progress != null)
            Progress((UInt32)((double)index * 100 / (double)data.Length));
        }

        // Now we jump to the application
        if (length == 0 &&
            SendCommand2Rok(address, 1024, ROM_KERNEL_WF_FT_APP) &&
            1024 == usbTopaz.WriteBlocking(data.SubArray(0, 1024)))
        {
          ret = true;
        }
      }
      return ret;
    }

    /// <summary>
    /// Only checks that the reset command was written in full; no reply is read.
    /// </summary>
    public bool Reset()
    {
      Command cmd = new Command(PROTOCOL_COMMAND.CMD_RESET);
      Byte[] send = cmd.PackCommand();

      return (send.Length == usbTopaz.WriteBlocking(send));
    }

    /// <summary>
    /// Returns true only for an 8-byte reply whose ACK is RET_SUCCESS; a timeout, short read or any
    /// other code gives false.
    /// </summary>
    public bool InitFlash()
    {
      bool ret = false;
      Command cmd = new Command(PROTOCOL_COMMAND.CMD_FLASH_INITIAL);
      Byte[] send = cmd.PackCommand();

      if (send.Length == usbTopaz.WriteBlocking(send))
      {
        Byte[] buffer = usbTopaz.ReadBlocking(RAM_KERNEL_ACK_SIZE);
        if (RAM_KERNEL_ACK_SIZE == buffer.Length)
        {
          Response response = new Response();
          response.UnpackResponse(buffer);
          ret = (RET_SUCCESS == response.ACK);
        }
      }
      return ret;
    }

    /// <summary>
    /// The capacity arrives in the reply's DataLength field; 0 is returned on any failure, so a 0
    /// result cannot be told apart from an error.
    /// </summary>
    public int GetFlashCapacity()
    {
      int ret = 0;
      Command cmd = new Command(PROTOCOL_COMMAND.CMD_FLASH_GET_CAPACITY);
      Byte[] send = cmd.PackCommand();

      if (send.Length == usbTopaz.WriteBlocking(send))
      {
        Byte[] buffer = usbTopaz.ReadBlocking(RAM_KERNEL_ACK_SIZE);
        if (RAM_KERNEL_ACK_SIZE == buffer.Length)
        {
          Response response = new Response();
          response.UnpackResponse(buffer);
          if (response.ACK == RET_SUCCESS)
            ret = (int)response.DataLength;
        }
      }
      return ret;
    }

    /// <summary>
    /// Sends one erase command with the address in Address and the size in Param1, then keeps
    /// reading 8-byte status replies. Each FLASH_ERASE reply raises Progress and adds its
    /// DataLength to the erased count. RET_SUCCESS or FLASH_ERROR_PART_ERASE ends with 100 percent
    /// and true; any other code or a short read ends with false.
    /// </summary>
    public bool EraseFlash(UInt32 address, UInt32 size)
    {
      bool ret = false;
      Command cmd = new Command(PROTOCOL_COMMAND.CMD_FLASH_ERASE, address, size);
      Byte[] send = cmd.PackCommand();
      UInt32 nCount = 0;

      if (send.Length == usbTopaz.WriteBlocking(send))
      {
        while(true)
        {
          Byte[] buffer = usbTopaz.ReadBlocking(RAM_KERNEL_ACK_SIZE);
          if (RAM_KERNEL_ACK_SIZE != buffer.Length)
            break;
          Response response = new Response();
          response.UnpackResponse(buffer);
          // Progress here uses the count from earlier replies, because nCount grows only after
          // this branch: with size 0x40000 and four 0x10000-byte reports the events read 0, 25, 50
          // and 75 before the final 100.
          if (response.ACK == FLASH_ERASE )
          {
            // Broadcast an event informing that chunk is erased.
            if (Progress != null)
              Progress((UInt32)((double)nCount * 100 / (double)size));
          }
          else if (response.ACK == RET_SUCCESS || 
                   response.ACK == FLASH_ERROR_PART_ERASE )
          {
            // Broadcast an event informing that erasing is complete.
            if (Progress != null)
              Progress(100);

            ret = true;
            break;
          }
          else
            break;  // Anything else is just plain error.

          nCount += response.DataLength;
        }
      }

      return ret;
    }

    /// <summary>
    /// Programs a single buffer, with progress measured against its own length.
    /// </summary>
    public bool ProgramFlash(UInt32 address, byte[] data, bool verify)
    {
      return ProgramFlash(address, data, verify, 0, 0);
    }

    /// <summary>
    /// Writes data in commands of at most 2 MB. For each command it sends CMD_FLASH_PROGRAM,
    /// requires a RET_SUCCESS ack, streams the bytes in 16 KB writes and ends with a zero-length
    /// write. It then collects FLASH_PARTLY or RET_SUCCESS reports until cLength bytes are
    /// confirmed, and checks the final status, comparing any checksum with MakeChecksum of the
    /// chunk. total and done replace the buffer length and starting count on the progress scale.
    /// </summary>
    public bool ProgramFlash(UInt32 address, byte[] data, bool verify, int total, int done)
    {
      bool ret = false;
      // Each byte is counted once when sent, once when the device reports it programmed and, with
      // verify, once more when verified, hence the factor 3 or 2. For a 5 MB buffer with verify
      // and total 0 the scale is 15728640, and the buffer goes out as 2097152, 2097152 and 1048576
      // bytes.
      int totalLength = (total == 0) ? (data.Length * (verify ? 3 : 2)) : (total * (verify ? 3 : 2));
      int nCount = done * (verify ? 3 : 2);
      int length = data.Length;

      do
      {
        // Cleared on every pass so that any break below leaves the call failing and ends the outer
        // loop.
        ret = false;
        Int32 cLength = Math.Min(length, MAX_SIZE_PER_FLASH_COMMAND);
        // Param2 bits: 0x1 always, 0x10000 when verifying, and 0x100 on every command except the
        // first chunk of a call made with done equal to 0.
        UInt32 param = FLASH_PARTLY;
        if (verify)
          param |= 0x00010000;

        if (length < data.Length)
          param |= 0x100;

        if (done > 0)
          param |= 0x100;

        // length counts the bytes still to be sent, so data.Length - length is where the current
        // command's bytes start.
        byte[] chunk = data.SubArray(data.Length - length, cLength);
        Command cmd = new Command(PROTOCOL_COMMAND.CMD_FLASH_PROGRAM, address, (UInt32)cLength, param);
        Byte[] send = cmd.PackCommand();

        if (send.Length == usbTopaz.WriteBlocking(send))
        {
          Byte[] buffer = usbTopaz.ReadBlocking(RAM_KERNEL_ACK_SIZE);
          if (RAM_KERNEL_ACK_SIZE != buffer.Length)
            break;
          Response response = new Response();
          response.UnpackResponse(buffer);
          if (response.ACK != RET_SUCCESS)
            break;

          #region Send buffer to flash
          int count = cLength;
          int index = 0;
          while (count > 0)
          {
            Int32 cLen = Math.Min(count, CHUNK_SIZE);
            Int32 dLen = usbTopaz.WriteBlocking(chunk.SubArray(index, cLen));
            // A short write stops streaming with count above zero, which skips all reply handling
            // and leaves ret false.
            if (cLen != dLen)
              break;
            index += dLen;
            count -= dLen;
            nCount += dLen;

            // Update the display
            if (Progress != null)
              Progress((UInt32)((double)nCount * 100 / (double)totalLength));
          }
          #endregion
          // Send zero data packet to terminate the bulk packat
          usbTopaz.WriteBlocking(new Byte[0]);

          #region Check response buffer
          if (count == 0)
          {
            // Wait till the download is complete
            do
            {
              // count, run down to zero by streaming, now climbs again by each reply's DataLength
              // until it reaches cLength; nCount gets the same amount for progress.
              buffer = usbTopaz.ReadBlocking(RAM_KERNEL_ACK_SIZE);
              if (RAM_KERNEL_ACK_SIZE != buffer.Length)
                break;
              response.UnpackResponse(buffer);
              if (response.ACK != FLASH_PARTLY && response.ACK != RET_SUCCESS)
                break;

              count += (int)response.DataLength;
              nCount += (int)response.DataLength;
              // Update the display
              if (Progress != null)
                Progress((UInt32)((double)nCount * 100 / (double)totalLength));
            } while (count < cLength);

            if (count >= cLength)
            {
              // Flashing is complete.
              uint tmp = usbTopaz.ReadTimeout;
              // Final status replies get a 5000 ms timeout; the caller's timeout is saved in tmp
              // and restored afterwards.
              usbTopaz.ReadTimeout = 5000;

              // With verify, a second round of FLASH_VERIFY or RET_SUCCESS reports must again
              // reach cLength before one last reply carries the checksum.
              if (verify)
              {
                count = 0;
                do
                {
                  buffer = usbTopaz.ReadBlocking(RAM_KERNEL_ACK_SIZE);
                  if (RAM_KERNEL_ACK_SIZE != buffer.Length)
                    break;
                  response.UnpackResponse(buffer);
                  if (response.ACK != FLASH_VERIFY && response.ACK != RET_SUCCESS)
                    break;

                  count += (int)response.DataLength;
                  nCount += (int)response.DataLength;
                  // Update the display
                  if (Progress != null)
                    Progress((UInt32)((double)nCount * 100 / (double)totalLength));
                } while (count < cLength);

                if (count >= cLength)
                {
                  // Compare checksum
                  buffer = usbTopaz.ReadBlocking(RAM_KERNEL_ACK_SIZE);
                  if (RAM_KERNEL_ACK_SIZE == buffer.Length)
                  {
                    response.UnpackResponse(buffer);
                    if (response.ACK == RET_SUCCESS)
                      ret = (response.CheckSum == MakeChecksum(chunk));
                  }
                }
              }
              else    // Flash without verification
              {
                // Without verify the device may still send a FLASH_VERIFY status; the next reply
                // is then read and its checksum compared. Otherwise success means this single
                // reply was RET_SUCCESS.
                buffer = usbTopaz.ReadBlocking(RAM_KERNEL_ACK_SIZE);
                if (RAM_KERNEL_ACK_SIZE == buffer.Length)
                {
                  response.UnpackResponse(buffer);
                  if (response.ACK == FLASH_VERIFY)
                  {
                    buffer = usbTopaz.ReadBlocking(RAM_KERNEL_ACK_SIZE);
                    if (RAM_KERNEL_ACK_SIZE == buffer.Length)
                      response.UnpackResponse(buffer);

                    if (response.ACK == RET_SUCCESS)
                      ret = (response.CheckSum == MakeChecksum(chunk));
                   }
                  else
                    ret = (RET_SUCCESS == response.ACK);
                }
              }
              usbTopaz.ReadTimeout = tmp;
            }
          }
          #endregion
        }

        // Address and remaining length advance even after a failure, but the loop condition stops
        // once ret is false.
        length -= cLength;
        address += (uint)cLength;

      } while (ret && length > 0);

      return ret;
    }

    /// <summary>
    /// Sends CMD_GETVER and accepts two reply shapes. If the first four bytes read as COMMAND_ACK
    /// or WRITE_ACK, the same acknowledgements WriteMemory and SendCommand2Rok expect, it returns
    /// true with model null and mxType -1. Otherwise a RET_SUCCESS response supplies mxType from
    /// its CheckSum field and the model length from DataLength, and that many ASCII bytes are read
    /// next; a zero length returns false.
    /// </summary>
    public bool GetRKLVersion(out String model, out int mxType)
    {
      bool ret = false;
      Command cmd = new Command(PROTOCOL_COMMAND.CMD_GETVER);
      Byte[] send = cmd.PackCommand();

      model = null;
      mxType = -1;

      if (send.Length == usbTopaz.WriteBlocking(send))
      {
        Byte[] buffer = usbTopaz.ReadBlocking(RAM_KERNEL_ACK_SIZE);
        if (buffer.Length >= 4)
        {
          #region Prenormal
          if ((COMMAND_ACK == BitConverter.ToUInt32(buffer, 0)) ||
              (WRITE_ACK == BitConverter.ToUInt32(buffer, 0)))
          {
            ret = true;
          }
          #endregion
          else
          {
            #region Normal
            Response response = new Response();
            response.UnpackResponse(buffer);
            if (response.ACK == RET_SUCCESS)
            {
              int count = (int)response.DataLength;
              mxType = response.CheckSum;
              if (count > 0)
              {
                Byte[] data = usbTopaz.ReadBlocking(count);
                if (data.Length == count)
                {
                  model = new String(Encoding.ASCII.GetChars(data));
                  ret = true;
                }
              }
            }
            #endregion
          }
        }
      }

      return ret;
    }

    #region Utilities
    /// <summary>
    /// Builds a ROM-kernel write-file command. For address 0x12345678, byteCount 0x00010400 and
    /// type 0xAA, a little-endian host sends 04 04 12 34 56 78 00 00 01 04 00 00 00 00 00 AA: the
    /// command, the address big-endian, the byte count big-endian in bytes 7 to 10, and the type in
    /// the last byte. Returns true only when the reply is COMMAND_ACK.
    /// </summary>
    bool SendCommand2Rok(UInt32 address, UInt32 byteCount, byte type)
    {
      bool ret = false;
      UInt32[] cmd = new UInt32[4];
      cmd[0] = ((address & 0x00ff0000) << 8 | 
                (address & 0xff000000) >> 8 |
                ROM_KERNEL_CMD_WR_FILE);

      cmd[1] = ((byteCount & 0xff000000) |
                (address & 0xff) << 8 | 
                (address & 0xff00) >> 8);

      cmd[2] = ((byteCount & 0xff) << 16 | 
                (byteCount & 0xff00) |
                (byteCount & 0xff0000) >> 16);

      cmd[3] = (uint)(type << 24);

      Byte[] send = ToByteArray(cmd);

      if (send.Length == usbTopaz.WriteBlocking(send))
      {
        Byte[] buffer = usbTopaz.ReadBlocking(4);
        if (4 == buffer.Length)
          ret = (COMMAND_ACK == BitConverter.ToUInt32(buffer, 0));
      }
      return ret;
    }

    #region Checksum
    /// <summary>
    /// A 16-bit additive sum that wraps modulo 65536: 300 bytes of 0xFF add up to 76500, which
    /// wraps to 10964, and an empty array gives 0. It must match the device's CheckSum field
    /// exactly.
    /// </summary>
    UInt16 MakeChecksum(byte[] data)
    {
      UInt16 ret = 0;
      for (int i = 0; i < data.Length; i++)
        ret += data[i];
      return ret;
    }
    #endregion

    /// <summary>
    /// Copies the raw memory of the words, so byte order follows the host; on x86 and x64 the word
    /// 0x00000505 becomes 05 05 00 00. fixed pins the array while Marshal.Copy reads it.
    /// </summary>
    unsafe private byte[] ToByteArray(UInt32[] ulongs)
    {
      Byte[] buffer = new Byte[ulongs.Length * 4];

      fixed (UInt32* pcb = ulongs)
      {
        Marshal.Copy((IntPtr)pcb, buffer, 0, buffer.Length);
      }
      return buffer;
    }
    #endregion

    #region Structures
    /// <summary>
    /// Parses an 8-byte RKL reply. The fields live in Data but are filled only by the byte-by-byte
    /// decoding in UnpackResponse, so the struct layout does not decide the wire format.
    /// </summary>
    class Response
    {
      #region Data Fields
      [StructLayout(LayoutKind.Sequential, Pack = 1)]
      private struct Data
      {
        public UInt16 ACK;
        public UInt16 CheckSum;
        public UInt32 DataLength;
      }
      Data data;
      #endregion

      public UInt16 ACK
      {
        get { return data.ACK; }
        private set { data.ACK = value; }
      }
      public UInt16 CheckSum
      {
        get { return data.CheckSum; }
        private set { data.CheckSum = value; }
      }

      public UInt32 DataLength
      {
        get { return data.DataLength; }
        private set { data.DataLength = value; }
      }

      public Response()
      {
        ACK = 0;
        CheckSum = 0;
        DataLength = 0;
      }

      /// <summary>
      /// ACK is in bytes 0-1, CheckSum in 2-3 and DataLength in 4-7, each most significant byte
      /// first: 00 02 00 00 00 00 40 00 gives ACK 2 (FLASH_ERASE) and DataLength 16384. A null or
      /// shorter buffer returns null and keeps the previous values, which matters because
      /// ProgramFlash reuses one Response across reads.
      /// </summary>
      public Response UnpackResponse(Byte[] data)
      {
        if (null == data || data.Length < RAM_KERNEL_ACK_SIZE)
          return null;

        ACK = (UInt16)((data[0] << 8) |
                        data[1]);
        CheckSum = (UInt16)((data[2] << 8) |
                             data[3]);
        DataLength = (UInt32)(data[4] << 24 |
                              data[5] << 16 |
                              data[6] << 8 |
                              data[7]);
        return this;
      }

      public Response(Byte[] data)
      {
        UnpackResponse(data);
      }
    }

    /// <summary>
    /// Holds one RKL command; the constructor chain always sets the signature to RKL_COMMAND_MAGIC,
    /// and parameters that are not passed default to 0.
    /// </summary>
    class Command
    {
      #region Data Fields
      [StructLayout(LayoutKind.Sequential, Pack = 1)]
      private struct Data
      {
        public UInt16 Signature;
        public PROTOCOL_COMMAND ID;
        public UInt32 Address;
        public UInt32 Param1;
        public UInt32 Param2;
      }

      Data data;
      #endregion

      private UInt16 Signature
      {
        get { return data.Signature; }
        set { data.Signature = value; }
      }

      public PROTOCOL_COMMAND ID
      {
        get { return data.ID; }
        set { data.ID = value; }
      }

      public UInt32 Address
      {
        get { return data.Address; }
        set { data.Address = value; }
      }

      public UInt32 Param1
      {
        get { return data.Param1; }
        set { data.Param1 = value; }
      }

      public UInt32 Param2
      {
        get { return data.Param2; }
        set { data.Param2 = value; }
      }

      public Command(PROTOCOL_COMMAND commandID) : this(commandID, 0, 0, 0) {}
      public Command(PROTOCOL_COMMAND commandID, UInt32 address) : this(commandID, address, 0, 0) {}
      public Command(PROTOCOL_COMMAND commandID, UInt32 address, UInt32 param1) : this(commandID, address, param1, 0) { }
      public Command(PROTOCOL_COMMAND commandID, UInt32 address, UInt32 param1, UInt32 param2)
      {
        Signature = RKL_COMMAND_MAGIC;
        ID = commandID;
        Address = address;
        Param1 = param1;
        Param2 = param2;
      }

      /// <summary>
      /// Serialises the command to 16 bytes, every field big-endian whatever the host order.
      /// CMD_FLASH_ERASE at address 0x00100000 with Param1 0x00020000 packs to 06 06 00 02 00 10 00
      /// 00 00 02 00 00 00 00 00 00.
      /// </summary>
      public Byte[] PackCommand()
      {
        Byte[] data = new Byte[16];
        data[0] = (byte)(Signature >> 8);
        data[1] = (byte)(Signature & 0xFF);
        data[2] = (byte)((UInt16)ID >> 8);
        data[3] = (byte)((UInt16)ID & 0xFF);
        data[4] = (byte)(Address >> 24);
        data[5] = (byte)(Address >> 16);
        data[6] = (byte)(Address >> 8);
        data[7] = (byte)(Address);
        data[8] = (byte)(Param1 >> 24);
        data[9] = (byte)(Param1 >> 16);
        data[10] = (byte)(Param1 >> 8);
        data[11] = (byte)(Param1);
        data[12] = (byte)(Param2 >> 24);
        data[13] = (byte)(Param2 >> 16);
        data[14] = (byte)(Param2 >> 8);
        data[15] = (byte)(Param2);

        return data;
      }
    }
    #endregion
  }
}
