/*
 * Runs MeterProcess with an empty StrokeData and the default meter device and port of a fresh
 * StrokeSettings, so no micrometer is open. The "Lang" collection keeps the current language
 * steady for the error text.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Megatester.StrokeTest;
using Xunit;

namespace Megatester.Tests
{
    /// <summary>MeterProcess as StrokeTestWindow sets it up; the Digico micrometer needs a serial port, which Mono can't open here.</summary>
    [Collection("Lang")]
    public class StrokeMeasurementTests
    {
        private static MeterProcess Process()
        {
            var settings = new StrokeSettings();
            return new MeterProcess { StrokeData = new ObservableCollection<Stroke>(), MeterDevice = settings.MeterDevice, MeterPort = settings.MeterPort };
        }

        [Fact]
        public void StartWithoutMicrometerStopsWithAnError()
        {
            MeterProcess process = Process();
            var states = new List<MeterProcess.StateEnum>();
            process.StateChangedEvent += (sender, state) => states.Add(state);
            // Both state changes are raised before Start returns, and the error is the phrase in
            // the current language.
            process.Start();
            Assert.Equal(new[] { MeterProcess.StateEnum.Running, MeterProcess.StateEnum.Stopped }, states.ToArray());
            Assert.Equal(Lang.Get()["Micrometer is not selected"], process.Error);
        }

        [Fact]
        public void ManualModeMeasuresTheSetVoltage()
        {
            MeterProcess process = Process();
            // Manual mode needs no micrometer: Measure records the set voltage with no elongation,
            // and once StopManual finishes, SetVoltage throws.
            Assert.True(process.StartManual());
            process.SetVoltage(60);
            process.Measure();
            Assert.Equal(60, Assert.Single(process.StrokeData).Voltage);
            Assert.Null(process.StrokeData[0].Elongation);

            process.StopManual().Wait();
            Assert.Throws<MeterProcess.Exception>(() => process.SetVoltage(80));
        }
    }
}
