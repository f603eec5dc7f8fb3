/*
 * Wraps a measuring device reached over a register protocol. Each numbered register field holds
 * raw bytes, uints or floats, and each property reads and writes through its register's Value,
 * converting to enums, bools or calibration structs. The properties keep no copy of their own, so
 * the register objects are the only state they share. Two static entry points find the device and
 * open it. DiscoverHIDPathes lists matching HID paths, and Connect builds the device on a given
 * transport with ProtocolCS, then checks its id before handing it out.
 */
using PrileVel.Connection;
using PrileVel.Devices;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PrileVel.Devices
{
    public class TEPI : CommonDevice
    {

        // ------------------------------------------------------------ DEFINITIONS

        public const string DeviceIdPrefix = "TEPI\tv";
        /// <summary>
        /// Hardware-id filter that DiscoverHIDPathes passes to the inherited overload together with
        /// the prefix.
        /// </summary>
        public const string VID_PID = @"VID_0483&PID_4f53";

        /// <summary>
        /// Cable reads these from register 19. A byte not listed here still casts without error and
        /// gives an unnamed CableType value.
        /// </summary>
        public enum CableType : byte
        {
            RC = 0x00,
            Insulation = 0x01,
            Universal = 0x02,
            Unknown = 0xff,
        }

        /// <summary>
        /// Each member is a single bit, so they combine: HV_ON | X10 gives 0x0009, which Output
        /// then writes to register 20.
        /// </summary>
        [Flags]
        public enum OutputBits : uint
        {
            None = 0x0000,
            HV_ON = 0x0001,
            DSCH = 0x0002,
            C_meas = 0x0004,
            X10 = 0x0008,
            X100 = 0x0010,
            LV_ON = 0x0020,
            D_Ch = 0x0040,
            R_Ch = 0x0080,
            InjCh = 0x0100,
            InjDsch = 0x0200,
            AC_meas = 0x0400,
            Ins_meas = 0x0800
        }

        /// <summary>
        /// Function writes the byte value to register 5, so renumbering a member changes what is
        /// sent. No member has the value 0x03.
        /// </summary>
        public enum FunctionType : byte
        {
            None = 0x00,
            RC = 0x01,
            Insulation = 0x02,
            Stroke = 0x04,
            Gap = 0x05,
        }

        /// <summary>
        /// Single-bit flags, read only through Input from register 21.
        /// </summary>
        [Flags]
        public enum InputBits : uint
        {
            None = 0x00,
            T1 = 0x01,
            T2 = 0x02,
        }

        public enum HV_ModeType : byte
        {
            Auto = 0x00,
            Manual = 0x01,
        }

        /// <summary>
        /// IRange writes the member's byte value to register 26, so x1000 is sent as 3.
        /// </summary>
        public enum IRangeType : byte
        {
            x1 = 0x00,
            x10 = 0x01,
            x100 = 0x02,
            x1000 = 0x03,
        }

        /// <summary>
        /// The flags combine, so a raw status of 0x0003 reads as HV_Error | WrongCable.
        /// </summary>
        [Flags]
        public enum StatusFlag : uint
        {
            None = 0x0000,
            HV_Error = 0x0001,
            WrongCable = 0x0002,
        }


        public enum CalibrationModeEnum : byte
        {
            Off = 0x00,
        }

        public enum SoundEnum : byte
        {
            Off = 0x00,
            On = 0x01,
        }

        public enum LanguageEnum : byte
        {
            English = 0x00,
            Russian = 0x01,
            Ukrainian = 0x02,
        }

        /// <summary>
        /// One offset/multiplier pair, stored as two 4-byte floats, which is 8 bytes in the
        /// serialized block.
        /// </summary>
        public struct ChannelCalibrationStruct
        {
            public float Offset;
            public float Multiplier;
        }

        /// <summary>
        /// The getter and setter of ChannelCalibration fix the byte order explicitly, not this
        /// field order. HVI sits at bytes 0–7, Ix1 at 8–15, and so on up to SI at 72–79, so any new
        /// channel must be added to both.
        /// </summary>
        public struct ChannelCalibrationData
        {
            public ChannelCalibrationStruct HVI;
            public ChannelCalibrationStruct Ix1;
            public ChannelCalibrationStruct Ix10;
            public ChannelCalibrationStruct Ix100;
            public ChannelCalibrationStruct Ix1000;
            public ChannelCalibrationStruct LVI;
            public ChannelCalibrationStruct HV;
            public ChannelCalibrationStruct LV;
            public ChannelCalibrationStruct I;
            public ChannelCalibrationStruct SI;
        }

        // ---------------------------------------------------------------- REGISTERS

        [Register(3, 0)] public IUserRegister<byte?> HW_VersionRegister;
        [Register(4, 0)] public IUserRegister<byte?> StartRegister;
        [Register(5, 0)] public IUserRegister<byte?> FunctionRegister;
        [Register(6, 0)] public IUserRegister<uint?> StatusRegister;
        [Register(7, 0)] public IUserRegister<float?> ResistanceRegister;
        [Register(8, 0)] public IUserRegister<float?> CapacitanceRegister;
        [Register(9, 0)] public IUserRegister<float?> InsulationRegister;
        [Register(10, 0)] public IUserRegister<float?> HV_Register;
        [Register(11, 0)] public IUserRegister<float?> Vref_Register;
        [Register(12, 0)] public IUserRegister<byte?> CalibrationModeRegister;
        [Register(13, 256)] public IUserRegister<byte[]> ChannelCalibrationRegister;

        [Register(14, 128)] public IUserRegister<byte[]> ChannelVoltageRegister;

        [Register(15, 0)] public IUserRegister<float?> CurrentSourceRegister;
        [Register(16, 0)] public IUserRegister<float?> R1_Register;
        [Register(17, 0)] public IUserRegister<float?> R2_Register;
        [Register(18, 0)] public IUserRegister<float?> R3_Register;

        [Register(19, 0)] public IUserRegister<byte?> CableRegister;

        [Register(20, 0)] public IUserRegister<uint?> OutputRegister;

        [Register(21, 0)] public IUserRegister<uint?> InputRegister;

        [Register(22, 0)] public IUserRegister<float?> HVset_Register;
        [Register(23, 0)] public IUserRegister<float?> DACset_Register;

        [Register(24, 0)] public IUserRegister<byte?> HV_ModeRegister;
        [Register(25, 0)] public IUserRegister<float?> DACvalue_Register;

        [Register(26, 0)] public IUserRegister<byte?> IRangeRegister;

        [Register(27, 0)] public IUserRegister<float?> Vstroke_Register;
        [Register(28, 0)] public IUserRegister<byte?> StrokeBeginRegister;
        [Register(29, 0)] public IUserRegister<float?> Vresist_Register;
        [Register(30, 0)] public IUserRegister<float?> Vinsul_Register;

        [Register(31, 0)] public IUserRegister<float?> R4_Register;
        [Register(32, 0)] public IUserRegister<float?> R5_Register;

        [Register(33, 0)] public IUserRegister<byte?> UI_On_Register;

        [Register(34, 0)] public IUserRegister<byte?> ProgressRegister;
        [Register(35, 0)] public IUserRegister<float?> GapRegister;

        [Register(36, 0)] public IUserRegister<byte?> LanguageRegister;

        [Register(37, 0)] public IUserRegister<byte?> SoundRegister;

        [Register(38, 0)] public IUserRegister<float?> ContrastRegister;

        // ------------------------------------------------------------ CONSTRUCTOR

        public TEPI(Protocol protocol, Transport transport) : base(protocol, transport) { }

        // ------------------------------------------------------------ PROPERTIES

        [ConfigValue(3)] public byte? HW_Version { get { return HW_VersionRegister.Value; } set { HW_VersionRegister.Value = value; } }
        /// <summary>
        /// Null passes through both ways. On read, any nonzero byte is true, so a raw 2 reads as
        /// true. On write, the setter stores 1 or 0.
        /// </summary>
        [Value(4)] public bool? Start { get { if (StartRegister.Value == null) return null; else return (StartRegister.Value ?? 0) != 0; } set { if (value == null) StartRegister.Value = null; else StartRegister.Value = (byte)(((bool)value) ? 1 : 0); } }
        /// <summary>
        /// Neither direction checks the range: a raw 0x03 reads back as an unnamed FunctionType,
        /// and any cast value is written unchanged.
        /// </summary>
        [Value(5)] public FunctionType? Function { get { if (FunctionRegister.Value == null) return null; else return (FunctionType?)(FunctionRegister.Value ?? 0); } set { FunctionRegister.Value = (byte?)value; } }
        /// <summary>
        /// Read-only. A raw 0x0002 reads as WrongCable.
        /// </summary>
        [Value(6)] public StatusFlag? Status { get { if (StatusRegister.Value == null) return null; return (StatusFlag?)(StatusRegister.Value ?? 0); } }
        /// <summary>
        /// The measurement properties from here to HV have no setter and only mirror the register's
        /// current value.
        /// </summary>
        [Value(7)] public float? Resistance { get { return ResistanceRegister.Value; } }
        [Value(8)] public float? Capacitance { get { return CapacitanceRegister.Value; } }
        [Value(9)] public float? Insulation { get { return InsulationRegister.Value; } }
        [Value(10)] public float? HV { get { return HV_Register.Value; } }
        [ConfigValue(11)] public float? Vref { get { return Vref_Register.Value; } set { Vref_Register.Value = value; } }
        [DebugValue(12)] public CalibrationModeEnum? CalibrationMode { get { if (CalibrationModeRegister.Value == null) return null; return (CalibrationModeEnum?)(CalibrationModeRegister.Value ?? 0); } set { CalibrationModeRegister.Value = (byte?)value; } }
        /// <summary>
        /// Turns register 13's 256-byte block into ten offset/multiplier pairs and back. Only the
        /// first 80 bytes (20 floats) carry data.
        /// </summary>
        [ConfigValue(13)] public ChannelCalibrationData? ChannelCalibration
        {
            get
            {
                // Any length other than exactly 256 gives null rather than a partial parse.
                if ((ChannelCalibrationRegister.Value == null) || (ChannelCalibrationRegister.Value.Length != 256)) return null;
                var c = new ChannelCalibrationData();
                // Pair k starts at byte 8k, with the offset first and the multiplier 4 bytes
                // later. For example, Ix100 is pair 3, so it is read from bytes 24 and 28.
                c.HVI.Offset = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 0);
                c.HVI.Multiplier = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 4);
                c.Ix1.Offset = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 8);
                c.Ix1.Multiplier = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 12);
                c.Ix10.Offset = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 16);
                c.Ix10.Multiplier = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 20);
                c.Ix100.Offset = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 24);
                c.Ix100.Multiplier = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 28);
                c.Ix1000.Offset = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 32);
                c.Ix1000.Multiplier = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 36);
                c.LVI.Offset = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 40);
                c.LVI.Multiplier = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 44);
                c.HV.Offset = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 48);
                c.HV.Multiplier = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 52);
                c.LV.Offset = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 56);
                c.LV.Multiplier = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 60);
                c.I.Offset = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 64);
                c.I.Multiplier = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 68);
                c.SI.Offset = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 72);
                c.SI.Multiplier = BitConverter.ToSingle(ChannelCalibrationRegister.Value, 76);
                return c;
            }
            set
            {
                // A null calibration clears the register instead of writing zeros.
                if (value == null) { ChannelCalibrationRegister.Value = null; return; }
                // The buffer is padded to 256 so the getter's length check passes on read-back.
                // Bytes 80–255 stay zero.
                var data = new byte[256];
                var ms = new System.IO.MemoryStream();
                var w = new System.IO.BinaryWriter(ms);
                w.Write(value.Value.HVI.Offset);
                w.Write(value.Value.HVI.Multiplier);
                w.Write(value.Value.Ix1.Offset);
                w.Write(value.Value.Ix1.Multiplier);
                w.Write(value.Value.Ix10.Offset);
                w.Write(value.Value.Ix10.Multiplier);
                w.Write(value.Value.Ix100.Offset);
                w.Write(value.Value.Ix100.Multiplier);
                w.Write(value.Value.Ix1000.Offset);
                w.Write(value.Value.Ix1000.Multiplier);
                w.Write(value.Value.LVI.Offset);
                w.Write(value.Value.LVI.Multiplier);
                w.Write(value.Value.HV.Offset);
                w.Write(value.Value.HV.Multiplier);
                w.Write(value.Value.LV.Offset);
                w.Write(value.Value.LV.Multiplier);
                w.Write(value.Value.I.Offset);
                w.Write(value.Value.I.Multiplier);
                w.Write(value.Value.SI.Offset);
                w.Write(value.Value.SI.Multiplier);
                // BinaryWriter writes each float as 4 little-endian bytes. The 20 writes therefore
                // give ms.Length = 80, which is copied to the front of data.
                Array.Copy(ms.ToArray(), data, ms.Length);
                ChannelCalibrationRegister.Value = data;
            }
        }

        /// <summary>
        /// Read-only view of register 14 as 32 floats, with no scaling applied.
        /// </summary>
        [DebugValue(14)] public float[] ChannelVoltage
        {
            get
            {
                // Anything other than exactly 128 bytes (32 × 4) gives null.
                if (ChannelVoltageRegister.Value == null || ChannelVoltageRegister.Value.Length != 128) return null;
                var v = new float[32];
                for (var i = 0; i < 32; i++)
                {
                    // Float i comes from bytes 4i to 4i+3, so i = 5 reads bytes 20–23.
                    v[i] = BitConverter.ToSingle(ChannelVoltageRegister.Value, 4 * i);
                }
                return v;
            }
        }

        /// <summary>
        /// Plain pass-through of config floats, with no range or unit conversion.
        /// </summary>
        [ConfigValue(15)] public float? CurrentSource { get { return CurrentSourceRegister.Value; } set { CurrentSourceRegister.Value = value; } }
        [ConfigValue(16)] public float? R1 { get { return R1_Register.Value; } set { R1_Register.Value = value; } }
        [ConfigValue(17)] public float? R2 { get { return R2_Register.Value; } set { R2_Register.Value = value; } }
        [ConfigValue(18)] public float? R3 { get { return R3_Register.Value; } set { R3_Register.Value = value; } }

        /// <summary>
        /// Read-only. The device reports the cable, and the value is cast without a range check.
        /// </summary>
        [Value(19)] public CableType? Cable { get { if (CableRegister.Value == null) return null; return (CableType?)(CableRegister.Value ?? 0); } }

        /// <summary>
        /// The setter casts the flags straight to uint, so HV_ON | DSCH writes 0x0003. A null value
        /// clears the register.
        /// </summary>
        [DebugValue(20)] public OutputBits? Output { get { if (OutputRegister.Value == null) return null; return (OutputBits?)(OutputRegister.Value ?? 0); } set { OutputRegister.Value = (uint?)value; } }

        /// <summary>
        /// Read-only. Unknown bits survive the cast as unnamed flag values.
        /// </summary>
        [DebugValue(21)] public InputBits? Input { get { if (InputRegister.Value == null) return null; return (InputBits?)(InputRegister.Value ?? 0); } }

        /// <summary>
        /// HVset is a user-facing Value, while DACset is marked DebugValue. Both pass the float
        /// through unchanged.
        /// </summary>
        [Value(22)] public float? HVset { get { return HVset_Register.Value; } set { HVset_Register.Value = value; } }
        [DebugValue(23)] public float? DACset { get { return DACset_Register.Value; } set { DACset_Register.Value = value; } }

        /// <summary>
        /// Maps the byte in register 24 to Auto (0) or Manual (1). Any other byte gives an unnamed
        /// value.
        /// </summary>
        [DebugValue(24)] public HV_ModeType? HV_Mode { get { if (HV_ModeRegister.Value == null) return null; return (HV_ModeType?)(HV_ModeRegister.Value ?? 0); } set { HV_ModeRegister.Value = (byte?)value; } }
        [DebugValue(25)] public float? DACvalue { get { return DACvalue_Register.Value; } }

        /// <summary>
        /// Reads and writes the raw range byte, from 0 for x1 up to 3 for x1000.
        /// </summary>
        [DebugValue(26)] public IRangeType? IRange { get { if (IRangeRegister.Value == null) return null; return (IRangeType?)(IRangeRegister.Value ?? 0); } set { IRangeRegister.Value = (byte?)value; } }

        [Value(27)] public float? Vstroke { get { return Vstroke_Register.Value; } set { Vstroke_Register.Value = value; } }
        /// <summary>
        /// Read-only. Uses the same nonzero-is-true rule as Start.
        /// </summary>
        [Value(28)] public bool? StrokeBegin { get { if (StrokeBeginRegister.Value == null) return null; else return (StrokeBeginRegister.Value ?? 0) != 0; } }

        [Value(29)] public float? Vresist { get { return Vresist_Register.Value; } set { Vresist_Register.Value = value; } }
        [Value(30)] public float? Vinsul { get { return Vinsul_Register.Value; } set { Vinsul_Register.Value = value; } }

        [ConfigValue(31)] public float? R4 { get { return R4_Register.Value; } set { R4_Register.Value = value; } }
        [ConfigValue(32)] public float? R5 { get { return R5_Register.Value; } set { R5_Register.Value = value; } }

        /// <summary>
        /// Uses the same bool-to-byte mapping as Start: true writes 1, false writes 0, and null
        /// clears.
        /// </summary>
        [ConfigValue(33)] public bool? UI_On { get { if (UI_On_Register.Value == null) return null; else return (UI_On_Register.Value ?? 0) != 0; } set { if (value == null) UI_On_Register.Value = null; else UI_On_Register.Value = (byte)(((bool)value) ? 1 : 0); } }

        /// <summary>
        /// The raw progress byte is returned as is, with no scaling.
        /// </summary>
        [Value(34)] public byte? Progress { get { return ProgressRegister.Value; } }
        [Value(35)] public float? Gap { get { return GapRegister.Value; } }

        /// <summary>
        /// Writes the member's byte (0–2). Unlisted bytes read back as unnamed values.
        /// </summary>
        [ConfigValue(36)] public LanguageEnum? Language { get { if (LanguageRegister.Value == null) return null; return (LanguageEnum?)(LanguageRegister.Value ?? 0); } set { LanguageRegister.Value = (byte?)value; } }

        [ConfigValue(37)] public SoundEnum? Sound { get { if (SoundRegister.Value == null) return null; return (SoundEnum?)(SoundRegister.Value ?? 0); } set { SoundRegister.Value = (byte?)value; } }

        [ConfigValue(38)] public float? Contrast { get { return ContrastRegister.Value; } set { ContrastRegister.Value = value; } }

        // --------------------------------------------------------------- METHODS

        public static async Task<string[]> DiscoverHIDPathes()
        {
            // Hands the VID_PID filter, the id prefix and a new ProtocolCS instance to the
            // inherited overload, and returns its path list unchanged.
            return await DiscoverHIDPathes(VID_PID, DeviceIdPrefix, new ProtocolCS());
        }

        /// <summary>
        /// Builds the device with ProtocolCS on the caller's transport, then checks its id.
        /// </summary>
        public static async Task<TEPI> Connect(Transport t)
        {
            var device = new TEPI(new ProtocolCS(), t);
            // Awaited before returning. If AssertId throws, the exception propagates and the
            // caller gets no device.
            await AssertId(device, DeviceIdPrefix);
            return device;
        }
    }
}
