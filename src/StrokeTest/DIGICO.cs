/*
 * Talks to a serial device at 4800 baud, even parity, 7 data bits and two stop bits, through two
 * loops started by the constructor. SendCommand queues ASCII commands, and TransmitterServer
 * writes each one with CR LF, then pauses 300 ms. CommandQueueIsEmpty is set once the queue
 * drains. ReceiverServer splits incoming bytes into lines, parses each into Value and signals
 * ValueIsReady. GetNextValue waits for queued commands to go out, then for the next parsed value.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace Megatester.StrokeTest
{
    class DIGICO : System.ComponentModel.INotifyPropertyChanged
    {
        SerialPort Port;
        Task TransmitterServerTask;
        Task ReceiverServerTask;
        /// <summary>
        /// Holds at most 10 pending commands; Add in SendCommand blocks while the queue is full.
        /// </summary>
        System.Collections.Concurrent.BlockingCollection<string> CommandQueue = new System.Collections.Concurrent.BlockingCollection<string>(10);
        /// <summary>
        /// Starts unset, so CommandsSent and Dispose block until a command has been sent and the
        /// queue has drained.
        /// </summary>
        ManualResetEventSlim CommandQueueIsEmpty = new ManualResetEventSlim();

        CancellationTokenSource CancelTransmitterServer = new CancellationTokenSource();
        CancellationTokenSource CancelReceiverServer = new CancellationTokenSource();

        /// <summary>
        /// Lines of 16 characters or more, not counting CR, are dropped whole.
        /// </summary>
        const int ReceiverBufferMaxLength = 16;
        MemoryStream ReceiverBuffer = new MemoryStream();
        byte[] ReceiverChunk = new byte[ReceiverBufferMaxLength];

        /// <summary>
        /// Starts set; GetNextValue resets it before waiting, so only a value parsed after the
        /// reset counts.
        /// </summary>
        ManualResetEventSlim ValueIsReady = new ManualResetEventSlim(true);

		public double Value
		{
			get;
			private set;
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
	
        public DIGICO(string port)
        {
            PrileVel.Logger.Write("DIGICO", PrileVel.Logger.LogLevel.Debug, "Create device on port {0}", port);
            Port = new SerialPort(port, 4800, Parity.Even, 7, StopBits.Two);
            Port.Open();

            TransmitterServerTask = TransmitterServer();
            ReceiverServerTask = ReceiverServer();
        }

        public async Task Dispose()
        {
            PrileVel.Logger.Write("DIGICO", PrileVel.Logger.LogLevel.Debug, "Dispose device");
            // Pending commands go out before both loops are cancelled and the port is closed.
            await Task.Run(() => CommandQueueIsEmpty.Wait());
            CancelTransmitterServer.Cancel();
            CancelReceiverServer.Cancel();
            Port.Close();
            PrileVel.Logger.Write("DIGICO", PrileVel.Logger.LogLevel.Debug, "Device disposed");
        }

        public async Task CommandsSent()
        {
            await Task.Run(() => CommandQueueIsEmpty.Wait());
        }

        public void SendCommand(string command)
        {
            // Reset comes before Add, so a waiter cannot see the event still set from an earlier
            // drain while this command is pending.
            CommandQueueIsEmpty.Reset();
            CommandQueue.Add(command);
        }

        async Task TransmitterServer()
        {
            while (true)
            {
                string command = await Task.Run(() => CommandQueue.Take(CancelTransmitterServer.Token));
                PrileVel.Logger.Write("DIGICO", PrileVel.Logger.LogLevel.Debug, "Transmitting {0}", command);
                byte[] data = System.Text.Encoding.ASCII.GetBytes(command + "\r\n");
                await Port.BaseStream.WriteAsync(data, 0, data.Length, CancelTransmitterServer.Token);
                await Task.Delay(300, CancelTransmitterServer.Token);
                // The event is set only when nothing else is queued, after the 300 ms pause, so
                // CommandsSent waits for the whole batch.
                if (CommandQueue.Count == 0)
                    CommandQueueIsEmpty.Set();
                PrileVel.Logger.Write("DIGICO", PrileVel.Logger.LogLevel.Debug, "Command transmitted");
            }
        }

        async Task ReceiverServer()
        {
            while (true)
            {
                int chunkLen = await Port.BaseStream.ReadAsync(ReceiverChunk, 0, ReceiverChunk.Length, CancelReceiverServer.Token);
                for(int i = 0; i < chunkLen; i++)
                {
                    byte c = ReceiverChunk[i];
                    // For example, the bytes "12.5\r\n" collect "12.5" with the CR skipped, and
                    // the LF parses it as 12.5 into Value.
                    if (c == '\n')
                    {
                        if (ReceiverBuffer.Length < ReceiverBufferMaxLength)
                        {
                            string val = System.Text.Encoding.ASCII.GetString(ReceiverBuffer.ToArray());
                            PrileVel.Logger.Write("DIGICO", PrileVel.Logger.LogLevel.Debug, "Received {0}", val);
                            // Text that fails to parse is ignored and leaves Value and
                            // ValueIsReady unchanged.
                            if(double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d))
                            {
                                Value = d;
                                ValueIsReady.Set();
                                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Value"));
                            }
                        }
                        // The buffer is cleared on every LF, whether or not the line was parsed.
                        ReceiverBuffer.SetLength(0);
                    }
                    else if (c != '\r')
                    {
                        // Bytes past 16 are discarded, which keeps the buffer at the limit so the
                        // next LF rejects the line.
                        if (ReceiverBuffer.Length < ReceiverBufferMaxLength)
                            ReceiverBuffer.WriteByte(ReceiverChunk[i]);
                    }
                }
            }
        }

        public async Task<double?> GetNextValue(System.Threading.CancellationToken cancel)
        {
            await CommandsSent();

            ValueIsReady.Reset();
            // Waits at most 2000 ms, and a timeout returns null. A cancelled token makes Wait
            // throw OperationCanceledException through the awaited task.
            await Task.Run(() => ValueIsReady.Wait(2000, cancel));
            if (ValueIsReady.IsSet)
                return Value;
            return null;
        }
    }
}
