/*
 * Tests the remote-measurement flow against a simulated blood-pressure monitor over a plain link
 * and over Bluetooth LE. Each test links a Probe to the device, and every unsolicited command the
 * monitor raises is collected in a shared queue. Replies to SendMessage are checked directly. The
 * keep-alive object is inspected through Probe to see whether it is idle or active around a
 * measurement.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Connection.Class;
using ElnoNia.Class;
using DataFormat = ElnoNia.Enum.DataFormat;
using ElnoNia.SendMessage;
using Monitor;
using Xunit;

namespace ElnoNia.Tests
{
    /// <summary>
    /// Jobs 14 and 15: remote measurement and the Bluetooth LE keep-alive.
    /// </summary>
    public class RemoteTests
    {
        /// <summary>
        /// Subclass used only to expose the inherited ConnectionKeep, so tests can read its period
        /// and action and check whether it is the same instance.
        /// </summary>
        class Probe : ElnoNia
        {
            public Probe(ConnectedDevice device) : base("remote", device)
            {
            }
            public ConnectionKeep Keep => ConnectionKeep;
        }

        /// <summary>
        /// xUnit builds a new class instance per test, so each test starts with an empty queue.
        /// </summary>
        readonly BlockingCollection<Command> received = new BlockingCollection<Command>();

        Probe Link(BloodPressureMonitor device)
        {
            Probe monitor = new Probe(device);
            // Collects commands raised outside a SendMessage reply, such as countdown statuses and
            // measurement results.
            monitor.OnReceived += received.Add;
            return monitor;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RemoteMeasurementDeliversStatusesAndResult(bool ble)
        {
            BloodPressureMonitor device = ble ? new BloodPressureMonitor(ElnoNia.BLEName) : new BloodPressureMonitor();
            device.Readings.Add(new Reading { Systolic = 120, Diastolic = 80, HeartRate = 70, Map = 90 });
            device.MeasurementCount = 7;
            // The queued reading is what the remote measurement returns, and Fmap is set only for
            // the BLE variant.
            device.Queued.Enqueue(new Reading { Systolic = 118, Diastolic = 76, HeartRate = 65, Map = 90, Fmap = ble ? (byte)88 : null, Time = new DateTime(2026, 12, 13, 9, 0, 0) });
            using Probe monitor = Link(device);

            var (ok, reply) = monitor.SendMessage(ToCommand.StartRemoteMeasurement((DataFormat)1));
            Assert.True(ok);
            Assert.Equal((DataFormat)1, reply.Data);

            List<int> countdown = new List<int>();
            Command result = null;
            // Takes items until a result arrives or five seconds pass with nothing new; on a
            // timeout the countdown assertion fails.
            while (result == null && received.TryTake(out Command command, 5000))
                if (command.Data is Remote_Measurement_Status status)
                    countdown.Add(status.Countdown);
                else if (command.Data is Base_Data)
                    result = command;
            Assert.Equal(new[] { 2, 1, 0 }, countdown);
            if (ble)
            {
                MData_MeasurementWithFormulaMAP data = Assert.IsType<MData_MeasurementWithFormulaMAP>(result.Data);
                // The expected 8 and 2 are one more than the MeasurementCount of 7 and the single
                // stored reading.
                Assert.Equal((0x68, 118, 76, 90, 88, 8, 2), (result.CMD, data.Systole, data.DiaStole, data.OPP, data.FMAP, data.History_Measurement_Times, data.Current_Measurement_Times));
                // After the result, the keep-alive action is set again.
                Assert.NotNull(monitor.Keep.Action);
            }
            else
            {
                MData_Measurement data = Assert.IsType<MData_Measurement>(result.Data);
                Assert.Equal((0x28, 118, 76, 90, 65, 8, 2), (result.CMD, data.Systole, data.DiaStole, data.MAP, data.Hr, data.History_Measurement_Times, data.Current_Measurement_Times));
                Assert.Equal(new DateTime(2026, 12, 13, 9, 0, 0), data.Time.DateTime);
            }
            // The stored reading plus the new one gives two records.
            Assert.Equal(2, ((List<MData>)monitor.SendMessage(ToCommand.dataReadAll()).command.Data).Count);
        }

        [Fact]
        public void KeepAliveIdlesWhileRemoteMeasurementRunsAndStopHasNoReply()
        {
            BloodPressureMonitor device = new BloodPressureMonitor(ElnoNia.BLEName) { RemoteInterval = TimeSpan.FromMilliseconds(300) };
            device.Queued.Enqueue(new Reading { Systolic = 118, Diastolic = 76, Map = 90 });
            using Probe monitor = Link(device);
            ConnectionKeep work = monitor.Keep;
            // The BLE keep-alive runs every 84 seconds, and one run sends only a device ID read.
            Assert.Equal(TimeSpan.FromSeconds(84), work.Period);
            work.Action().Wait();
            Assert.Equal(ToCommand.deviceIDRead().Frames[0], device.Requests.Single());

            Assert.True(monitor.SendMessage(ToCommand.StartRemoteMeasurement((DataFormat)0)).isSucess);
            Assert.Null(monitor.Keep.Action);

            Stopwatch watch = Stopwatch.StartNew();
            var (ok, reply) = monitor.SendMessage(ToCommand.StopRemoteMeasurement());
            Assert.True(ok);
            Assert.Equal(0x26, reply.CMD);
            // The stop reply must take between 100 ms and one second, not come back at once.
            Assert.InRange(watch.ElapsedMilliseconds, 100, 1000);

            // 1200 ms covers four 300 ms intervals. No status (0x27) or result (0x28) may arrive,
            // and the queued reading stays unused.
            Thread.Sleep(1200);
            Assert.DoesNotContain(received, c => c.CMD == 0x27 || c.CMD == 0x28);
            Assert.Single(device.Queued);

            monitor.SendMessage(ToCommand.deviceIDRead());
            // The keep-alive returns as the same object after the next ordinary command.
            Assert.Same(work, monitor.Keep);
        }
    }
}
