/*
 * Models a serial hub device: each typed property reads or writes its matching IUserRegister field
 * and converts raw bytes into MAC, IPv4 or enum values. The hub also tunnels serial ports over its
 * single packet link. OpenPort puts a Port into PortsTable, indexed by the port number. SendAsync
 * splits outgoing data into class-176 frames. ProcessPacket routes incoming class-176 packets by
 * command byte to the port's DataReceived or PortOptionsReceived. Those calls fill a shared buffer
 * or the cached options and signal events that ReceiveAsync, QueryOptions and OptionsReception
 * wait on.
 */
#region Using directives

using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using PrileVel.Connection;
using static PrileVel.Devices.GenericDevice;
using System.Diagnostics;

#endregion

namespace PrileVel.Devices
  {
  public class SerialHub : CommonDevice
    {
    /// <summary>
    /// Stored through the 32-bit DebugModeRegister; casts in both directions are unchecked, so a
    /// raw value outside None and R5 passes through as an unnamed enum value.
    /// </summary>
    public enum DebugModeType : uint
      {
      None = 0,
      R5 = 1
      }

    /// <summary>
    /// Bits combine: a raw status of 0x3 reads as BufferOverflow | DataReceptionError.
    /// </summary>
    [Flags]
    public enum StatusFlags : uint
      {
      None = 0x00000000,
      BufferOverflow = 0x00000001,
      DataReceptionError = 0x00000002
      }

    /// <summary>
    /// Used both by DiscoverHIDPathes and by Connect's AssertId check, so both compare device ids
    /// against the same prefix, tab included.
    /// </summary>
    public const string DeviceIdPrefix = "Serial Hub\tv";
    public const string VID_PID = @"VID_0483&PID_4f53";

    // Registers
    [Register(3, 0)]
    public IUserRegister<byte?> HW_VersionRegister = null;
    [Register(4, 0)]
    public IUserRegister<byte?> NofPortsRegister = null;
    /// <summary>
    /// The second attribute argument is 0 for every scalar register and equals the array length for
    /// byte[] registers: 6 for the MAC, 4 for each IPv4 value.
    /// </summary>
    [Register(6, 6)]
    public IUserRegister<byte[]> MAC_Register = null;
    [Register(7, 0)]
    public IUserRegister<byte?> IPAddressModeRegister = null;
    [Register(8, 4)]
    public IUserRegister<byte[]> FixedAddressRegister = null;
    [Register(9, 4)]
    public IUserRegister<byte[]> IPAddressRegister = null;
    [Register(10, 4)]
    public IUserRegister<byte[]> AutoConnectServerRegister = null;
    [Register(11, 0)]
    public IUserRegister<ushort?> UDPPortRegister = null;
    [Register(12, 0)]
    public IUserRegister<uint?> PCBaudRateRegister = null;
    [Register(13, 0)]
    public IUserRegister<uint?> StatusRegister = null;
    [Register(14, 0)]
    public IUserRegister<uint?> DebugModeRegister = null;
    [Register(15, 4)]
    public IUserRegister<byte[]> FixedNetworkMaskRegister = null;
    [Register(16, 4)]
    public IUserRegister<byte[]> DHCPServerAddressRegister = null;
    [Register(17, 4)]
    public IUserRegister<byte[]> DHCPServerMaskRegister = null;
    [Register(18, 4)]
    public IUserRegister<byte[]> DHCPServerClientAddressRegister = null;
    [Register(251, 0)]
    public IUserRegister<uint?> DataErrorsRegister = null;

    /// <summary>
    /// Adds no setup of its own; Connect builds instances with a ProtocolCS.
    /// </summary>
    public SerialHub(Protocol protocol, Transport transport) : base(protocol, transport)
      {
      }

    [Value(3)]
    public byte? HW_Version
      {
      get { return HW_VersionRegister.Value; }
      set { HW_VersionRegister.Value = value; }
      }

    /// <summary>
    /// Read-only here; there is no setter for the port count.
    /// </summary>
    [Value(4)] // Number of ports
    public byte? NofPorts => NofPortsRegister.Value;


    [Value(6)]
    public PhysicalAddress MAC
      {
      get
        {
        // Any length other than 6, including an empty array, yields null instead of an exception
        // or a malformed address.
        if (MAC_Register.Value == null || MAC_Register.Value.Length != 6)
          return null;
        return new PhysicalAddress(MAC_Register.Value);
        }
      set
        {
        // Assigning null stores null in the register rather than an empty array.
        MAC_Register.Value = value?.GetAddressBytes();
        }
      }

    public enum GetIPModeType : byte
      {
      Fixed = 0,
      DHCP_Client = 1,
      DHCP_Server = 2
      }

    [Value(7)]
    public GetIPModeType? IPAddressMode
      {
      get
        {
        byte? v = IPAddressModeRegister.Value;
        if (v == null) return null;
        // The cast is not range-checked: a raw byte of 5 becomes (GetIPModeType)5, not null.
        return (GetIPModeType)v.Value;
        }
      // Null maps to a null byte; otherwise the enum's underlying byte is stored.
      set
        {  IPAddressModeRegister.Value = value == null ? (byte?)null : (byte)value.Value;  }
      }


    [Value(8)]
    public IPAddress FixedAddress
      {
      get
        {
        // Only a 4-byte value becomes an address, so the getter yields IPv4 or null; the same
        // pattern repeats for every IPAddress property below.
        if (FixedAddressRegister.Value == null || FixedAddressRegister.Value.Length != 4)
          return null;
        return new IPAddress(FixedAddressRegister.Value);
        }
      set
        {
        FixedAddressRegister.Value = value?.GetAddressBytes();
        }
      }

    /// <summary>
    /// Getter only: this class exposes the current IP address for reading, with no way to assign
    /// it.
    /// </summary>
    [Value(9)]
    public IPAddress IPAddress
      {
      get
        {
        if (IPAddressRegister.Value == null || IPAddressRegister.Value.Length != 4)
          return null;
        return new IPAddress(IPAddressRegister.Value);
        }
      }

    [Value(10)]
    public IPAddress AutoConnectServer
      {
      get
        {
        if (AutoConnectServerRegister.Value == null || AutoConnectServerRegister.Value.Length != 4)
          return null;
        return new IPAddress(AutoConnectServerRegister.Value);
        }
      set
        {
        AutoConnectServerRegister.Value = value?.GetAddressBytes();
        }
      }

    [Value(11)]
    public ushort? UDPPort
      {
      get { return UDPPortRegister.Value; }
      set { UDPPortRegister.Value = value; }
      }

    [Value(12)]
    public uint? PCBaudRate
      {
      get { return PCBaudRateRegister.Value; }
      set { PCBaudRateRegister.Value = value; }
      }

    [Value(13)]
    public StatusFlags? Status
      {
      get
        {
        uint? v = StatusRegister.Value;
        if (v == null) return null;
        // Unknown bits are kept: raw 0x5 reads as BufferOverflow plus an unnamed 0x4 flag.
        return (StatusFlags)v.Value;
        }
      set
        {
        // A null status stays null and a value writes its underlying uint unchanged.
        StatusRegister.Value = (uint?)value;
        }
      }

    [Value(14)]
    public DebugModeType? DebugMode
      {
      get
        {
        uint? v = DebugModeRegister.Value;
        if (v == null) return null;
        return (DebugModeType)v.Value;
        }
      set
        {
        DebugModeRegister.Value = (uint?)value;
        }
      }


    [Value(15)]
    public IPAddress FixedNetworkMask
      {
      get
        {
        if (FixedNetworkMaskRegister.Value == null || FixedNetworkMaskRegister.Value.Length != 4)
          return null;
        return new IPAddress(FixedNetworkMaskRegister.Value);
        }
      set
        {
        FixedNetworkMaskRegister.Value = value?.GetAddressBytes();
        }
      }

    [Value(16)]
    public IPAddress DHCPServerAddress
      {
      get
        {
        if (DHCPServerAddressRegister.Value == null || DHCPServerAddressRegister.Value.Length != 4)
          return null;
        return new IPAddress(DHCPServerAddressRegister.Value);
        }
      set
        {
        DHCPServerAddressRegister.Value = value?.GetAddressBytes();
        }
      }

    [Value(17)]
    public IPAddress DHCPServerMask
      {
      get
        {
        if (DHCPServerMaskRegister.Value == null || DHCPServerMaskRegister.Value.Length != 4)
          return null;
        return new IPAddress(DHCPServerMaskRegister.Value);
        }
      set
        {
        DHCPServerMaskRegister.Value = value?.GetAddressBytes();
        }
      }

    [Value(18)]
    public IPAddress DHCPServerClientAddress
      {
      get
        {
        if (DHCPServerClientAddressRegister.Value == null || DHCPServerClientAddressRegister.Value.Length != 4)
          return null;
        return new IPAddress(DHCPServerClientAddressRegister.Value);
        }
      set
        {
        DHCPServerClientAddressRegister.Value = value?.GetAddressBytes();
        }
      }

    /// <summary>
    /// Read and write go straight through to register 251 with no conversion.
    /// </summary>
    [Value(251)]
    public uint? DataErrors
      {
      get { return DataErrorsRegister.Value; }
      set { DataErrorsRegister.Value = value; }
      }


    #region Hub tunnel ports

    /// <summary>
    /// Public face of a tunnel port: a Transport that also carries line settings. On the wire the
    /// options take 7 bytes, because TransmitOptions and PortOptionsReceived each move Parity and
    /// StopBits as one byte.
    /// </summary>
    public abstract class UserPort : Transport
      {
      [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
      public struct OptionsStruct
        {
        public uint BaudRate;
        public byte DataBits;
        public Parity Parity;  // (byte)(*)
        public StopBits StopBits; // (byte)(*)
        }

      public abstract OptionsStruct Options { get; set; }
      public abstract void QueryOptions();
      public abstract Task<bool> OptionsReception();
      }

    private class Port : UserPort
      {
      /// <summary>
      /// Back-reference used to send packets and to clear this port's PortsTable slot on Dispose.
      /// </summary>
      private SerialHub Device;
      private readonly byte Number;
      private const int FrameSize = 1024; // Optimum is less than allowed max (UsbEpIn1Size-3 bytes)
      private OptionsStruct Options_;
      /// <summary>
      /// Accumulates bytes from every data frame until ReceiveAsync drains it; it also serves as
      /// the lock shared by both sides.
      /// </summary>
      private MemoryStream ReceptionBuffer = new MemoryStream();
      private ManualResetEventSlim DataReceptionEvent = new ManualResetEventSlim();
      private ManualResetEventSlim OptionsReceptionEvent = new ManualResetEventSlim();

      public Port(SerialHub device, byte number)
        {
        Device = device;
        Number = number;
        }

      public override async Task SendAsync(byte[] data, CancellationToken cancel)
        {
        Logger.Write("TRANSP", Logger.LogLevel.Trace, ">>> Hub port {0} [{1}]", Number, BitConverter.ToString(data));
        for (int i = 0; i < data.Length; i += FrameSize)
          {
          // Example: 2500 bytes give chunks of 1024, 1024 and 452, sent as frames of 1027, 1027
          // and 455 bytes once the 3-byte header is added. Empty data sends no frame at all.
          int count = data.Length - i > FrameSize ? FrameSize : data.Length - i;
          byte[] frame = new byte[1 + 2 + count];
          frame[0] = 176;	// Class
          frame[1] = 0;  // Command (0=data)
          frame[2] = Number;  // Port number
          Array.Copy(data, i, frame, 3, count);
          Device.TransmitPacket(frame);
          }
        // Each frame is handed to TransmitPacket synchronously and the token is never consulted,
        // so the returned task is already complete.
        await Task.CompletedTask;
        }

      public override async Task<byte[]> ReceiveAsync(CancellationToken cancel)
        {
        // The event is reset only while the buffer is empty and the lock is held. If data arrived
        // since the last read, the event stays set and the wait below returns at once, so no bytes
        // are missed.
        lock (ReceptionBuffer)
          if (ReceptionBuffer.Length == 0)
            DataReceptionEvent.Reset();
        // Cancelling the token makes Wait throw OperationCanceledException, which leaves any
        // buffered data in place for the next call.
        await Task.Run(() => DataReceptionEvent.Wait(cancel));  // Wait here till data comes
        lock (ReceptionBuffer)
          {
          // Returns everything received so far, which may be several hub frames joined together,
          // then empties the buffer.
          byte[] data = ReceptionBuffer.ToArray();
          ReceptionBuffer.SetLength(0);
          Logger.Write("TRANSP", Logger.LogLevel.Trace, "<<< Hub port {0} [{1}]", Number, BitConverter.ToString(data));
          return data;
          }
        }

      /// <summary>
      /// Called by ProcessPacket with index 3, which skips the class, command and port-number
      /// bytes.
      /// </summary>
      public void DataReceived(byte[] data, int index, int count)
        {
        lock (ReceptionBuffer)
          {
          ReceptionBuffer.Write(data, index, count);
          DataReceptionEvent.Set();	// Trigger waiting to Receive
          }
        }

      /// <summary>
      /// Frees the table slot so OpenPort can reuse this number; a frame arriving afterwards for
      /// this number is dropped.
      /// </summary>
      public override void Dispose()
        {
        Device.PortsTable[Number] = null;
        }

      /// <summary>
      /// Builds a 10-byte packet: 176, 1, the port number, the baud rate as 4 little-endian bytes
      /// from BinaryWriter, then data bits, parity and stop bits as one byte each.
      /// </summary>
      private void TransmitOptions(OptionsStruct options)
        {
        Logger.Write("DEVICE", Logger.LogLevel.Debug, "-> Set port {0} options", Number);
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);

        stream.WriteByte(176);	// Class
        stream.WriteByte(1);  // Command (1=Port options)
        writer.Write(Number);  // Port number
        writer.Write(options.BaudRate);
        writer.Write(options.DataBits);
        writer.Write((byte)options.Parity);
        writer.Write((byte)options.StopBits);

        byte[] packet = stream.ToArray();
        Logger.Write("DEVICE", Logger.LogLevel.Trace, "-> {0}", BitConverter.ToString(packet));
        Device.TransmitPacket(packet);
        }

      /// <summary>
      /// The setter caches the value and transmits it, without waiting for any reply. The getter
      /// returns the last value set or received.
      /// </summary>
      public override OptionsStruct Options
        {
        get { return Options_; }
        set
          {
          Options_ = value;
          TransmitOptions(value);
          }
        }

      public override void QueryOptions()
        {
        Logger.Write("DEVICE", Logger.LogLevel.Debug, "-> Query port {0} options", Number);
        byte[] packet = new byte[3];
        packet[0] = 176;	// Class
        packet[1] = 2;  // Command (2=Get port options)
        packet[2] = Number;  // Port number
        Logger.Write("DEVICE", Logger.LogLevel.Trace, "-> {0}", BitConverter.ToString(packet));
        // The event is reset before sending, so a reply from an earlier query cannot satisfy this
        // wait.
        OptionsReceptionEvent.Reset();
        // The callback blocks for up to 100 ms, or until cancelled, waiting for
        // PortOptionsReceived to set the event.
        Device.TransmitPacket(packet, (object userdata, CancellationToken cancel) => OptionsReceptionEvent.Wait(100, cancel));
        // We need to wait for hub to reply, otherwise reception of the Tunnel Data Frame will break connection and attempt to set parameters will be stuck or even produce totally unknown result
        }

      /// <summary>
      /// True once a reply has set the event, false after 1000 ms. Because the event stays set,
      /// repeat calls keep returning true until the next QueryOptions resets it.
      /// </summary>
      public override async Task<bool> OptionsReception()
        {
        return await Task.Run(() => OptionsReceptionEvent.Wait(1000));
        }

      public void PortOptionsReceived(byte[] data, int index, int count)
        {
        // Needs 4 bytes of baud rate plus three one-byte fields; any bytes past the seventh are
        // ignored.
        if (count < 7)
          {
          Logger.Write("DEVICE", Logger.LogLevel.Error, "Too short hub port options body received");
          return;
          }
        BinaryReader reader = new BinaryReader(new MemoryStream(data, index, count));
        Options_.BaudRate = reader.ReadUInt32();
        Options_.DataBits = reader.ReadByte();
        Options_.Parity = (Parity)reader.ReadByte();
        Options_.StopBits = (StopBits)reader.ReadByte();
        // Set only after all four fields are written, so a waiter never sees a half-updated
        // Options_.
        OptionsReceptionEvent.Set();	// Trigger waiting to QueryOptions
        }
      }

    #endregion

    protected override bool ProcessPacket(byte[] body)
      {
      byte command = body[0];
      // Every class-176 packet returns true here, malformed ones included, so none of them reach
      // base.ProcessPacket.
      if (command == 176) // Serial Hub tunnel data request
        {
        if (body.Length < 2)
          {
          Logger.Write("DEVICE", Logger.LogLevel.Error, "Too short hub tunnel packet received");
          return true;
          }
        command = body[1];
        switch (command)
          {
          case 0x00: // Data received
            if (body.Length < 3)
              {
              Logger.Write("DEVICE", Logger.LogLevel.Error, "Too short hub tunnel packet received");
              break;
              }
            // body[2] is a byte, so it is always a valid index into the 256-slot table. Frames for
            // a port that is not open hit a null slot and are dropped.
            PortsTable[body[2]]?.DataReceived(body, 3, body.Length - 3);
            break;

          case 0x01: // Set port options
            Logger.Write("DEVICE", Logger.LogLevel.Warning, "Set port options received. Won't set."); // This command is not used by hub
            break;

          case 0x02: // Query port options
            if (body.Length < 3)
              {
              Logger.Write("DEVICE", Logger.LogLevel.Error, "Too short hub port options body received");
              break;
              }
            // A reply for a closed port is dropped; an open port gets the body after the 3-byte
            // header.
            PortsTable[body[2]]?.PortOptionsReceived(body, 3, body.Length - 3);
            break;

          default:
            Logger.Write("DEVICE", Logger.LogLevel.Debug, "Unknown hub tunnel command {0}", body[1]);
            break;
          }
        return true;
        }
      return base.ProcessPacket(body);
      }


    /// <summary>
    /// One slot for every possible byte port number, 0 to 255.
    /// </summary>
    private Port[] PortsTable = new Port[256];

    public UserPort OpenPort(byte number)
      {
      // A second open of the same number throws until the first port is disposed.
      if (PortsTable[number] != null)
        throw new PrileVel.Devices.GenericDevice.Exception($"Hub port {number} is already open");
      PortsTable[number] = new Port(this, number);
      return PortsTable[number];
      }

    /// <summary>
    /// Searches for devices matching VID_PID and the id prefix, using ProtocolCS as Connect does.
    /// </summary>
    public static async Task<string[]> DiscoverHIDPathes()
      {
      return await GenericDevice.DiscoverHIDPathes(VID_PID, DeviceIdPrefix, new ProtocolCS());
      }

    /// <summary>
    /// Returns the device only after AssertId has checked its id against DeviceIdPrefix.
    /// </summary>
    public static async Task<SerialHub> Connect(Transport t)
      {
      SerialHub device = new SerialHub(new ProtocolCS(), t);
      await GenericDevice.AssertId(device, DeviceIdPrefix);
      return device;
      }
    }
  }
