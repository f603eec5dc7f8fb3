// TEPI stand-in: a plain replacement for a Serial Hub with a TEPI injector tester behind its port 0.
// It is not the hardware nor its firmware: it answers Megatester's own device code (SerialHub, TEPI,
// GenericDevice, ProtocolCS) over UDP on 127.0.0.1 and simulates an injector whose values are settings:
//   mono TepiStandIn.exe [Port=21320] [Insulation=2e9] [Resistance=1500] [Capacitance=2.2e-6] [Gap=5e-6]

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TepiStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var settings = args.Select(a => a.Split('=')).ToDictionary(p => p[0], p => float.Parse(p[1], CultureInfo.InvariantCulture));
            var hub = new StandIn(settings.ContainsKey("Port") ? (int)settings["Port"] : 21320);
            if (settings.TryGetValue("Insulation", out float value)) hub.Tester.Insulation = value;
            if (settings.TryGetValue("Resistance", out value)) hub.Tester.Resistance = value;
            if (settings.TryGetValue("Capacitance", out value)) hub.Tester.Capacitance = value;
            if (settings.TryGetValue("Gap", out value)) hub.Tester.Gap = value;
            Console.WriteLine("Serial Hub with a TEPI on port 0 listens on 127.0.0.1:{0}", hub.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>Frames as the link frames them: 0x7e delimits, 0x7d escapes 0x7e/0x7d as 0x3e/0x3d, a last byte makes the body sum to zero.</summary>
    public class Framing
    {
        private readonly MemoryStream Body = new MemoryStream();
        private readonly Action<byte[]> Handler;
        private bool Escaped, Broken;

        public Framing(Action<byte[]> handler) { Handler = handler; }

        public static byte[] Frame(byte[] body)
        {
            var frame = new MemoryStream();
            frame.WriteByte(0x7e);
            foreach (byte b in body.Concat(new[] { (byte)-body.Sum(x => x) }))
            {
                if (b == 0x7e || b == 0x7d)
                {
                    frame.WriteByte(0x7d);
                    frame.WriteByte((byte)(b ^ 0x40));
                }
                else
                    frame.WriteByte(b);
            }
            frame.WriteByte(0x7e);
            return frame.ToArray();
        }

        /// <summary>Decodes a stream fed in any pieces; each good frame's body goes to the handler.</summary>
        public void Feed(byte[] data, int index, int count)
        {
            for (int i = index; i < index + count; i++)
            {
                byte b = data[i];
                if (b == 0x7e)
                {
                    byte[] frame = Body.ToArray();
                    if (frame.Length > 1 && !Escaped && !Broken && (byte)frame.Sum(x => x) == 0)
                        Handler(frame.Take(frame.Length - 1).ToArray());
                    Body.SetLength(0);
                    Escaped = Broken = false;
                }
                else if (Escaped)
                {
                    Escaped = false;
                    if (b == 0x3e || b == 0x3d) Body.WriteByte((byte)(b ^ 0x40)); else Broken = true;
                }
                else if (b == 0x7d)
                    Escaped = true;
                else
                    Body.WriteByte(b);
            }
        }
    }

    /// <summary>Registers answered as GenericDevice (DeviceW.cs) asks for them: [8, n] query, [7, n, type, value] set or value, [130, code, n, answer] acknowledge.</summary>
    public class Device
    {
        protected const byte String = 1, UInt8 = 2, UInt32 = 6, Float = 8, Binary = 0;
        private const byte Ok = 0, Error = 1, WrongDataType = 16, WrongRegisterNumber = 18;

        private class Register
        {
            public byte Type;
            public int Size;
            public bool Writable;
            public byte[] Value;
        }

        private readonly Register[] Registers = new Register[256];
        protected Action<byte[]> Send;

        protected Device(string id)
        {
            Declare(String, 0, false, 0);
            Registers[0].Value = Encoding.ASCII.GetBytes(id);
        }

        protected void Declare(byte type, int size, bool writable, params byte[] numbers)
        {
            foreach (byte n in numbers)
                Registers[n] = new Register { Type = type, Size = size, Writable = writable, Value = new byte[size] };
        }

        public virtual void Receive(byte[] body)
        {
            lock (Registers)
            {
                if (body.Length < 2) return;
                byte n = body[1];
                Register r = Registers[n];
                if (body[0] == 8)
                {
                    if (r == null) Send(new byte[] { 130, 8, n, WrongRegisterNumber }); else SendValue(n);
                }
                else if (body[0] == 7 && body.Length >= 3)
                {
                    byte answer = r == null ? WrongRegisterNumber
                        : body[2] != r.Type || (r.Size > 0 && body.Length - 3 != r.Size) ? WrongDataType
                        : !r.Writable ? Error : Ok;
                    if (answer == Ok) r.Value = body.Skip(3).ToArray();
                    Send(new byte[] { 130, 7, n, answer });
                    if (answer == Ok) Written(n);
                }
            }
        }

        protected virtual void Written(byte number) { }

        protected void SendValue(byte n)
        {
            Send(new byte[] { 7, n, Registers[n].Type }.Concat(Registers[n].Value).ToArray());
        }

        protected byte[] Get(byte n)
        {
            lock (Registers) return Registers[n].Value;
        }

        /// <summary>The device changes a register itself; while AutoSend (register 1) is 1 it is sent unasked.</summary>
        protected void Set(byte n, byte[] value)
        {
            lock (Registers)
            {
                Registers[n].Value = value;
                if (Registers[1]?.Value[0] == 1) SendValue(n);
            }
        }
    }

    /// <summary>The TEPI behind hub port 0: the registers TEPI_CommonDevice.cs and CommonDevice.cs declare, and the test functions run by Start.</summary>
    public class Tester : Device
    {
        public float Insulation = 2e9f, Resistance = 1500f, Capacitance = 2.2e-6f, Gap = 5e-6f;

        private const byte Start = 4, Function = 5, Status = 6, HV = 10;
        private CancellationTokenSource Cancel;
        private Task Run;

        public Tester(Action<byte[]> send) : base("TEPI\tv1.0")
        {
            Send = send;
            Declare(UInt8, 1, true, 1, 3, Start, Function, 12, 24, 26, 33, 36, 37);
            Declare(UInt32, 4, true, 2, 20);
            Declare(Float, 4, true, 11, 15, 16, 17, 18, 22, 23, 27, 29, 30, 31, 32, 38);
            Declare(Binary, 256, true, 13);
            // What the tester measures, the host can't write.
            Declare(UInt8, 1, false, 19, 28, 34);
            Declare(UInt32, 4, false, Status, 21);
            Declare(Float, 4, false, 7, 8, 9, HV, 25, 35);
            Declare(Binary, 128, false, 14);
        }

        protected override void Written(byte number)
        {
            if (number != Start) return;
            if (Get(Start)[0] != 0 && Run == null)
            {
                Cancel = new CancellationTokenSource();
                Run = Task.Run(() => RunFunction(Get(Function)[0], Cancel.Token));
            }
            else if (Get(Start)[0] == 0 && Run != null)
                Cancel.Cancel();
        }

        private void Set(byte n, float value) => Set(n, BitConverter.GetBytes(value));

        private async Task RunFunction(byte function, CancellationToken cancel)
        {
            try
            {
                switch (function)
                {
                    case 2: // Insulation: HV rises to Vinsul, then the resistance is measured
                        float v = BitConverter.ToSingle(Get(30), 0);
                        for (int i = 1; i <= 5; i++)
                        {
                            Set(HV, v * i / 5);
                            await Task.Delay(100, cancel);
                        }
                        Set(9, Insulation);
                        break;
                    case 1: // RC
                        for (byte p = 0; p <= 100; p += 20)
                        {
                            Set(29, 12f);
                            Set(34, new[] { p });
                            await Task.Delay(100, cancel);
                        }
                        Set(7, Resistance);
                        Set(8, Capacitance);
                        break;
                    case 5: // Gap, until the host stops it
                        while (true)
                        {
                            Set(35, Gap);
                            await Task.Delay(300, cancel);
                        }
                    case 4: // Stroke: HV follows Vstroke until the host stops it
                        while (true)
                        {
                            Set(HV, BitConverter.ToSingle(Get(27), 0));
                            await Task.Delay(100, cancel);
                        }
                }
            }
            catch (OperationCanceledException)
            {
            }
            Run = null;
            Set(Status, new byte[4]);
            Set(Start, new byte[1]);
            Set(HV, 0f);
        }
    }

    /// <summary>The Serial Hub on UDP: register 0 and tunnel packets of class 176 carrying its port 0 to the tester.</summary>
    public class StandIn : Device, IDisposable
    {
        public readonly Tester Tester;
        public int Port => ((IPEndPoint)Udp.Client.LocalEndPoint).Port;

        private const int TunnelChunk = 200; // keeps each frame within the 264-byte body ProtocolCS.Decoder accepts
        private readonly UdpClient Udp;
        private readonly Framing HubLink, TesterLink;
        private IPEndPoint Host;
        private byte[] Options = BitConverter.GetBytes(115200u).Concat(new byte[] { 8, 0, 1 }).ToArray();
        private bool Disposed;

        public StandIn(int port = 21320) : base("Serial Hub\tv1.0")
        {
            Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Send = Transmit;
            HubLink = new Framing(Receive);
            Tester = new Tester(Tunnel);
            TesterLink = new Framing(Tester.Receive);
            Task.Run(() => Listen());
        }

        private void Listen()
        {
            while (!Disposed)
            {
                try
                {
                    IPEndPoint from = null;
                    byte[] data = Udp.Receive(ref from);
                    Host = from;
                    HubLink.Feed(data, 0, data.Length);
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private void Transmit(byte[] body)
        {
            byte[] frame = Framing.Frame(body);
            lock (Udp)
                if (Host != null && !Disposed) Udp.Send(frame, frame.Length, Host);
        }

        private void Tunnel(byte[] body)
        {
            byte[] frame = Framing.Frame(body);
            for (int i = 0; i < frame.Length; i += TunnelChunk)
                Transmit(new byte[] { 176, 0, 0 }.Concat(frame.Skip(i).Take(TunnelChunk)).ToArray());
        }

        public override void Receive(byte[] body)
        {
            if (body[0] != 176)
            {
                base.Receive(body);
                return;
            }
            if (body.Length < 3) return;
            switch (body[1])
            {
                case 0: // data for the port
                    if (body[2] == 0) TesterLink.Feed(body, 3, body.Length - 3);
                    break;
                case 1: // port options, no answer
                    Options = body.Skip(3).ToArray();
                    break;
                case 2: // query port options
                    Transmit(new byte[] { 176, 2, body[2] }.Concat(Options).ToArray());
                    break;
            }
        }

        public void Dispose()
        {
            Disposed = true;
            Udp.Close();
        }
    }
}
