// Stand-in for the WinUSB driver library, which cannot be had here. It offers only what iMXLib
// uses, and its far end is a simulated Topaz board (TopazBoard.cs) instead of a USB device.
using System;

namespace WinUSBDevice
{
  public class WinUSBDevice : IDisposable
  {
    public delegate void OnDeviceNotificationDelegate();
    public event OnDeviceNotificationDelegate DeviceAttach;
    public event OnDeviceNotificationDelegate DeviceDetach;

    private TopazBoard board;
    private Guid deviceGuid;

    /// <summary>
    /// Setting the GUID finds the board: a new simulated board is attached.
    /// </summary>
    public Guid DeviceGuid
    {
      get { return deviceGuid; }
      set
      {
        deviceGuid = value;
        board = new TopazBoard(this);
        Attached = true;
      }
    }

    public byte PipeReadIndex { get; set; }
    public byte PipeWriteIndex { get; set; }
    public WinUSBDevice SharedDevice { get; set; }
    public uint ReadTimeout { get; set; }
    public uint WriteTimeout { get; set; }
    public bool Attached { get; private set; }

    /// <summary>
    /// Returns the bytes taken: all of them, or 0 when detached. A zero-length write is ignored.
    /// </summary>
    public int WriteBlocking(byte[] data)
    {
      if (!Attached || data.Length == 0)
        return 0;
      board.Receive(data);
      return data.Length;
    }

    /// <summary>
    /// Returns the next packet the board has sent, cut to length, or an empty array when none
    /// waits (where a real device would time out).
    /// </summary>
    public byte[] ReadBlocking(int length)
    {
      return Attached ? board.Send(length) : new byte[0];
    }

    /// <summary>
    /// The board leaves the bus and comes back, as it does when its kernel changes.
    /// </summary>
    internal void Reenumerate()
    {
      Attached = false;
      DeviceDetach?.Invoke();
      Attached = true;
      DeviceAttach?.Invoke();
    }

    public void Dispose()
    {
      Attached = false;
    }
  }
}
