/*
 * Drives a register-based device over a packet transport. Values that callers write or query are
 * encoded into packets, queued and sent by a background transmitter, while a background receiver
 * decodes incoming packets and routes register values and acknowledgements back to typed register
 * objects. Registers are created by reflection from public fields marked with RegisterAttribute,
 * and each one raises PropertyChanged for the property whose ValueAttribute carries the same
 * number, marshalled through the optional Dispatcher. Each set or query waits on the transmitter
 * for its answer and is resent until one arrives. A third loop calls SendHeartBeat once a second
 * when enabled and idle, and static helpers open devices on HID paths and filter them by the ID
 * read from register 0.
 */
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using PrileVel.Connection;
using PrileVel.PInvoke;


namespace PrileVel.Devices
{
public class GenericDevice : INotifyPropertyChanged
{
    /// <summary>
    /// Built with ProcessBody as its callback for decoded bodies, so incoming packets reach
    /// ProcessPacket through it.
    /// </summary>
    private readonly Connection.Protocol.Decoder PacketDecoder;
    /// <summary>
    /// Applied in TransmitPacket before a record is queued, so the queue holds ready-to-send bytes.
    /// </summary>
    private readonly Connection.Protocol.Encoder PacketEncoder;

    /// <summary>
    /// Owned by this device: Dispose disposes it after cancelling the three loops.
    /// </summary>
    private readonly Transport PacketTransport;


    /// <summary>
    /// Cancelled only by Dispose; its token is passed to the blocking Take, to SendAsync and to
    /// every acknowledgement check.
    /// </summary>
    private CancellationTokenSource TransmitterCancel = new CancellationTokenSource();
    private const int TransmitterQueueSize = 100;
    /// <summary>
    /// Bounded to 100 records; TransmitPacket treats a full queue as a dead link instead of waiting
    /// for room.
    /// </summary>
    private readonly BlockingCollection<TransmissionRecord> TransmitterQueue = new BlockingCollection<TransmissionRecord>(TransmitterQueueSize);
    private readonly Task TransmitterTask;
    /// <summary>
    /// Starts set; cleared whenever a record is queued and set again by the transmitter once a send
    /// finishes with nothing left queued.
    /// </summary>
    private readonly ManualResetEventSlim TransmitterQueueEmpty = new ManualResetEventSlim(true);
    private bool ConnectionOk_;


    /// <summary>
    /// Cancelled by Dispose; however the receive loop ends, it raises Disconnected.
    /// </summary>
    private CancellationTokenSource ReceiverCancel = new CancellationTokenSource();
    private readonly Task ReceiverTask;


    /// <summary>
    /// Read by the heartbeat loop once per second; when true and the transmit queue is empty,
    /// SendHeartBeat runs.
    /// </summary>
    public bool Heartbeat = false;
    private readonly CancellationTokenSource HeartBeatCancel = new CancellationTokenSource();
    private readonly Task HeartBeatTask;

    /// <summary>
    /// When null, OnPropertyChanged raises no PropertyChanged events at all; set it to a UI
    /// dispatcher to get change notifications on that thread.
    /// </summary>
    public Dispatcher Dispatcher=null;



    #region Disposition

    /// <summary>
    /// CreateRegisters runs before the receiver starts, so RegisterTable exists when the first
    /// packet is parsed. The three loops start here and run until Dispose; the constructor does not
    /// wait for them.
    /// </summary>
    public GenericDevice(Connection.Protocol protocol, Transport transport)
    {
        PacketEncoder=protocol.GetEncoder();
        PacketDecoder=protocol.GetDecoder( ProcessBody );
        PacketTransport=transport;

        CreateRegisters();

        ReceiverTask=ReceiverServer();
        TransmitterTask=TransmitterServer();
        HeartBeatTask=HeartBeatServer();
    }

    /// <summary>
    /// Cancels all three loops, disposes the transport, then waits for the loops to end. Each loop
    /// catches its own exceptions, so the wait completes without throwing. The receiver raises
    /// Disconnected as it exits, so subscribers see it on a normal shutdown too.
    /// </summary>
    public async Task Dispose()
    {
        ReceiverCancel.Cancel();
        TransmitterCancel.Cancel();
        HeartBeatCancel.Cancel();

        PacketTransport.Dispose();

        await Task.WhenAll( new[] { ReceiverTask, TransmitterTask, HeartBeatTask } );
    }
    #endregion




    #region HID Transmit machine
    /// <summary>
    /// Runs on a thread-pool thread for the transmitter after each send, with the record's UserData
    /// and the transmitter's token. Returning true ends the record; returning false makes the
    /// transmitter send the same bytes again.
    /// </summary>
    protected delegate bool WaitForAcknowledgeDelegate( object userdata, CancellationToken cancel );
    /// <summary>
    /// One queued packet: the already encoded bytes plus an optional acknowledgement check and its
    /// argument.
    /// </summary>
    protected struct TransmissionRecord{
        public byte[] Data;
        public WaitForAcknowledgeDelegate WaitForAcknowledge;
        public object UserData;
    }

    /// <summary>
    /// Encodes the body and queues it for the transmitter. A full queue raises Disconnected and
    /// drops the packet rather than blocking the caller.
    /// </summary>
    protected void TransmitPacket( byte[] body, WaitForAcknowledgeDelegate acknowledge=null, object userdata=null )
    {
        if( TransmitterQueue.Count==TransmitterQueueSize )
        {
            Disconnected?.Invoke();
            return;
        }

        // Cleared before Add, so the event never shows empty while a record is in the queue.
        TransmitterQueueEmpty.Reset();
        TransmitterQueue.Add( new TransmissionRecord{ Data=PacketEncoder.Encode( body ).Bytes(), UserData=userdata, WaitForAcknowledge=acknowledge } );
    }

    /// <summary>
    /// Becomes false when a packet still has no acknowledgement after five resends, and true after
    /// any packet is sent and accepted. It raises PropertyChanged only when the value flips.
    /// </summary>
    public bool ConnectionOk
    {
        get => ConnectionOk_;
        private set
        {
            if( value!=ConnectionOk_ )
            {
                ConnectionOk_=value;
                OnPropertyChanged( nameof(ConnectionOk) );
            }
        }
    }

    public delegate void DisconnectionHandler();
    /// <summary>
    /// Raised when TransmitPacket finds the queue full and whenever the receive loop ends,
    /// including after Dispose. Handlers run on the thread that raised it.
    /// </summary>
    public event DisconnectionHandler Disconnected;

    /// <summary>
    /// Takes one record at a time and sends it until its acknowledgement check passes. Records
    /// therefore go out strictly in order, and a packet that is never acknowledged holds back
    /// everything behind it. Take blocks, so it runs on the thread pool; cancellation or any
    /// failure of Take, SendAsync or the check ends the loop.
    /// </summary>
    private async Task TransmitterServer()
    {
        Logger.Write( "DEVICE", Logger.LogLevel.Debug, "Transmitter started" );
        try
        {
            while( true )
            {
                TransmissionRecord r=await Task.Run(
                    ()=>TransmitterQueue.Take( TransmitterCancel.Token )
                );

                // Example: retry is 0 on the first send and grows after each failed check; when it
                // reaches 5, the sixth send starts with ConnectionOk set to false, and later
                // failures keep it false.
                uint retry=0;
                while( true )
                {
                    if( retry==5 )
                        ConnectionOk=false;

                    await PacketTransport.SendAsync( r.Data, TransmitterCancel.Token );

                    // A record without a check is done as soon as SendAsync returns.
                    if( r.WaitForAcknowledge==null )
                        break;

                    // and now wait for acknowledgement
                    if( await Task.Run( ()=>r.WaitForAcknowledge( r.UserData, TransmitterCancel.Token ) ) )
                        break;

                    // Saturates instead of wrapping, so a long outage can never bring retry back
                    // to 0 and through 5 again.
                    retry=retry<uint.MaxValue ? retry+1 : retry;
                }

                // Reached only after a successful send and check, so any answered packet marks the
                // link as working again.
                ConnectionOk=true;
                if( TransmitterQueue.Count==0 )
                    TransmitterQueueEmpty.Set();
            }
        }
        catch
        {
            Logger.Write( "DEVICE", Logger.LogLevel.Debug, "Transmitter stopped" );
        }
    }
    #endregion


    #region HID Receive machine
    /// <summary>
    /// Feeds every received chunk to the decoder, which calls ProcessBody for decoded bodies. Any
    /// exception ends the loop, and the finally block raises Disconnected in every case:
    /// cancellation by Dispose, a transport failure, or an exception while decoding or parsing.
    /// </summary>
    private async Task ReceiverServer()
    {
        Logger.Write( "DEVICE", Logger.LogLevel.Debug, "Receiver started" );

        try
        {
            while( true )
            {
                byte[] body=await PacketTransport.ReceiveAsync( ReceiverCancel.Token );
                PacketDecoder.Process( body );
            }
        }
        catch
        {
            Logger.Write( "DEVICE", Logger.LogLevel.Debug, "Receiver stopped" );
        }
        finally
        {
            Disconnected?.Invoke();
        }
    }
    #endregion




    #region HeartBeat machine
    /// <summary>
    /// Checks once per second; the queue-empty test keeps heartbeats from piling up behind real
    /// traffic. When Dispose cancels the delay, the loop ends through the catch.
    /// </summary>
    private async Task HeartBeatServer()
    {
        Logger.Write( "DEVICE", Logger.LogLevel.Debug, "Heart beat server started" );

        try
        {
            while( true )
            {
                if( Heartbeat && TransmitterQueue.Count==0 )
                {
                    SendHeartBeat();
                }

                await Task.Delay( 1000, HeartBeatCancel.Token );
            }
        }
        catch // think it's ok
        {
            Logger.Write( "DEVICE", Logger.LogLevel.Debug, "Heart beat server stopped" );
        }
    }

    /// <summary>
    /// A subclass can override this; the base version sends nothing, so setting Heartbeat has no
    /// effect without an override.
    /// </summary>
    virtual protected void SendHeartBeat()
    {
    }
    #endregion




    #region Low-level HID protocol formating
    /// <summary>
    /// First byte of every packet body. The values are compared directly with received bytes, so
    /// they must match the device's numbering.
    /// </summary>
    protected enum ProtocolCode : byte
    {
        Echo=0,
        RegisterSet=7,
        RegisterQuery=8,
        RegisterSetRT=9,
        RegisterSetNew=18,
        RegisterQueryNew=19,
        Ack=130,
        AckNew=148
    };

    /// <summary>
    /// Third byte of a register set packet; ProcessPacket rejects a set whose type byte differs
    /// from the type of the local register.
    /// </summary>
    protected enum RegisterType: byte
    {
        Binary=0,       // size set by register config
        String=1,       // from register to null-terminal
        UInt8=2,
        SInt8=3,
        UInt16=4,
        SInt16=5,
        UInt32=6,
        SInt32=7,
        Float=8,        // single precision 32-bit floating point (IEEE754)
        Double=9,       // double precision 64-bit floating point (IEEE754)
        Stream=10,      // binary data stream (instead of counting fixed size blocks)
    };

    /// <summary>
    /// Fourth byte of an acknowledgement. Only Ok counts as success for a register set; the others
    /// are just logged.
    /// </summary>
    protected enum AnswerCode: byte
    {
        Ok=0,
        Error=1,
        WrongProtocol=2,
        WrongParameter=3,
        WrongDataType=16,
        WrongRegisterValue=17,  // actually undocumented, added by request
        WrongRegisterNumber=18, // added by request too
    };


    /// <summary>
    /// Queues a two-byte body: the query code followed by the register number. The answer arrives
    /// later, either as a register set packet or as an acknowledgement, and ProcessPacket handles
    /// both.
    /// </summary>
    protected void QueryRegister( byte number, WaitForAcknowledgeDelegate acknowledge=null, object userdata=null )
    {
        Logger.Write( "DEVICE", Logger.LogLevel.Debug, "-> Register query {0}", number );
        var body=new byte[2]{ (byte)ProtocolCode.RegisterQuery, number };
        Logger.Write( "DEVICE", Logger.LogLevel.Trace, "-> {0}", BitConverter.ToString( body ) );

        TransmitPacket( body, acknowledge, userdata );
    }

    /// <summary>
    /// Queues a body made of the set code, register number, type byte and the raw value bytes.
    /// Example: setting UInt16 register 5 to 0x1234 on a little-endian host gives value bytes 34 12
    /// and body 07-05-04-34-12.
    /// </summary>
    protected void SetRegister( byte number, RegisterType type, byte[] value, WaitForAcknowledgeDelegate acknowledge=null, object userdata=null )
    {
        Logger.Write( "DEVICE", Logger.LogLevel.Debug, "-> Register set {0} ({1} {2})", number, (byte)type, type );

        var body=new byte[value.Length+3];
        body[0]=(byte)ProtocolCode.RegisterSet;
        body[1]=number;
        body[2]=(byte)type;
        Array.Copy( value, 0, body, 3, value.Length );
        Logger.Write( "DEVICE", Logger.LogLevel.Trace, "-> {0}", BitConverter.ToString( body ) );

        TransmitPacket( body, acknowledge, userdata );
    }
    #endregion




    #region Mid-level value interface
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Invoke with Send priority runs the handlers on the dispatcher thread and blocks the calling
    /// thread, often the receiver or transmitter, until they finish. With no Dispatcher the event
    /// is not raised.
    /// </summary>
    protected void OnPropertyChanged( string name )
    {
        Dispatcher?.Invoke( DispatcherPriority.Send, new Action(
            ()=>PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( name ) )
        ) );
    }



    /// <summary>
    /// Its ConfigValue number 0 ties it to register 0, so updates of IdRegister raise
    /// PropertyChanged for Id. It is null until register 0 has been read.
    /// </summary>
    [GenericDevice.ConfigValue(0)] public string Id => IdRegister.Value;
    #endregion




    #region Low-level value decoding
    /// <summary>
    /// Put on a public field of an IUserRegister type; CreateRegisters creates the matching
    /// register with this number. Size is passed on only to binary registers, where it is the
    /// minimum payload length and zero allows any length.
    /// </summary>
    public class RegisterAttribute: Attribute
    {
        public readonly byte Number;
        public readonly int Size; // non-zero for binary registers only
        public RegisterAttribute( byte number, int size=0 ) { Number=number; Size=size; }
    }
    /// <summary>
    /// Put on a public property to name it as the one to notify when the register with the same
    /// number changes; CreateRegisters finds both subclasses through this base type.
    /// </summary>
    public class ValueAttribute: Attribute
    {
        public readonly byte Number;
        public ValueAttribute( byte number ) { Number=number; }
    }
    public class ConfigValueAttribute: ValueAttribute
    {
        public ConfigValueAttribute( byte number ): base( number ) {}
    }
    public class DebugValueAttribute: ValueAttribute
    {
        public DebugValueAttribute( byte number ): base( number ) {}
    }



    /// <summary>
    /// Inside GenericDevice and its nested classes, a plain Exception refers to this type, so
    /// register decoding and AssertId throw it.
    /// </summary>
    public class Exception: System.Exception
    {
        public Exception( string message ): base( message ) {}
    }



    // declared outside of generation because it mixes into GenericDevice.IUserRegister<string> and GenericDevice.IUserRegister<int?>
    public interface IUserRegister
    {
        void QueryValue();
        /// <summary>
        /// NextValue and Acknowledge each wait up to one second on a thread-pool thread and return
        /// whether the answer arrived in time.
        /// </summary>
        Task<bool> NextValue();
        Task<bool> Acknowledge();
    }

    public interface IUserRegister<T>: IUserRegister
    {
        /// <summary>
        /// Reading gives the last value received or confirmed. Setting a non-null value only sends
        /// it; the read value changes after the device acknowledges it.
        /// </summary>
        T Value { get; set; }
    }



    /// <summary>
    /// Shared machinery for one device register: two events pair each outgoing set or query with
    /// its answer, while the typed subclasses store and compare the value itself. Answers reach it
    /// only through ProcessPacket, which finds it in RegisterTable by number.
    /// </summary>
    protected abstract class Register
    {
        private GenericDevice Device;
        private readonly byte Number;
        public readonly RegisterType Type;
        /// <summary>
        /// Minimum payload length in bytes; zero for string and unsized binary registers, which
        /// accept any length.
        /// </summary>
        public readonly int Size;
        /// <summary>
        /// Called after the stored value changes; CreateRegisters passes a callback that raises
        /// PropertyChanged.
        /// </summary>
        protected ChangeInformer Change;

        private readonly ManualResetEventSlim ValueReceptionEvent = new ManualResetEventSlim();
        private readonly ManualResetEventSlim AckReceptionEvent = new ManualResetEventSlim();
        /// <summary>
        /// Written before AckReceptionEvent is set and read only after the wait succeeds, so the
        /// waiter sees the result of the acknowledgement that woke it.
        /// </summary>
        private bool AckSuccess;

        public delegate void ChangeInformer();

        protected Register( GenericDevice device, byte number, RegisterType type, int size, ChangeInformer change=null )
        {
            Device=device;
            Number=number;
            Type=type;
            Size=size;
            Change=change;
        }

        /// <summary>
        /// Sends the new value but leaves the stored one alone until the device confirms it. The
        /// check waits up to 100 ms per send. On a positive acknowledgement it decodes the sent
        /// bytes into the stored value; on a negative one it returns true without changing
        /// anything. Only a timeout makes the transmitter resend.
        /// </summary>
        protected void TransmitValue( byte[] data )
        {
            AckReceptionEvent.Reset();
            Device.SetRegister( Number, Type, data, ( object userdata, CancellationToken cancel )=>{
                if( AckReceptionEvent.Wait( 100, cancel ) ) // it should be much faster, but an infinite waiter will deadlock
                {
                    if( AckSuccess )
                        DecodeValue( (byte[])userdata, 0, data.Length ); // reset the value only if the acknowledge is successful
                    return true;
                }

                return false; // acknowledge waiting timeout
            },
            data );
        }

        /// <summary>
        /// Called by ProcessPacket for an acknowledgement of a register set.
        /// </summary>
        public void AckReceived( bool success )
        {
            AckSuccess=success;
            AckReceptionEvent.Set();
        }

        /// <summary>
        /// Decodes before signalling, so anyone woken by the event already sees the new value.
        /// </summary>
        public void ValueReceived( byte[] data, int index, int count )
        {
            DecodeValue( data, index, count );
            ValueReceptionEvent.Set();
        }

        /// <summary>
        /// Called for any acknowledgement of a query. The value becomes null and waiters are woken,
        /// so NextValue returns true even when the read failed, and callers must check the value
        /// for null.
        /// </summary>
        public void QueryValueFailed()
        {
            NullValue();
            ValueReceptionEvent.Set();
        }

        protected void InformChange() => Change?.Invoke();

        /// <summary>
        /// Neither this nor NextValue resets its event. Without a fresh TransmitValue or
        /// QueryValue, a signal left from earlier makes it return true at once.
        /// </summary>
        public async Task<bool> Acknowledge()
        {
            return await Task.Run( ()=>AckReceptionEvent.Wait( 1000 ) );
        }

        /// <summary>
        /// The query's check waits up to 100 ms for either a value or a failure acknowledgement; if
        /// neither comes, the transmitter resends the query.
        /// </summary>
        public void QueryValue()
        {
            ValueReceptionEvent.Reset();
            Device.QueryRegister( Number, ( object userdata, CancellationToken cancel )=>{
                return ValueReceptionEvent.Wait( 100, cancel );  // it should be much faster, but an infinite waiter will deadlock
            },
            null );
        }

        public async Task<bool> NextValue()
        {
            return await Task.Run( ()=>ValueReceptionEvent.Wait( 1000 ) );
        }

        /// <summary>
        /// Implementations store the new value and call InformChange only when it differs, so
        /// repeated identical answers raise no events.
        /// </summary>
        abstract protected void DecodeValue( byte[] data, int index, int count );
        abstract protected void NullValue();
    }


    /// <summary>
    /// Holds text as ASCII bytes, with no fixed length; the whole payload is decoded.
    /// </summary>
    protected class StringRegister: Register, IUserRegister<string>
    {
        public StringRegister( GenericDevice device, byte number, ChangeInformer change=null ):
            base( device, number, RegisterType.String, 0, change )
        {}

        private string Value_;
        public string Value
        {
            get => Value_;
            set
            {
                // Setting null clears the local copy without sending anything to the device; the
                // same holds for every register type below.
                if( value!=null )
                    TransmitValue( Encoding.ASCII.GetBytes( value ) );
                else if( Value_!=null )
                {
                    Value_=null;
                    InformChange();
                }
            }
        }

        protected override void DecodeValue( byte[] data, int index, int count )
        {
            string NewValue=Encoding.ASCII.GetString( data, index, count );
            if( NewValue!=Value_ )
            {
                Value_=NewValue;
                InformChange();
            }
        }

        protected override void NullValue()
        {
            if( Value_!=null )
            {
                Value_=null;
                InformChange();
            }
        }
    }



    /// <summary>
    /// One-byte unsigned value; the other integer register classes follow the same pattern with
    /// their own width.
    /// </summary>
    protected class UInt8Register: Register, IUserRegister<byte?>
    {
        public UInt8Register( GenericDevice device, byte number, ChangeInformer change=null ):
            base( device, number, RegisterType.UInt8, 1, change )
        {}

        private byte? Value_;
        public byte? Value
        {
            get => Value_;
            set
            {
                if( value!=null )
                    TransmitValue( new byte[1]{ value.Value } );
                else if( Value_!=null )
                {
                    Value_=null;
                    InformChange();
                }
            }
        }

        protected override void DecodeValue( byte[] data, int index, int count )
        {
            // Bytes beyond Size are ignored; only the first byte is used.
            if( count<Size )
                throw new Exception( "Wrong value size" );

            byte NewValue=data[index];
            // A null stored value compares unequal to any byte, so the first value received always
            // raises a change.
            if( NewValue!=Value_ )
            {
                Value_=NewValue;
                InformChange();
            }
        }

        protected override void NullValue()
        {
            if( Value_!=null )
            {
                Value_=null;
                InformChange();
            }
        }
    }



    protected class SInt8Register: Register, IUserRegister<sbyte?>
    {
        public SInt8Register( GenericDevice device, byte number, ChangeInformer change=null ):
            base( device, number, RegisterType.SInt8, 1, change )
        {}

        private sbyte? Value_;
        public sbyte? Value
        {
            get => Value_;
            set
            {
                // The cast keeps the two's-complement bits, so -1 is sent as 0xFF and turned back
                // into -1 by the cast in DecodeValue.
                if( value!=null )
                    TransmitValue( new byte[1]{ (byte)value.Value } );
                else if( Value!=null )
                {
                    Value_=null;
                    InformChange();
                }
            }
        }

        protected override void DecodeValue( byte[] data, int index, int count )
        {
            if( count<Size )
                throw new Exception( "Wrong value size" );

            sbyte NewValue=(sbyte)data[index];
            if( NewValue!=Value_ )
            {
                Value_=NewValue;
                InformChange();
            }
        }

        protected override void NullValue()
        {
            if( Value_!=null )
            {
                Value_=null;
                InformChange();
            }
        }
    }



    protected class UInt16Register: Register, IUserRegister<ushort?>
    {
        public UInt16Register( GenericDevice device, byte number, ChangeInformer change=null ):
            base( device, number, RegisterType.UInt16, 2, change )
        {}

        private ushort? Value_;
        public ushort? Value
        {
            get => Value_;
            set
            {
                // BitConverter uses the host's byte order here and in DecodeValue, so the bytes on
                // the wire follow the host's order.
                if( value!=null )
                    TransmitValue( BitConverter.GetBytes( value.Value ) );
                else if( Value!=null )
                {
                    Value_=null;
                    InformChange();
                }
            }
        }

        protected override void DecodeValue( byte[] data, int index, int count )
        {
            if( count<Size )
                throw new Exception( "Wrong value size" );

            // Reads two bytes starting at index; ProcessPacket has already checked that at least
            // two are present.
            ushort NewValue=BitConverter.ToUInt16( data, index );
            if( NewValue!=Value_ )
            {
                Value_=NewValue;
                InformChange();
            }
        }

        protected override void NullValue()
        {
            if( Value_!=null )
            {
                Value_=null;
                InformChange();
            }
        }
    }



    protected class SInt16Register: Register, IUserRegister<short?>
    {
        public SInt16Register( GenericDevice device, byte number, ChangeInformer change=null ):
            base( device, number, RegisterType.SInt16, 2, change )
        {}

        private short? Value_;
        public short? Value
        {
            get => Value_;
            set
            {
                if( value!=null )
                    TransmitValue( BitConverter.GetBytes( value.Value ) );
                else if( Value!=null )
                {
                    Value_=null;
                    InformChange();
                }
            }
        }

        protected override void DecodeValue( byte[] data, int index, int count )
        {
            if( count<Size )
                throw new Exception( "Wrong value size" );

            // Same width and order rules as the unsigned 16-bit register, read as two's
            // complement.
            short NewValue=BitConverter.ToInt16( data, index );
            if( NewValue!=Value_ )
            {
                Value_=NewValue;
                InformChange();
            }
        }

        protected override void NullValue()
        {
            if( Value_!=null )
            {
                Value_=null;
                InformChange();
            }
        }
    }



    protected class UInt32Register: Register, IUserRegister<uint?>
    {
        public UInt32Register( GenericDevice device, byte number, ChangeInformer change=null ):
            base( device, number, RegisterType.UInt32, 4, change )
        {}

        private uint? Value_;
        public uint? Value
        {
            get => Value_;
            set
            {
                if( value!=null )
                    TransmitValue( BitConverter.GetBytes( value.Value ) );
                else if( Value!=null )
                {
                    Value_=null;
                    InformChange();
                }
            }
        }

        protected override void DecodeValue( byte[] data, int index, int count )
        {
            if( count<Size )
                throw new Exception( "Wrong value size" );

            // Reads four bytes in host byte order starting at index.
            uint NewValue=BitConverter.ToUInt32( data, index );
            if( NewValue!=Value_ )
            {
                Value_=NewValue;
                InformChange();
            }
        }

        protected override void NullValue()
        {
            if( Value_!=null )
            {
                Value_=null;
                InformChange();
            }
        }
    }



    protected class SInt32Register: Register, IUserRegister<int?>
    {
        public SInt32Register( GenericDevice device, byte number, ChangeInformer change=null ):
            base( device, number, RegisterType.SInt32, 4, change )
        {}

        private int? Value_;
        public int? Value
        {
            get => Value_;
            set
            {
                if( value!=null )
                    TransmitValue( BitConverter.GetBytes( value.Value ) );
                else if( Value!=null )
                {
                    Value_=null;
                    InformChange();
                }
            }
        }

        protected override void DecodeValue( byte[] data, int index, int count )
        {
            if( count<Size )
                throw new Exception( "Wrong value size" );

            // Reads four bytes in host byte order, as two's complement.
            int NewValue=BitConverter.ToInt32( data, index );
            if( NewValue!=Value_ )
            {
                Value_=NewValue;
                InformChange();
            }
        }

        protected override void NullValue()
        {
            if( Value_!=null )
            {
                Value_=null;
                InformChange();
            }
        }
    }



    protected class FloatRegister: Register, IUserRegister<float?>
    {
        public FloatRegister( GenericDevice device, byte number, ChangeInformer change=null ):
            base( device, number, RegisterType.Float, 4, change )
        {}

        private float? Value_;
        public float? Value
        {
            get => Value_;
            set
            {
                if( value!=null )
                    TransmitValue( BitConverter.GetBytes( (float)value ) );
                else if( Value_!=null )
                {
                    Value_=null;
                    InformChange();
                }
            }
        }

        protected override void DecodeValue( byte[] data, int index, int count )
        {
            if( count<Size )
                throw new Exception( "Wrong value size" );

            float NewValue=BitConverter.ToSingle( data, index );
            // NaN never equals itself, so the extra test keeps a repeated NaN from raising a
            // change on every answer; a first value always counts as a change.
            if( !Value_.HasValue || !( NewValue==Value_ || ( float.IsNaN( NewValue ) && float.IsNaN( Value_.Value ) ) ) )
            {
                Value_=NewValue;
                InformChange();
            }
        }

        protected override void NullValue()
        {
            if( Value_!=null )
            {
                Value_=null;
                InformChange();
            }
        }
    }



    protected class DoubleRegister: Register, IUserRegister<double?>
    {
        public DoubleRegister( GenericDevice device, byte number, ChangeInformer change=null ):
            base( device, number, RegisterType.Double, 8, change )
        {}

        private double? Value_;
        public double? Value
        {
            get => Value_;
            set
            {
                if( value!=null )
                    TransmitValue( BitConverter.GetBytes( (double)value ) );
                else if( Value_!=null )
                {
                    Value_=null;
                    InformChange();
                }
            }
        }

        protected override void DecodeValue( byte[] data, int index, int count )
        {
            if( count<Size )
                throw new Exception( "Wrong value size" );

            double NewValue=BitConverter.ToDouble( data, index );
            // Same NaN rule as the float register: a NaN answer after a NaN value raises no
            // change.
            if( !Value_.HasValue || !( NewValue==Value_ || ( double.IsNaN( NewValue ) && double.IsNaN( Value_.Value ) ) ) )
            {
                Value_=NewValue;
                InformChange();
            }
        }

        protected override void NullValue()
        {
            if( Value_!=null )
            {
                Value_=null;
                InformChange();
            }
        }
    }



    /// <summary>
    /// Raw bytes. With Size zero any payload length is accepted; otherwise the payload must have at
    /// least Size bytes.
    /// </summary>
    protected class BinaryRegister: Register, IUserRegister<byte[]>
    {
        public BinaryRegister( GenericDevice device, byte number, ChangeInformer change=null ):
            base( device, number, RegisterType.Binary, 0, change )
        {}

        public BinaryRegister( GenericDevice device, byte number, int size, ChangeInformer change=null ):
            base( device, number, RegisterType.Binary, size, change )
        {}

        private byte[] Value_;
        public byte[] Value
        {
            // Returns the stored array itself, and DecodeValue may later overwrite its contents in
            // place.
            get => Value_;
            set
            {
                if( value!=null )
                    TransmitValue( value );
                else if( Value_!=null )
                {
                    Value_=null;
                    InformChange();
                }
            }
        }

        protected override void DecodeValue( byte[] data, int index, int count )
        {
            if( count<Size )
                throw new Exception( "Wrong value size" );

            // A new length or no previous value needs a fresh array; otherwise the existing one is
            // reused.
            if( Value_==null || Value_.Length!=count )
            {
                byte[] NewValue=new byte[count];
                Array.Copy( data, index, NewValue, 0, count );
                Value_=NewValue;
                InformChange();
            }
            else
            {
                // Compares byte by byte and, at the first difference, copies the whole payload
                // over the stored array and raises one change.
                for( int i=0; i<count; i++ )
                    if( Value_[i]!=data[index+i] )
                    {
                        Array.Copy( data, index, Value_, 0, count );
                        InformChange();
                        break;
                    }
            }
        }

        protected override void NullValue()
        {
            if( Value_!=null )
            {
                Value_=null;
                InformChange();
            }
        }
    }
    #endregion




    #region API Accessors
    /// <summary>
    /// Assigned a StringRegister by CreateRegisters in the constructor; the static discovery
    /// methods read the device ID through it.
    /// </summary>
    [Register(0)] public IUserRegister<string> IdRegister;
    #endregion




    #region Object creation
    /// <summary>
    /// Indexed by register number 0 to 255. Numbers without a RegisterAttribute field stay null,
    /// and ProcessPacket treats them as unknown.
    /// </summary>
    protected Register[] RegisterTable;

    /// <summary>
    /// Uses the runtime type, so public properties and fields declared in subclasses are found too.
    /// It first maps each register number to the name of the property carrying a ValueAttribute
    /// with that number. It then creates a register for each public field with RegisterAttribute,
    /// chosen by the field type, and stores it both in the field and in RegisterTable. Field types
    /// not listed are skipped; when two fields or properties share a number, the later one found
    /// wins.
    /// </summary>
    private void CreateRegisters()
    {
        RegisterTable=new Register[256];

        var PropertyNames=new string[256];
        foreach( PropertyInfo property in GetType().GetProperties() )
        {
            ValueAttribute a=(ValueAttribute)property.GetCustomAttribute( typeof(ValueAttribute) );
            if( a!=null )
                PropertyNames[a.Number]=property.Name;
        }

        foreach( FieldInfo member in GetType().GetFields() )
        {
            RegisterAttribute a=(RegisterAttribute)member.GetCustomAttribute( typeof(RegisterAttribute) );
            if( a!=null )
            {
                Type type=member.FieldType;
                if( type==typeof(IUserRegister<string>) )
                {
                    // If no property names this number, the callback raises PropertyChanged with a
                    // null name.
                    var register=new StringRegister( this, a.Number, ()=>OnPropertyChanged( PropertyNames[a.Number] ) );
                    member.SetValue( this, register );
                    RegisterTable[a.Number]=register;
                }
                else if( type==typeof(IUserRegister<byte?>) )
                {
                    var register=new UInt8Register( this, a.Number, ()=>OnPropertyChanged( PropertyNames[a.Number] ) );
                    member.SetValue( this, register );
                    RegisterTable[a.Number]=register;
                }
                else if( type==typeof(IUserRegister<sbyte?>) )
                {
                    var register=new SInt8Register( this, a.Number, ()=>OnPropertyChanged( PropertyNames[a.Number] ) );
                    member.SetValue( this, register );
                    RegisterTable[a.Number]=register;
                }
                else if( type==typeof(IUserRegister<ushort?>) )
                {
                    var register=new UInt16Register( this, a.Number, ()=>OnPropertyChanged( PropertyNames[a.Number] ) );
                    member.SetValue( this, register );
                    RegisterTable[a.Number]=register;
                }
                else if( type==typeof(IUserRegister<short?>) )
                {
                    var register=new SInt16Register( this, a.Number, ()=>OnPropertyChanged( PropertyNames[a.Number] ) );
                    member.SetValue( this, register );
                    RegisterTable[a.Number]=register;
                }
                else if( type==typeof(IUserRegister<uint?> ) )
                {
                    var register=new UInt32Register( this, a.Number, ()=>OnPropertyChanged( PropertyNames[a.Number] ) );
                    member.SetValue( this, register );
                    RegisterTable[a.Number]=register;
                }
                else if( type==typeof(IUserRegister<int?> ) )
                {
                    var register=new SInt32Register( this, a.Number, ()=>OnPropertyChanged( PropertyNames[a.Number] ) );
                    member.SetValue( this, register );
                    RegisterTable[a.Number]=register;
                }
                else if( type==typeof(IUserRegister<float?>) )
                {
                    var register=new FloatRegister( this, a.Number, ()=>OnPropertyChanged( PropertyNames[a.Number] ) );
                    member.SetValue( this, register );
                    RegisterTable[a.Number]=register;
                }
                else if( type==typeof(IUserRegister<double?>) )
                {
                    var register=new DoubleRegister( this, a.Number, ()=>OnPropertyChanged( PropertyNames[a.Number] ) );
                    member.SetValue( this, register );
                    RegisterTable[a.Number]=register;
                }
                else if( type==typeof(IUserRegister<byte[]>) )
                {
                    // Only binary registers receive the attribute's Size.
                    var register=new BinaryRegister( this, a.Number, a.Size, ()=>OnPropertyChanged( PropertyNames[a.Number] ) );
                    member.SetValue( this, register );
                    RegisterTable[a.Number]=register;
                }
            }
        }
    }
    #endregion




    #region Alias Read-Set API
    /// <summary>
    /// Queues a query for each created register in order of register number; the answers arrive
    /// later through the receiver.
    /// </summary>
    public void QueryAll() => Array.ForEach( RegisterTable, R=>R?.QueryValue() );
    #endregion




    #region Low-level protocol parsing
    /// <summary>
    /// Decoder callback: logs the body and rejects an empty one before ProcessPacket reads its
    /// first byte.
    /// </summary>
    private void ProcessBody( byte[] body )
    {
        Logger.Write( "DEVICE", Logger.LogLevel.Trace, "<- {0}", BitConverter.ToString( body ) );

        if( body.Length<1 )
        {
            Logger.Write( "DEVICE", Logger.LogLevel.Error, "Empty packet received" );
            return;
        }

        if( !ProcessPacket( body ) )
            Logger.Write( "DEVICE", Logger.LogLevel.Error, "Unknown body" );
    }

    /// <summary>
    /// Dispatches on the first byte; subclasses can override it to handle further codes and fall
    /// back to this version. It returns false only for a code not listed here, which makes
    /// ProcessBody log an unknown body. Malformed packets with a known code are logged and still
    /// count as handled.
    /// </summary>
    virtual protected bool ProcessPacket( byte[] body ) // return true if succesful
    {
        ProtocolCode code=(ProtocolCode)body[0];
        switch( code )
        {
        case ProtocolCode.Echo: // echo packet
            {
                Logger.Write( "DEVICE", Logger.LogLevel.Info, "Echo packet received" );
                return true;
            }
        case ProtocolCode.RegisterSet:
        case ProtocolCode.RegisterSetRT:
        case ProtocolCode.RegisterSetNew:
            {
                // A register set body is the code, the register number, the type byte, then the
                // payload from index 3.
                if( body.Length<3 )
                {
                    Logger.Write( "DEVICE", Logger.LogLevel.Error, "Too short register set packet received" );
                    return true; // shortest possible variant is when received sizes and data are smaller than expected
                }

                byte number=body[1];
                byte ReceivedType=body[2];

                Logger.Write( "DEVICE", Logger.LogLevel.Debug, "<- Register set {0} ({1} {2})", number, ReceivedType, (RegisterType)ReceivedType );

                if( RegisterTable[number]==null )
                {
                    Logger.Write( "DEVICE", Logger.LogLevel.Error, "Wrong register number {0}", number );
                    return true;
                }

                if( ReceivedType!=(byte)RegisterTable[number].Type )
                {
                    Logger.Write( "DEVICE", Logger.LogLevel.Error, "Wrong register {0} type {1} {2}", number, ReceivedType, (RegisterType)ReceivedType );
                    return true;
                }

                // Example: if register 5 is a UInt8 register, 07-05-02-2A carries a one-byte
                // payload and sets it to 42, while 07-05-02 alone has an empty payload and stops
                // here.
                if( body.Length-3<RegisterTable[number].Size )
                {
                    Logger.Write( "DEVICE", Logger.LogLevel.Error, "Packet too short for type {1} ({2})", number, ReceivedType, (RegisterType)ReceivedType );
                    return true;
                }

                // Extra bytes are only reported and are still passed to the register.
                if( RegisterTable[number].Size!=0 && body.Length-3>RegisterTable[number].Size ) // zero except for RegisterType.Binary
                    Logger.Write( "DEVICE", Logger.LogLevel.Warning, "Excessive packet length" );

                // process the value
                RegisterTable[number].ValueReceived( body, 3, body.Length-3 );
                return true;
            }

        case ProtocolCode.RegisterQuery: // Register query, might not be the subject to receive (by documentation)
        case ProtocolCode.RegisterQueryNew:
            {
                Logger.Write( "DEVICE", Logger.LogLevel.Warning, "Register queried. Won't respond." );
                return true;
            }

        case ProtocolCode.Ack:
        case ProtocolCode.AckNew:
            {
                // An acknowledgement body is the code, the code it answers, the register number
                // and the answer code.
                if( body.Length<4 )
                {
                    Logger.Write( "DEVICE", Logger.LogLevel.Error, "Too short ack packet received" );
                    return true;
                }

                ProtocolCode original=(ProtocolCode)body[1];
                byte regnum=body[2];
                AnswerCode acode=(AnswerCode)body[3];

                string opname;
                switch( original )
                {
                case ProtocolCode.Echo:
                    {
                        opname=string.Format( "Echo (reg {0})", regnum );
                        break;
                    }
                case ProtocolCode.Ack:
                case ProtocolCode.AckNew:
                    {
                        opname=string.Format( "Ack (reg {0})", regnum );
                        break;
                    }
                case ProtocolCode.RegisterSet:
                case ProtocolCode.RegisterSetNew:
                    {
                        opname=string.Format( "Register {0} set", regnum );

                        // Matched by register number only, so an acknowledgement wakes whichever
                        // set on that register is currently waiting.
                        if( RegisterTable[regnum]==null ) // CAUTION: what is regular answer for old protocol?
                            Logger.Write( "DEVICE", Logger.LogLevel.Error, "Wrong register number {0}", regnum );
                        else
                            RegisterTable[regnum].AckReceived( acode==AnswerCode.Ok );

                        break;
                    }
                // Any acknowledgement of a query, whatever its answer code, is treated as a failed
                // read and clears the value.
                case ProtocolCode.RegisterQuery:
                case ProtocolCode.RegisterQueryNew:
                    {
                        opname=string.Format( "Register {0} query", regnum );
                        if( RegisterTable[regnum]==null ) // CAUTION: what is regular answer for old protocol?
                            Logger.Write( "DEVICE", Logger.LogLevel.Error, "Wrong register number {0}", regnum );
                        else
                            RegisterTable[regnum].QueryValueFailed();

                        break;
                    }
                // RegisterSetRT and any other code land here, so their acknowledgements reach no
                // register.
                default:
                    {
                        opname=string.Format( "Unknown (reg {0})", regnum );
                        break;
                    }
                }

                string answer;
                switch( acode )
                {
                case AnswerCode.Ok:
                    answer="ok";
                    break;
                case AnswerCode.Error:
                    answer="error";
                    break;
                case AnswerCode.WrongProtocol:
                    answer="wrong protocol";
                    break;
                case AnswerCode.WrongParameter:
                    answer="wrong parameter";
                    break;
                case AnswerCode.WrongDataType:
                    answer="wrong data type";
                    break;
                case AnswerCode.WrongRegisterValue:
                    answer="wrong register value";
                    break;
                case AnswerCode.WrongRegisterNumber:
                    answer="wrong register number";
                    break;
                default:
                    answer="unknown answer";
                    break;
                }

                Logger.Write( "DEVICE", Logger.LogLevel.Debug, "{0} command {1}", opname, answer );

                return true;
            }
        }

        return false;
    }
    #endregion




    #region Static methods
    /// <summary>
    /// Pairs an HID path with the device opened on it.
    /// </summary>
    public struct DiscoverHIDRecord
    {
        public string Path;
        public GenericDevice Device;
    }



    /// <summary>
    /// Opens a GenericDevice on every HID path whose text contains VID_PID, ignoring case, and asks
    /// each one for its ID; paths that fail to open are skipped. It waits until all ID reads finish
    /// or one second passes, then returns the devices, which are still open, so the caller must
    /// dispose them, for example with DisposeDevices. A device whose ID has not arrived has a null
    /// Id.
    /// </summary>
    public static async Task<List<DiscoverHIDRecord>> DiscoverHIDDevices( string VID_PID, Connection.Protocol p )
    {
        var devices=new List<DiscoverHIDRecord>();
        var tasks=new List<Task>();

        var HIDPathes=SetupAPI.GetClassDevPathes( HIDAPI.GUID() );   // find all HIDs
        foreach( string HIDPath in HIDPathes ) // enumerate the Products
        if( HIDPath.IndexOf( VID_PID, StringComparison.OrdinalIgnoreCase ) >= 0 )
        {
            try
            {
                var T=new TransportHID( HIDPath );
                var device=new GenericDevice( p, T );
                devices.Add( new DiscoverHIDRecord{ Path=HIDPath, Device=device } );
                // The device is added before the query, so a failure after this point still leaves
                // it in the list.
                device.IdRegister.QueryValue();

                tasks.Add( device.IdRegister.NextValue() );
            }
            catch // don't forget to check if path is right! If not, just ignore it...
            {
            }
        }

        // Caps the wait for answers at about one second, however many devices respond slowly.
        await Task.WhenAny( Task.WhenAll( tasks ), Task.Delay( 1000 ) );

        return devices;
    }

    /// <summary>
    /// Disposes all listed devices concurrently and waits at most one second; a device whose loops
    /// have not stopped by then is left to finish in the background.
    /// </summary>
    public static async Task DisposeDevices( List<DiscoverHIDRecord> list )
    {
        var tasks=new List<Task>();
        foreach( DiscoverHIDRecord t in list )
            tasks.Add( t.Device.Dispose() );

        await Task.WhenAny( Task.WhenAll( tasks ), Task.Delay( 1000 ) );
    }



    /// <summary>
    /// Returns the paths of discovered devices whose ID starts with id, compared under the current
    /// culture's rules, then disposes every device it opened. An empty id selects every device that
    /// reported an ID.
    /// </summary>
    public static async Task<string[]> DiscoverHIDPathes( string VID_PID, string id, Connection.Protocol p )
    {
        List<DiscoverHIDRecord> devices=await DiscoverHIDDevices( VID_PID, p );
        var devicepath=new List<string>();
        foreach( DiscoverHIDRecord t in devices )
        {
            if( t.Device.Id!=null && t.Device.Id.StartsWith( id ) )
                devicepath.Add( t.Path );
        }
        await DisposeDevices( devices );

        return devicepath.ToArray();
    }



    /// <summary>
    /// Reads the ID of an already opened device, waiting up to one second. If the ID is missing or
    /// lacks the given prefix, the device is disposed and GenericDevice.Exception is thrown, so
    /// after a throw the caller must not use the device.
    /// </summary>
    public static async Task AssertId( GenericDevice device, string id )
    {
        device.IdRegister.QueryValue();
        await Task.WhenAny( device.IdRegister.NextValue(), Task.Delay( 1000 ) );

        if( device.Id==null || !device.Id.StartsWith( id ) )
        {
            await device.Dispose();
            throw new Exception( "Wrong device" );
        }
    }
    #endregion
}
}
