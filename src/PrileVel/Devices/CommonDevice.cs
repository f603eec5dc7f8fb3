/*
 * Exposes two device registers as typed properties: an auto-send flag stored as a byte and a
 * serial number. Querying the auto-send register serves as the heartbeat.
 */
using PrileVel.Connection;

namespace PrileVel.Devices {
    public class CommonDevice : GenericDevice {
        public CommonDevice(Protocol protocol, Transport transport) : base(protocol, transport) { }




        [RegisterAttribute(1)]
        public IUserRegister<byte?> AutoSendRegister;
        [ValueAttribute(1)]
        public bool? AutoSend {
            // Any nonzero byte reads as true; a register with no value yields null rather than
            // false.
            get => AutoSendRegister.Value != null ? AutoSendRegister.Value != 0 : default(bool?);
            set => AutoSendRegister.Value = value == null ? default(byte?) : (byte)(value.Value ? 1 : 0);
        }







        [RegisterAttribute(2)]
        public IUserRegister<uint?> SerialNumberRegister;
        [ConfigValueAttribute(2)]
        public uint? SerialNumber {
            get => SerialNumberRegister.Value;
            set => SerialNumberRegister.Value = value;
        }



        protected override void SendHeartBeat() {
            AutoSendRegister.QueryValue();
        }
    }
}
