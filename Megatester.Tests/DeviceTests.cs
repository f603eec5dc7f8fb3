/*
 * Drives SerialHub, a hub port and TEPI over loopback UDP against a StandIn. Each test instance
 * binds its own StandIn to a port the system picks, since xUnit makes one instance per test.
 * Connect joins the three in that order and keeps the hub and TEPI in fields, which Dispose
 * releases before the StandIn. The tests set simulated values, turn on AutoSend, write the
 * function and Start, then poll with Until.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using PrileVel.Connection;
using PrileVel.Devices;
using TepiStandIn;
using Xunit;

namespace Megatester.Tests
{
    /// <summary>The device jobs through SerialHub, TEPI and GenericDevice as MainWindow.InitialConnect joins them, against the stand-in.</summary>
    public class DeviceTests : IDisposable
    {
        private readonly StandIn StandIn = new StandIn(0);
        private SerialHub Hub;
        private TEPI Tepi;

        // Mono compiles the link code at its first use, which can outlast AssertId's second: connect once before the tests.
        static DeviceTests()
        {
            // The warm-up instance has its own StandIn and is disposed at once. Wait wraps a
            // failure in AggregateException, which is swallowed so a failed warm-up cannot make
            // the type initializer throw for every test.
            using (var warm = new DeviceTests())
                try { warm.Connect().Wait(); } catch (AggregateException) { }
        }

        /// <summary>
        /// Hub is stored before the port and TEPI steps, so if TEPI.Connect throws, Dispose still
        /// closes the hub.
        /// </summary>
        private async Task<TEPI> Connect()
        {
            Hub = await SerialHub.Connect(new TransportUDP("127.0.0.1", StandIn.Port));
            SerialHub.UserPort p = Hub.OpenPort(0);
            p.Options = new SerialHub.UserPort.OptionsStruct
            {
                BaudRate = 115200,
                DataBits = 8,
                Parity = System.IO.Ports.Parity.None,
                StopBits = System.IO.Ports.StopBits.One
            };
            Tepi = await TEPI.Connect(p);
            return Tepi;
        }

        /// <summary>
        /// Polls every 20 ms; t counts delays, not elapsed time, so the real wait can exceed the
        /// limit (3000 gives at most 150 delays). The final check means a change during the last
        /// delay still counts, and a limit of 0 is a single check.
        /// </summary>
        private static async Task<bool> Until(Func<bool> condition, int milliseconds = 3000)
        {
            for (int t = 0; t < milliseconds && !condition(); t += 20)
                await Task.Delay(20);
            return condition();
        }

        public void Dispose()
        {
            // Each Wait is capped at one second and its result ignored; the null checks cover
            // tests that never connect.
            Tepi?.Dispose().Wait(1000);
            Hub?.Dispose().Wait(1000);
            StandIn.Dispose();
        }

        [Fact]
        public async Task ConnectReadsTheTepiIdAndRefusesTheHubItself()
        {
            // Opened straight on the UDP transport, TEPI.Connect talks to the hub itself, whose id
            // is the Serial Hub one.
            var e = await Assert.ThrowsAsync<GenericDevice.Exception>(() => TEPI.Connect(new TransportUDP("127.0.0.1", StandIn.Port)));
            Assert.Equal("Wrong device", e.Message);

            TEPI tepi = await Connect();
            Assert.StartsWith(TEPI.DeviceIdPrefix, tepi.Id);
            Assert.StartsWith(SerialHub.DeviceIdPrefix, Hub.Id);

            // A port options reply too short for its seven bytes is logged and dropped, not read past its end.
            MethodInfo process = typeof(SerialHub).GetMethod("ProcessPacket", BindingFlags.NonPublic | BindingFlags.Instance);
            // After class 176, reply 2 and port 0 come 115200 as four little-endian bytes, then 8
            // and 0. That is six option bytes, where the StandIn's own reply carries seven.
            // ProcessPacket is private, hence reflection.
            Assert.True((bool)process.Invoke(Hub, new object[] { new byte[] { 176, 2, 0, 0, 194, 1, 0, 8, 0 } }));
        }

        [Fact]
        public async Task UdpReceiveEndsWhenCancelled()
        {
            var transport = new TransportUDP("127.0.0.1", StandIn.Port);
            // Nothing is sent on this transport, so the StandIn never learns a host to answer, and
            // the receive can end only through the 100 ms cancellation.
            var cancel = new System.Threading.CancellationTokenSource(100);
            Task<byte[]> receive = transport.ReceiveAsync(cancel.Token);
            // Racing a 3 s delay turns a receive that ignores the token into a failed assertion
            // instead of a hung test.
            bool ended = await Task.WhenAny(receive, Task.Delay(3000)) == receive;
            transport.Dispose();
            Assert.True(ended);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => receive);
        }

        [Fact]
        public async Task InsulationTestMeasuresTheInjector()
        {
            StandIn.Tester.Insulation = 3.5e9f;
            TEPI tepi = await Connect();
            // The StandIn's Tester pushes changed registers unasked only while AutoSend is on;
            // without it no result would arrive.
            tepi.AutoSend = true;
            tepi.Function = TEPI.FunctionType.Insulation;
            tepi.Vinsul = 500;
            // Start goes last: the Tester reads the function when Start is written and Vinsul when
            // the run begins.
            tepi.Start = true;

            Assert.True(await Until(() => tepi.Insulation == 3.5e9f && tepi.Start == false));
            Assert.Equal(TEPI.StatusFlag.None, tepi.Status);
            Assert.Equal(0f, tepi.HV);
        }

        [Fact]
        public async Task RC_TestMeasuresResistanceAndCapacitance()
        {
            StandIn.Tester.Resistance = 2700f;
            StandIn.Tester.Capacitance = 1.5e-6f;
            TEPI tepi = await Connect();
            tepi.AutoSend = true;
            tepi.Function = TEPI.FunctionType.RC;
            tepi.Start = true;

            Assert.True(await Until(() => tepi.Progress == 100 && tepi.Start == false));
            Assert.Equal(2700f, tepi.Resistance);
            Assert.Equal(1.5e-6f, tepi.Capacitance);
            Assert.NotNull(tepi.Vresist);
        }

        [Fact]
        public async Task GapArrivesUntilTheHostStops()
        {
            StandIn.Tester.Gap = 7e-6f;
            TEPI tepi = await Connect();
            tepi.AutoSend = true;
            tepi.Function = TEPI.FunctionType.Gap;
            tepi.Start = true;

            Assert.True(await Until(() => tepi.Gap == 7e-6f));
            tepi.GapRegister.Value = null;
            Assert.True(await Until(() => tepi.Gap == 7e-6f));

            tepi.Start = false;
            // 400 ms exceeds the 300 ms resend period, so a gap sent before the stop lands before
            // the clear. Until returning false after 1 s then shows that no more gaps arrive.
            await Task.Delay(400);
            tepi.GapRegister.Value = null;
            Assert.False(await Until(() => tepi.Gap != null, 1000));
        }

        [Fact]
        public async Task StrokeVoltageIsFollowedByHV()
        {
            TEPI tepi = await Connect();
            tepi.AutoSend = true;
            tepi.Function = TEPI.FunctionType.Stroke;
            tepi.Start = true;
            // Written after Start on purpose: the stroke loop rereads Vstroke every 100 ms, so HV
            // follows a voltage set while running.
            tepi.Vstroke = 80;

            Assert.True(await Until(() => tepi.HV == 80f));
        }

        [Fact]
        public async Task EngineerQueriesAllAndWritesCalibration()
        {
            TEPI tepi = await Connect();
            PropertyInfo[] values = tepi.GetType().GetProperties().Where(p => p.GetCustomAttribute<GenericDevice.ValueAttribute>() != null).ToArray();
            tepi.QueryAll();
            Assert.True(await Until(() => values.All(p => p.GetValue(tepi) != null)));
            Assert.Equal(39, values.Length);

            var calibration = new TEPI.ChannelCalibrationData();
            calibration.HVI.Multiplier = 1.25f;
            calibration.SI.Offset = -0.5f;
            tepi.ChannelCalibration = calibration;
            // Clearing the local value and querying again makes the equality compare what the
            // device sends back, not the local copy.
            Assert.True(await tepi.ChannelCalibrationRegister.Acknowledge());
            tepi.ChannelCalibrationRegister.Value = null;
            tepi.ChannelCalibrationRegister.QueryValue();
            Assert.True(await tepi.ChannelCalibrationRegister.NextValue());
            Assert.Equal(calibration, tepi.ChannelCalibration);

            // HV is read-only on the StandIn, which answers this write with an error and keeps 0.
            // The test expects Acknowledge to give true and HV to read 0, not 123.
            tepi.HV_Register.Value = 123f;
            Assert.True(await tepi.HV_Register.Acknowledge());
            Assert.Equal(0f, tepi.HV);
        }
    }
}
