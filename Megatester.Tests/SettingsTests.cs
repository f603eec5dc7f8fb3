/*
 * Round-trips injector records and test settings through SettingsStore. Each record type writes
 * itself with Xml(store) and is read back with FromXml from the same element order. The settings
 * classes Save to and Load from their own config files, clamp their values and use the rounding
 * helpers in M. The static constructor points XDG_DATA_HOME at a new random temporary folder, so
 * these files start absent on each run.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Megatester.Common;
using Megatester.GapTest;
using Megatester.InjectorTest;
using Megatester.InsulationTest;
using Megatester.RC_Test;
using Megatester.StrokeTest;
using Xunit;

namespace Megatester.Tests
{
    /// <summary>The injector table (State.config, .inj files) and the test settings, kept through SettingsStore.</summary>
    public class SettingsTests
    {
        // SettingsStore keeps settings under LocalApplicationData/Megatester, which Mono takes from XDG_DATA_HOME.
        static SettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName);

        [Fact]
        public void InjectorTableIsWrittenAndReadBack()
        {
            // The children are appended in a fixed order because the reading side picks them by
            // index, x[0] to x[4].
            var store = new SettingsStore("State");
            XmlElement injector = store.Document.CreateElement("Injector");
            injector.AppendChild(new InjectorInfo { Number = "A7" }.Xml(store));
            injector.AppendChild(new InsulationTestResult { Success = true, Resistance = 2.5e9, Voltage = 500 }.Xml(store));
            injector.AppendChild(new RC_TestResult { Success = false, Resistance = 1500, Capacitance = 2.2e-6 }.Xml(store));
            var stroke = new StrokeTestResult { Success = true };
            stroke.StrokeData.Add(new Stroke { Voltage = 40, Elongation = 12.5 });
            // This stroke has no Elongation, so it must come back as null in the flattened list
            // below.
            stroke.StrokeData.Add(new Stroke { Voltage = 60 });
            injector.AppendChild(stroke.Xml(store));
            injector.AppendChild(new GapTestResult { Gap = 5.5e-6 }.Xml(store));
            store.Root.AppendChild(injector);
            string file = Path.GetTempFileName();
            store.SaveToFile(file);

            XmlElement[] x = SettingsStore.LoadFromFile(file).Root["Injector"].ChildNodes.Cast<XmlElement>().ToArray();
            Assert.Equal("A7", InjectorInfo.FromXml(x[0]).Number);
            InsulationTestResult insulation = InsulationTestResult.FromXml(x[1]);
            Assert.Equal((true, 2.5e9, 500.0), (insulation.Success, insulation.Resistance, insulation.Voltage));
            RC_TestResult rc = RC_TestResult.FromXml(x[2]);
            Assert.Equal((false, 1500.0, 2.2e-6), (rc.Success, rc.Resistance, rc.Capacitance));
            StrokeTestResult strokeRead = StrokeTestResult.FromXml(x[3]);
            Assert.True(strokeRead.Success);
            Assert.Equal(new double?[] { 40, 12.5, 60, null }, strokeRead.StrokeData.SelectMany(s => new[] { s.Voltage, s.Elongation }));
            GapTestResult gap = GapTestResult.FromXml(x[4]);
            // Success was never set on the gap result, so it reads back as null rather than false.
            Assert.Equal((null, 5.5e-6), (gap.Success, gap.Gap));

            // Each FromXml returns null for an element written by another record type.
            Assert.Null(InjectorInfo.FromXml(x[1]));
            Assert.Null(InsulationTestResult.FromXml(x[0]));
            Assert.Null(RC_TestResult.FromXml(x[0]));
            Assert.Null(StrokeTestResult.FromXml(x[0]));
            Assert.Null(GapTestResult.FromXml(x[0]));
        }

        [Fact]
        public void TestSettingsAreSavedAndLoaded()
        {
            new StrokeSettings
            {
                FromVoltage = 10, ToVoltage = 150, VoltageStep = 10, StepTime = 0.5,
                ViewFromVoltage = -20, ViewToVoltage = 180, ViewFromElongation = -10, ViewToElongation = 60,
                MeterDevice = "DIGICO", MeterPort = "COM3"
            }.Save();
            new InsulationSettings { HighVoltage = 700 }.Save();

            var stroke = new StrokeSettings();
            stroke.Load();
            Assert.Equal(new object[] { 10.0, 150.0, 10.0, 0.5, -20.0, 180.0, -10.0, 60.0, "DIGICO", "COM3" },
                new object[] { stroke.FromVoltage, stroke.ToVoltage, stroke.VoltageStep, stroke.StepTime, stroke.ViewFromVoltage, stroke.ViewToVoltage,
                    stroke.ViewFromElongation, stroke.ViewToElongation, stroke.MeterDevice, stroke.MeterPort });
            var insulation = new InsulationSettings();
            insulation.Load();
            Assert.Equal(700, insulation.HighVoltage);

            // Starts above the default ends are kept on loading and copying.
            new StrokeSettings { ToVoltage = 160, FromVoltage = 140, ViewToVoltage = 199, ViewFromVoltage = 150, ViewToElongation = 99, ViewFromElongation = 70 }.Save();
            stroke = new StrokeSettings();
            stroke.Load();
            Assert.Equal((140.0, 150.0, 70.0), (stroke.FromVoltage, stroke.ViewFromVoltage, stroke.ViewFromElongation));
            var copy = new StrokeSettings(stroke);
            Assert.Equal((140.0, 150.0, 70.0), (copy.FromVoltage, copy.ViewFromVoltage, copy.ViewFromElongation));

            // A store named Other is saved under both settings file names with ToVoltage 150 and
            // HighVoltage 700. Loading then yields 120 and 300, not the file's values, so such a
            // file is not taken.
            var other = new SettingsStore("Other");
            SettingsStore.SetAttribute(other.Root, "ToVoltage", 150.0);
            SettingsStore.SetAttribute(other.Root, "HighVoltage", 700.0);
            other.Save("Stroke.config");
            other.Save("Insulation.config");
            stroke = new StrokeSettings();
            stroke.Load();
            insulation = new InsulationSettings();
            insulation.Load();
            Assert.Equal(120, stroke.ToVoltage);
            Assert.Equal(300, insulation.HighVoltage);
        }

        [Fact]
        public void TestSettingsAreHeldInBounds()
        {
            // ToVoltage is held at FromVoltage or above (30 becomes 40) and at MaxVoltage or below
            // (500 becomes MaxVoltage); StepTime 1.234 becomes 1.2.
            var stroke = new StrokeSettings { FromVoltage = 40 };
            stroke.ToVoltage = 30;
            Assert.Equal(40, stroke.ToVoltage);
            stroke.ToVoltage = 500;
            Assert.Equal(StrokeSettings.MaxVoltage, stroke.ToVoltage);
            stroke.StepTime = 1.234;
            Assert.Equal(1.2, stroke.StepTime);

            // HighVoltage is held between 50 and 1000: 10 becomes 50 and 5000 becomes 1000.
            var insulation = new InsulationSettings { HighVoltage = 10 };
            Assert.Equal(50, insulation.HighVoltage);
            insulation.HighVoltage = 5000;
            Assert.Equal(1000, insulation.HighVoltage);
        }

        [Fact]
        public void RoundingStepsAsTheSettingsWindowsAndGraphDo()
        {
            // HumRoundUp gives 1.5→2, 3→5, 7→10, 20→50, and HumRoundDown gives 7→5, 20→10, 50→20,
            // 100→50. A value already on such a step, like 20 or 50, still moves.
            Assert.Equal(new double[] { 2, 5, 10, 50 }, new double[] { 1.5, 3, 7, 20 }.Select(M.HumRoundUp));
            Assert.Equal(new double[] { 5, 10, 20, 50 }, new double[] { 7, 20, 50, 100 }.Select(M.HumRoundDown));
            // A value already on a multiple still moves a whole step: IncRound(30, 10) is 40 and
            // DecRound(30, 10) is 20. Off a multiple, 33 goes to 40 or 30.
            Assert.Equal(new double[] { 40, 40, 20, 30 }, new[] { M.IncRound(30, 10), M.IncRound(33, 10), M.DecRound(30, 10), M.DecRound(33, 10) });
        }
    }
}
