/*
 * Stroke holds one measured pair, and null marks a missing value. MeterProcess runs a micrometer
 * measurement as a state machine. Start opens the meter and launches Routine, which steps
 * VoltageSet up and back down, waits StepTime at each step, reads the next meter value and appends
 * a Stroke to StrokeData. Pause, Continue and Stop act on that running task, while StartManual,
 * SetVoltage, Measure and StopManual form a separate manual mode. State changes raise
 * StateChangedEvent, and changes to VoltageSet and MeterValue raise PropertyChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using PrileVel;
using System.Threading;
using Megatester.Common;
using System.ComponentModel;

namespace Megatester.StrokeTest {
  public class Stroke {
    private double? Voltage_ = null;
    private double? Elongation_ = null;

    public Stroke() {
    }
    public double? Voltage {
      get => Voltage_;
      set {
        if (value == null) {
          Voltage_ = null;
          return;
        }
        Voltage_ = Common.M.BoundRound((double)value, -199, 199, 0);
      }
    }
    public double? Elongation {
      get => Elongation_;
      set {
        if (value == null) {
          Elongation_ = null;
          return;
        }
        Elongation_ = Common.M.BoundRound((double)value, -99, 99, 1);
      }
    }
  }

  class MeterProcess: INotifyPropertyChanged {
    public string MeterDevice;
    public string MeterPort;
    public double FromVoltage;
    public double ToVoltage = 160;
    public double VoltageStep = 20;
    public double StepTime = 2;
    public ObservableCollection<Stroke> StrokeData;

    public string Error { get; private set; }

    public enum StateEnum { Transient, Stopped, Running, Paused, Manual };
    private StateEnum State_;
    public StateEnum State {
      get => State_;
      private set {
        if (value != State_) {
          State_ = value;
          StateChangedEvent?.Invoke(this, value);
        }
      }
    }
    public delegate void StateChangedHandler(MeterProcess sender, StateEnum state);
    public event StateChangedHandler StateChangedEvent;

    public event PropertyChangedEventHandler PropertyChanged;

    private double VoltageSet_ = double.NaN;
    public double VoltageSet {
      get => VoltageSet_;
      private set {
        VoltageSet_ = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VoltageSet)));
      }
    }

    private double MeterValue_ = double.NaN;
    public double MeterValue {
      get => MeterValue_;
      private set {
        MeterValue_ = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MeterValue)));
      }
    }

    /// <summary>
    /// This class never writes CurrentVoltage, yet RoutineStep records it, rather than VoltageSet,
    /// with each reading.
    /// </summary>
    public double CurrentVoltage = double.NaN;

    private DIGICO Meter;
    private System.Threading.Tasks.Task RoutineTask;
    private CancellationTokenSource RoutineCancel;
    /// <summary>
    /// Pause sets this flag so that a reading in progress at pause time is discarded and taken
    /// again after Continue.
    /// </summary>
    private bool ValueSpoiled;

    private Lang Lang = Megatester.Lang.Get();

    /// <summary>
    /// Inside MeterProcess this nested type hides System.Exception, so the catch in Routine handles
    /// only this type.
    /// </summary>
    public class Exception: System.Exception {
      public Exception(string message): base(message) { }
    }

    public MeterProcess() {
      State = StateEnum.Stopped;
      Logger.Write("MPROC", Logger.LogLevel.Debug, "Meter process is created");
    }

    private bool CreateMeter() {
      // Only the "DIGICO" device opens a meter; any other name returns true and leaves Meter null.
      if (MeterDevice == "DIGICO") {
        try {
          Meter = new DIGICO(MeterPort);
        } catch {
          Error = Lang["Can't connect micrometer"];
          return false;
        }
        Meter.SendCommand("");
        Meter.SendCommand("MM");
        Meter.SendCommand("RES1");
        Meter.SendCommand("OUT1");
        Meter.PropertyChanged += Meter_PropertyChanged;
      }

      return true;
    }
    private void Meter_PropertyChanged(object sender, PropertyChangedEventArgs e) {
      // Readings are scaled by 1000, the same factor RoutineStep applies to the elongations it
      // stores.
      if (e.PropertyName == nameof(DIGICO.Value)) MeterValue = Meter.Value * 1000;
    }
    private async Task DestroyMeter() {
      if (MeterDevice == "DIGICO") {
        Meter.SendCommand("OUT0");
        Meter.PropertyChanged -= Meter_PropertyChanged;
        await Meter.Dispose();
        Meter = null;
        MeterValue = double.NaN;
      }
    }

    public void SetVoltage(double voltage) {
      if (State != StateEnum.Manual) throw new Exception("Meter process is not in manual mode");

      VoltageSet = voltage;
    }

    private async Task Routine() {
      try {
        // The rising pass stops below ToVoltage and the falling pass starts at it. With 0, 160 and
        // a step of 20, the voltages are 0, 20 … 140, then 160, 140 … 0, for sixteen readings in
        // all.
        for (double V = FromVoltage; V < ToVoltage; V += VoltageStep) {
          VoltageSet = V;
          await RoutineStep();
        }
        for (double V = ToVoltage; V >= FromVoltage; V -= VoltageStep) {
          VoltageSet = V;
          await RoutineStep();
        }
      } catch (Exception ex) {
        Error = ex.Message;
      } finally {
        // A cancellation from Stop passes the catch above, but this block still closes the meter
        // and sets Stopped.
        await DestroyMeter();
        State = StateEnum.Stopped;
      }
    }
    private async Task RoutineStep() {
      await Task.Delay((int)(StepTime * 1000), RoutineCancel.Token);
      double? meterValue = null;
      // This repeats until a read completes with no Pause during it; while paused, it polls every
      // 100 ms.
      do {
        while (State == StateEnum.Paused) await Task.Delay(100, RoutineCancel.Token);
        ValueSpoiled = false;
        meterValue = await Meter.GetNextValue(RoutineCancel.Token);
      } while (ValueSpoiled);
      // A null reading aborts the run, and Routine stores this message in Error.
      if (meterValue == null) throw new Exception(Lang["Micrometer value is not ready"]);
      StrokeData.Add(new Stroke() { Voltage = CurrentVoltage, Elongation = (double)meterValue * 1000 });
    }

    public void Start() {
      if (State != StateEnum.Stopped) throw new Exception("Meter process is already running");
      Error = null;
      VoltageSet = 0;

      // Running is set before the checks, so subscribers see Running and then Stopped when the
      // device is empty or cannot be opened.
      State = StateEnum.Running;
      if (MeterDevice == "") {
        Error = Lang["Micrometer is not selected"];
        State = StateEnum.Stopped;
        return;
      }

      if (!CreateMeter()) {
        State = StateEnum.Stopped;
        return;
      }

      RoutineCancel = new CancellationTokenSource();
      RoutineTask = Routine();
    }
    public void Pause() {
      if (State != StateEnum.Running) throw new Exception("Meter process is not running");
      State = StateEnum.Paused;
      ValueSpoiled = true;
      if (MeterDevice == "DIGICO") Meter.SendCommand("OUT0");
    }
    public void Continue() {
      if (State != StateEnum.Paused) throw new Exception("Meter process is not paused");
      if (MeterDevice == "DIGICO") Meter.SendCommand("OUT1");
      State = StateEnum.Running;
    }
    public async Task Stop() {
      if (State != StateEnum.Running && State != StateEnum.Paused) throw new Exception("Meter process is not running");
      VoltageSet = 0;
      State = StateEnum.Transient;

      RoutineCancel.Cancel();
      // WhenAny waits for Routine to end without rethrowing its cancellation. Routine's finally
      // block has already set Stopped, so the assignment below raises no second event.
      await Task.WhenAny(RoutineTask);
      State = StateEnum.Stopped;
    }

    public bool StartManual() {
      if (State != StateEnum.Stopped) throw new Exception("Meter process is already running");

      Error = null;
      VoltageSet = 0;
      State = StateEnum.Manual;

      if (!CreateMeter()) {
        State = StateEnum.Stopped;
        return false;
      }

      return true;
    }

    public async Task StopManual() {
      if (State != StateEnum.Manual) throw new Exception("Meter process is not in manual mode");

      VoltageSet = 0;
      State = StateEnum.Transient;
      await DestroyMeter();
      State = StateEnum.Stopped;
    }

    public void Measure() {
      if (State != StateEnum.Manual) throw new Exception("Meter process is not in manual mode");

      var s = new Stroke();
      s.Voltage = VoltageSet;
      // Without an open meter, the stroke keeps a null elongation, which GraphControl draws as a
      // break in the curve.
      if (Meter != null) s.Elongation = MeterValue;
      StrokeData.Add(s);
    }

  }
}
