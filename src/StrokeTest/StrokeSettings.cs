/*
 * Holds the parameters of a stroke run and of its graph view, and saves or loads them as
 * attributes of a "StrokeSettings" root in Stroke.config. Each start or end setter passes the
 * other's current value to M.BoundRound as a limit, so the order of assignment within a pair
 * matters. For that reason, CopyFrom and Load assign every start both before and after its end.
 */
using System.Windows;
using Megatester.Common;

namespace Megatester.StrokeTest {
  public class StrokeSettings {
    public double FromVoltage {
      get => FromVoltage_;
      set {
        // The start is limited by the current end, and the end by the current start, so neither
        // can pass the other.
        FromVoltage_ = M.BoundRound(value, 0, ToVoltage, 0);
      }
    }
    public double ToVoltage {
      get => ToVoltage_;
      set {
        ToVoltage_ = M.BoundRound(value, FromVoltage, MaxVoltage, 0);
      }
    }
    public double VoltageStep {
      get => VoltageStep_;
      set {
        VoltageStep_ = M.BoundRound(value, VoltageStepResolution, MaxVoltage, 0);
      }
    }
    public double StepTime {
      get => StepTime_;
      set {
        // The step time keeps one decimal between StepTimeResolution and MaxStepTime, while
        // voltages and the voltage step keep whole values.
        StepTime_ = M.BoundRound(value, StepTimeResolution, MaxStepTime, 1);
      }
    }
    public double ViewFromVoltage {
      get => ViewFromVoltage_;
      set {
        // Unlike the run range, which starts at 0, the view range may go down to −MaxViewVoltage.
        ViewFromVoltage_ = M.BoundRound(value, -MaxViewVoltage, ViewToVoltage, 0);
      }
    }
    public double ViewToVoltage {
      get => ViewToVoltage_;
      set {
        ViewToVoltage_ = M.BoundRound(value, ViewFromVoltage, MaxViewVoltage, 0);
      }
    }
    public double ViewFromElongation {
      get => ViewFromElongation_;
      set {
        ViewFromElongation_ = M.BoundRound(value, -MaxViewElongation, ViewToElongation, 0);
      }
    }
    public double ViewToElongation {
      get => ViewToElongation_;
      set {
        ViewToElongation_ = M.BoundRound(value, ViewFromElongation, MaxViewElongation, 0);
      }
    }

    public string MeterDevice { get; set; } = "";
    public string MeterPort { get; set; } = "";

    public const double  MaxVoltage = 160;
    public const double  MaxViewVoltage = 199;
    public const double MaxViewElongation = 99;
    public const double VoltageStepResolution = 1;
    public const double StepTimeResolution = 0.1;
    public const double MaxStepTime = 9.9;

    private double FromVoltage_ = 0;
    private double ToVoltage_ = 120;
    private double VoltageStep_ = 20;
    private double StepTime_ = 1;
    private double ViewFromVoltage_ = -10;
    private double ViewToVoltage_ = 130;
    private double ViewFromElongation_ = -5;
    private double ViewToElongation_ = 55;

    public StrokeSettings() {
    }
    public StrokeSettings(StrokeSettings s) {
      CopyFrom(s);
    }

    /// <summary>
    /// For example, with defaults of 0 and 120 and a source of 130 and 150, the first FromVoltage
    /// assignment stops at 120. ToVoltage then becomes 150, and the repeated assignment reaches
    /// 130.
    /// </summary>
    private void CopyFrom(StrokeSettings s) {
      FromVoltage = s.FromVoltage;
      ToVoltage = s.ToVoltage;
      // Each start is set again after its end: at first it is held under the default end.
      FromVoltage = s.FromVoltage;
      VoltageStep = s.VoltageStep;
      StepTime = s.StepTime;
      ViewFromVoltage = s.ViewFromVoltage;
      ViewToVoltage = s.ViewToVoltage;
      ViewFromVoltage = s.ViewFromVoltage;
      MeterDevice = s.MeterDevice;
      MeterPort = s.MeterPort;
      ViewFromElongation = s.ViewFromElongation;
      ViewToElongation = s.ViewToElongation;
      ViewFromElongation = s.ViewFromElongation;
    }

    const string SettingsFileName = "Stroke.config";
    /// <summary>
    /// A new store is built each time with the root name that Load later checks, and it receives
    /// the values as they stand after bounding.
    /// </summary>
    public void Save() {
      var s = new SettingsStore("StrokeSettings");
      var e = s.Root;
      SettingsStore.SetAttribute(e, "FromVoltage", FromVoltage);
      SettingsStore.SetAttribute(e, "ToVoltage", ToVoltage);
      SettingsStore.SetAttribute(e, "VoltageStep", VoltageStep);
      SettingsStore.SetAttribute(e, "StepTime", StepTime);
      SettingsStore.SetAttribute(e, "ViewFromVoltage", ViewFromVoltage);
      SettingsStore.SetAttribute(e, "ViewToVoltage", ViewToVoltage);
      SettingsStore.SetAttribute(e, "MeterDevice", MeterDevice);
      SettingsStore.SetAttribute(e, "MeterPort", MeterPort);
      SettingsStore.SetAttribute(e, "ViewFromElongation", ViewFromElongation);
      SettingsStore.SetAttribute(e, "ViewToElongation", ViewToElongation);
      s.Save(SettingsFileName);
    }
    public void Load() {
      var r = SettingsStore.Load(SettingsFileName).Root;
      // A file whose root has another name is ignored, and every current value is kept.
      if (r.Name != "StrokeSettings") return;
      SettingsStore.TryGetAttribute(r, "MeterPort", v => MeterPort = v);
      SettingsStore.TryGetAttribute(r, "FromVoltage", (double v) => FromVoltage = v);
      SettingsStore.TryGetAttribute(r, "ToVoltage", (double v) => ToVoltage = v);
      // Each start is read again after its end: at first it is held under the default end.
      SettingsStore.TryGetAttribute(r, "FromVoltage", (double v) => FromVoltage = v);
      SettingsStore.TryGetAttribute(r, "VoltageStep", (double v) => VoltageStep = v);
      SettingsStore.TryGetAttribute(r, "StepTime", (double v) => StepTime = v);
      SettingsStore.TryGetAttribute(r, "ViewFromVoltage", (double v) => ViewFromVoltage = v);
      SettingsStore.TryGetAttribute(r, "ViewToVoltage", (double v) => ViewToVoltage = v);
      SettingsStore.TryGetAttribute(r, "ViewFromVoltage", (double v) => ViewFromVoltage = v);
      SettingsStore.TryGetAttribute(r, "MeterDevice", v => MeterDevice = v);
      SettingsStore.TryGetAttribute(r, "MeterPort", v => MeterPort = v);
      SettingsStore.TryGetAttribute(r, "ViewFromElongation", (double v) => ViewFromElongation = v);
      SettingsStore.TryGetAttribute(r, "ViewToElongation", (double v) => ViewToElongation = v);
      SettingsStore.TryGetAttribute(r, "ViewFromElongation", (double v) => ViewFromElongation = v);
    }
  }
}
