using System;
using System.Collections.Generic;
using System.Threading;
using Connection.USB.Driver;
using ElnoNia.Class;
using ElnoNia.SendMessage;
using Monitor;

// The stand-in monitor, holding two readings, is plugged in; the driver finds it.
BloodPressureMonitor device = new BloodPressureMonitor { ProtocolVersion = 12, ProtocolPatch = 3, FirmwareVersion = "105" };
device.Readings.Add(new Reading { Condition = 0, Systolic = 121, Diastolic = 79, HeartRate = 68, Map = 93, Time = new DateTime(2026, 12, 1, 8, 30, 0) });
device.Readings.Add(new Reading { Condition = 1, Systolic = 135, Diastolic = 88, HeartRate = 74, Map = 104, MeanCbp = 98, PvrLength = 210, Csbp = 126, Cpp = 40, Time = new DateTime(2026, 12, 2, 19, 5, 0) });
device.Queued.Enqueue(new Reading { Condition = 0, Systolic = 118, Diastolic = 76, HeartRate = 65, Map = 90, Time = new DateTime(2026, 12, 13, 9, 0, 0) });
Devices.PlugIn(device);

using ElnoNia.ElnoNia monitor = new ElnoNia.ElnoNia("example");

var (ok, reply) = monitor.SendMessage(ToCommand.timeWrite(new DateTime(2026, 12, 13, 10, 0, 0)));
Console.WriteLine($"timeWrite: {ok}");
(ok, reply) = monitor.SendMessage(ToCommand.timeRead());
Console.WriteLine($"timeRead: {ok} {reply.Data:yyyy-MM-dd HH:mm:ss}");

(ok, reply) = monitor.SendMessage(ToCommand.dataReadAll());
Console.WriteLine($"dataReadAll: {ok}");
foreach (MData data in (List<MData>)reply.Data)
    Console.WriteLine($"  #{data.Index} {data.Time:yyyy-MM-dd HH:mm} {data.Systole}/{data.DiaStole} mmHg, MAP {data.MAP}, HR {data.Hr}, CBP {data.WithPVPWave} {data.CSBP}/{data.CDIA}");

(ok, reply) = monitor.SendMessage(ToCommand.userIDWrite("alice"));
Console.WriteLine($"userIDWrite: {ok}");
(ok, reply) = monitor.SendMessage(ToCommand.userInfoRead());
UserInfo user = (UserInfo)reply.Data;
Console.WriteLine($"userInfoRead: {ok} user '{user.UserID}', firmware {user.FMVersion}, protocol {user.ProtocolID}");

// A remote measurement: the monitor pushes its statuses, then the result, to OnReceived.
using ManualResetEventSlim done = new ManualResetEventSlim();
monitor.OnReceived += command =>
{
    if (command.Data is Remote_Measurement_Status status)
        Console.WriteLine($"  status: countdown {status.Countdown} of {status.TotalMeasurementTime}");
    else if (command.Data is MData_Measurement result)
    {
        Console.WriteLine($"  result: {result.Time:yyyy-MM-dd HH:mm} {result.Systole}/{result.DiaStole} mmHg, MAP {result.MAP}, HR {result.Hr}, measurement {result.History_Measurement_Times}");
        done.Set();
    }
};
(ok, reply) = monitor.SendMessage(ToCommand.StartRemoteMeasurement(0));
Console.WriteLine($"StartRemoteMeasurement: {ok}");
done.Wait(5000);
(ok, reply) = monitor.SendMessage(ToCommand.StopRemoteMeasurement());
Console.WriteLine($"StopRemoteMeasurement: {ok}");
