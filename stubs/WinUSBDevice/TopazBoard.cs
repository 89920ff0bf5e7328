// Stand-in for a Topaz board on the far end of the WinUSBDevice stand-in. It plays the board's
// side of the ROM kernel and RAM kernel (RKL) protocols as iMXLib speaks them, and really keeps
// what it is sent: board memory in a table, and flash in a file whose byte N is flash address N.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WinUSBDevice
{
  class TopazBoard
  {
    const string MODEL = "Topaz";
    const ushort CHIP_TYPE = 51;
    const long FLASH_SIZE = 0x04000000;
    // Erase, program and verify progress is acked in pieces of this many bytes.
    const int ACK_PIECE = 0x20000;

    const uint COMMAND_ACK = 0x56787856;
    const uint WRITE_ACK = 0x128A8A12;
    const uint STAT_APP_STARTED = 0x88888888;
    const uint STAT_NO_APP = 0xF0F0F0F0;
    const byte FILE_TYPE_APP = 0xAA;

    const ushort RET_SUCCESS = 0;
    const ushort FLASH_PARTLY = 1;
    const ushort FLASH_ERASE = 2;
    const ushort FLASH_VERIFY = 3;
    const ushort ERROR_COMMAND = 0xffff;

    private readonly WinUSBDevice device;
    private readonly string flashPath = Environment.GetEnvironmentVariable("TOPAZ_BOARD_FLASH") ??
                                        Path.Combine(Path.GetTempPath(), "topaz-board.flash");
    private readonly Queue<byte[]> replies = new Queue<byte[]>();
    private readonly Dictionary<uint, byte> memory = new Dictionary<uint, byte>();
    private readonly Dictionary<ushort, uint> flags = new Dictionary<ushort, uint>();
    private bool ramKernel = Environment.GetEnvironmentVariable("TOPAZ_BOARD_KERNEL") == "rkl";
    private bool appLoaded;

    // The data that a WR_FILE or FLASH_PROGRAM command announced and that is still coming.
    private byte[] incoming;
    private int received;
    private uint incomingAddress;
    private byte fileType;
    private bool verify;

    public TopazBoard(WinUSBDevice device)
    {
      this.device = device;
    }

    public byte[] Send(int length)
    {
      if (replies.Count == 0)
        return new byte[0];
      byte[] packet = replies.Dequeue();
      Array.Resize(ref packet, Math.Min(length, packet.Length));
      return packet;
    }

    public void Receive(byte[] packet)
    {
      if (incoming != null)
        TakeData(packet);
      else
      {
        Array.Resize(ref packet, Math.Max(16, packet.Length));
        if (ramKernel)
          RamKernel(packet);
        else
          RomKernel(packet);
      }
    }

    /// <summary>
    /// 16-byte commands with the command code in bytes 0-1 and the address big-endian in bytes
    /// 2-5; replies are 4-byte words in host order.
    /// </summary>
    void RomKernel(byte[] c)
    {
      uint address = BigEndian(c, 2);
      if (c[0] == 0x02 && c[1] == 0x02)         // WR_MEM: format in byte 6, data in bytes 11-14
      {
        uint data = BigEndian(c, 11);
        Reply(COMMAND_ACK);
        if (c[6] != 8 && c[6] != 16 && c[6] != 32)
          return;                               // a width the board can't write: no write ack
        for (int i = 0; i < c[6] / 8; i++)
          memory[address + (uint)i] = (byte)(data >> (8 * i));
        Reply(WRITE_ACK);
      }
      else if (c[0] == 0x04 && c[1] == 0x04)    // WR_FILE: byte count in bytes 7-10, type in 15
      {
        Reply(COMMAND_ACK);
        Expect(address, BigEndian(c, 7));
        fileType = c[15];
      }
      else if (c[0] == 0x05 && c[1] == 0x05)    // GET_STAT
      {
        Reply(appLoaded ? STAT_APP_STARTED : STAT_NO_APP);
        if (appLoaded)
        {
          appLoaded = false;
          ramKernel = true;
          device.Reenumerate();
        }
      }
      else if (c[0] == 0x06 && c[1] == 0x06)    // an RKL command that this kernel does not know
        Reply(COMMAND_ACK);
    }

    /// <summary>
    /// 16-byte big-endian commands: 06 06, ID, Address, Param1, Param2. Replies are 8-byte
    /// big-endian acks: ACK, CheckSum, DataLength.
    /// </summary>
    void RamKernel(byte[] c)
    {
      ushort id = (c[0] == 0x06 && c[1] == 0x06) ? (ushort)(c[2] << 8 | c[3]) : ERROR_COMMAND;
      uint address = BigEndian(c, 4);
      uint param1 = BigEndian(c, 8);
      switch (id)
      {
        case 0x0204:    // GETVER
          byte[] model = Encoding.ASCII.GetBytes(MODEL);
          Reply(RET_SUCCESS, CHIP_TYPE, (uint)model.Length);
          replies.Enqueue(model);
          break;
        case 0x0001:    // FLASH_INITIAL
          Reply(RET_SUCCESS, 0, 0);
          break;
        case 0x0006:    // FLASH_GET_CAPACITY
          Reply(RET_SUCCESS, 0, (uint)FLASH_SIZE);
          break;
        case 0x0302:    // SWAP_BI
        case 0x0303:    // FL_BBT
        case 0x0304:    // FL_INTLV
        case 0x0305:    // FL_LBA
          flags[id] = param1;
          Reply(RET_SUCCESS, 0, 0);
          break;
        case 0x0002:    // FLASH_ERASE: Param1 bytes from Address
          Erase(address, param1);
          break;
        case 0x0004:    // FLASH_PROGRAM: Param1 bytes follow; Param2 bit 16 asks for a verify
          Reply(RET_SUCCESS, 0, 0);
          Expect(address, param1);
          verify = (BigEndian(c, 12) & 0x00010000) != 0;
          break;
        case 0x0201:    // RESET: no answer, the ROM kernel starts again
          ramKernel = false;
          device.Reenumerate();
          break;
        default:
          Reply(ERROR_COMMAND, 0, 0);
          break;
      }
    }

    void Expect(uint address, uint length)
    {
      incoming = new byte[length];
      received = 0;
      incomingAddress = address;
    }

    void TakeData(byte[] packet)
    {
      int length = Math.Min(packet.Length, incoming.Length - received);
      Array.Copy(packet, 0, incoming, received, length);
      received += length;
      if (received < incoming.Length)
        return;

      byte[] data = incoming;
      incoming = null;
      if (ramKernel)
        Program(incomingAddress, data);
      else
      {
        for (int i = 0; i < data.Length; i++)
          memory[incomingAddress + (uint)i] = data[i];
        appLoaded |= (fileType == FILE_TYPE_APP);
      }
    }

    void Erase(uint address, uint size)
    {
      byte[] erased = new byte[ACK_PIECE];
      for (int i = 0; i < erased.Length; i++)
        erased[i] = 0xFF;
      using (FileStream flash = OpenFlash())
      {
        flash.Position = address;
        for (long done = 0; done < size; done += ACK_PIECE)
          flash.Write(erased, 0, (int)Math.Min(ACK_PIECE, size - done));
      }
      Acks(FLASH_ERASE, size);
      Reply(RET_SUCCESS, 0, 0);
    }

    void Program(uint address, byte[] data)
    {
      byte[] readBack = new byte[data.Length];
      using (FileStream flash = OpenFlash())
      {
        flash.Position = address;
        flash.Write(data, 0, data.Length);
        flash.Position = address;
        for (int done = 0; done < readBack.Length; )
          done += flash.Read(readBack, done, readBack.Length - done);
      }
      Acks(FLASH_PARTLY, data.Length);
      if (!verify)
      {
        Reply(RET_SUCCESS, 0, 0);
        return;
      }
      Acks(FLASH_VERIFY, readBack.Length);
      ushort sum = 0;
      foreach (byte b in readBack)
        sum += b;
      Reply(RET_SUCCESS, sum, 0);
    }

    FileStream OpenFlash()
    {
      return new FileStream(flashPath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
    }

    void Acks(ushort ack, long length)
    {
      for (long done = 0; done < length; done += ACK_PIECE)
        Reply(ack, 0, (uint)Math.Min(ACK_PIECE, length - done));
    }

    void Reply(uint word)
    {
      replies.Enqueue(BitConverter.GetBytes(word));
    }

    void Reply(ushort ack, ushort checkSum, uint dataLength)
    {
      replies.Enqueue(new byte[] { (byte)(ack >> 8), (byte)ack, (byte)(checkSum >> 8), (byte)checkSum,
                                   (byte)(dataLength >> 24), (byte)(dataLength >> 16),
                                   (byte)(dataLength >> 8), (byte)dataLength });
    }

    static uint BigEndian(byte[] c, int index)
    {
      return (uint)(c[index] << 24 | c[index + 1] << 16 | c[index + 2] << 8 | c[index + 3]);
    }
  }
}
