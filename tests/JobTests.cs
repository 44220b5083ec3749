using System;
using System.Collections.Generic;
using System.Linq;
using Connection.USB.Driver;
using ElnoNia.Class;
using ElnoNia.Enum;
using ElnoNia.SendMessage;
using Monitor;
using Xunit;

namespace ElnoNia.Tests
{
    /// <summary>
    /// Jobs 1 to 13 through ElnoNia.SendMessage, with the stand-in monitor linked.
    /// </summary>
    public class JobTests
    {
        readonly BloodPressureMonitor device = new BloodPressureMonitor();
        readonly ElnoNia monitor;

        static readonly Reading First = new Reading
        {
            Condition = 0, Systolic = 121, Diastolic = 79, HeartRate = 68, Map = 93, Time = new DateTime(2026, 12, 1, 8, 30, 0),
            LowBattery = true, ManualStart = true,
        };
        static readonly Reading Second = new Reading
        {
            Condition = 1, Systolic = 135, Diastolic = 88, HeartRate = 74, Map = 104, Fmap = 101, MeanCbp = 300, PvrLength = 210,
            Csbp = 126, Cpp = 40, Time = new DateTime(2031, 2, 28, 23, 59, 0), AntiArtifact = true, AFib = true,
            RawCbp = new[] { 1000, 1020, 990 }, CalCbp = new[] { 80, 126 },
        };

        public JobTests()
        {
            device.Readings.AddRange(new[] { First, Second });
            monitor = new ElnoNia("jobs", device);
        }

        Connection.Class.Command Send(Connection.Class.Message message)
        {
            var (ok, reply) = monitor.SendMessage(message);
            Assert.True(ok);
            return reply;
        }

        [Fact]
        public void LinksThePluggedInMonitor()
        {
            BloodPressureMonitor ble = new BloodPressureMonitor(ElnoNia.BLEName);
            Devices.PlugIn(device);
            Devices.PlugIn(ble);
            try
            {
                Assert.True(new ElnoNia("usb").SendMessage(ToCommand.deviceIDRead()).isSucess);
                Devices.Unplug(device);
                Assert.True(new ElnoNia("ble", false).SendMessage(ToCommand.deviceIDRead()).isSucess);
                Assert.Single(ble.Requests);
            }
            finally
            {
                Devices.Unplug(device);
                Devices.Unplug(ble);
            }
            Assert.False(new ElnoNia("none").SendMessage(ToCommand.deviceIDRead()).isSucess);
        }

        [Fact]
        public void ReadsAllReadings()
        {
            device.Averaging = true;
            List<MData> data = (List<MData>)Send(ToCommand.dataReadAll()).Data;
            Assert.Equal(2, data.Count);
            MData first = data[0], second = data[1];
            Assert.Equal((1, 121, 79, 68, 93), (first.Index, first.Systole, first.DiaStole, first.Hr, first.MAP));
            Assert.Equal(First.Time, first.Time.DateTime);
            Assert.Equal((true, false, true, false), (first.LowBattery, first.Anti_Artifact, first.Start_of_a_manual_measurement, first.Afib));
            Assert.Equal(new[] { "4" }, first.Code);
            Assert.Equal(Second.Time, second.Time.DateTime);
            Assert.Equal((false, true, false, true), (second.LowBattery, second.Anti_Artifact, second.Start_of_a_manual_measurement, second.Afib));
            Assert.Equal((Condition.BPAndCBP, 300, 210, 126, 40, 86, true), (second.Condition, second.Mean_CBP_data, second.PVR_length, second.CSBP, second.CPP, second.CDIA, second.WithPVPWave));
            Assert.True(data.All(d => d.AverageCalculationWhenMeasurement));
        }

        [Fact]
        public void ReadsAllReadingsWithFormulaMap()
        {
            device.Readings.Add(new Reading { Systolic = 100, Diastolic = 70, HeartRate = 60, Map = 80, Fmap = 110, Time = Second.Time });
            var reply = Send(ToCommand.dataReadAllWithFormulaMAP());
            Assert.Equal(0xAA, reply.CMD);
            List<MDataWithFormulaMAP> data = (List<MDataWithFormulaMAP>)reply.Data;
            Assert.Equal((2, 135, 104, 101, 74), (data[1].Index, data[1].Systole, data[1].OPP, data[1].FMAP, data[1].Hr));
            Assert.Equal(Second.Time, data[1].Time.DateTime);
            Assert.Equal((Condition.BPError, 0, 0), (data[2].Condition, data[2].Systole, data[2].FMAP));
            Assert.Equal(new[] { "ER T" }, data[2].Code);
        }

        [Fact]
        public void ReadsOneReadingsWaveform()
        {
            Data data = (Data)Send(ToCommand.dataRead(2, (DataFormat)1)).Data;
            Assert.Equal((DataFormat)1, data.Format);
            Assert.Equal(Second.RawCbp, data.CBPData);
            Assert.Equal(Second.CalCbp, data.CalCBP);
        }

        [Fact]
        public void ClearsTheMemory()
        {
            Send(ToCommand.dataClear());
            Assert.Empty(device.Readings);
        }

        [Fact]
        public void ReadsDeviceIdAndCounters()
        {
            device.DeviceId = new byte[] { 0x0A, 0x1B, 0x2C, 0x3D, 0x4E, 0x5F };
            device.ConnectType = 2;
            device.MeasurementCount = 4611;
            device.ErrorCounters = new[] { 1, 2, 300, 4, 5 };
            DeviceID_and_Info info = (DeviceID_and_Info)Send(ToCommand.deviceIDRead()).Data;
            Assert.Equal(("0A1B2C3D4E5F", (ConnectType)2, 4611), (info.ID, info.ConnectType, info.Mea_times));
            Assert.Equal(device.ErrorCounters, info.ErrorCount);
        }

        [Fact]
        public void ReadsSerialNumber()
        {
            device.SerialNumber = "SN-0042";
            Assert.Equal("SN-0042", Send(ToCommand.deviceSNRead()).Data);
        }

        [Fact]
        public void WritesUserIdAndReadsUserInfo()
        {
            device.FirmwareVersion = "105";
            device.FirmwareDate = new DateTime(2025, 6, 30);
            device.MaxMemory = 300;
            device.Cbp = true;
            device.Ihb = true;
            device.BatteryVoltage = 37;
            device.ProtocolVersion = 12;
            device.ProtocolPatch = 3;
            device.Arrhythmia = 1;
            Send(ToCommand.userIDWrite("patient-7"));
            UserInfo user = (UserInfo)Send(ToCommand.userInfoRead()).Data;
            Assert.Equal(("patient-7", "105", 300, "V1.2.3", (arrhythmiaDisplay)1), (user.UserID, user.FMVersion, user.MaxMemory, user.ProtocolID, user.arrhythmiaDisplay));
            Assert.Equal(new DateTime(2025, 6, 30), user.FMDate.DateTime);
            Assert.Equal((true, false, true, 3.7f), (user.CBP, user.Afib, user.IHB, user.BatteryVoltage));

            // An unset firmware date read west of UTC.
            device.FirmwareDate = null;
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "America/New_York");
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.Equal(1, ((UserInfo)Send(ToCommand.userInfoRead()).Data).FMDate.Year);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void WritesAndReadsMeasurementSettings()
        {
            Setting_BPM setting = new Setting_BPM
            {
                AUS_HI_infPressure = 180, HI_infPressure = 300, RestTime = 60, IntervalTime = 1200, AutoMeasureNumber = 3,
                SW_AUTO_hide = true, SW_CBP = true, SW_AMPM = AMPM.o12, SW_Kpa = PressureUnit.Kpa,
            };
            Send(ToCommand.settingWrite_BPM(setting));
            Setting_BPM read = (Setting_BPM)Send(ToCommand.settingRead_BPM()).Data;
            Assert.Equal(setting, read);
            Assert.Equal((AMPM.o12, PressureUnit.Kpa, false), (read.SW_AMPM, read.SW_Kpa, read.SW_AFib));
        }

        [Fact]
        public void ReadsFunctionSettings()
        {
            device.FunctionSettings = 0x25;
            Setting_BPM_Function read = (Setting_BPM_Function)Send(ToCommand.settingRead_BPM_Function()).Data;
            Assert.Equal((true, false, AMPM.o12, false, true), (read.Fun_SEL_AFib, read.Fun_SEL_CBP_algo, read.Fun_SEL_AMPM, read.Fun_SEL_RS232, read.Fun_SEL_Bluetooth));
        }

        [Fact]
        public void WritesAndReadsTheClock()
        {
            Assert.Equal(new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Utc), Send(ToCommand.timeRead()).Data);
            DateTime time = new DateTime(2026, 12, 13, 10, 0, 0);
            Send(ToCommand.timeWrite(time));
            Assert.InRange((DateTime)Send(ToCommand.timeRead()).Data, time, time.AddSeconds(2));
        }

        [Fact]
        public void ReadsBluetoothName()
        {
            device.BluetoothName = "Ward 3 monitor";
            Assert.Equal("Ward 3 monitor", Send(ToCommand.bluetoothnameRead()).Data);
        }

        [Fact]
        public void BluetoothDisconnectIsAcknowledged()
        {
            Assert.Equal(0x04, Send(ToCommand.bluetoothDisconnect()).CMD);
        }

        [Fact]
        public void ReadingRulesHideInvalidValues()
        {
            device.Readings.Clear();
            device.Readings.Add(new Reading { Systolic = 70, Diastolic = 60, HeartRate = 80, Map = 90, Time = First.Time });
            device.Readings.Add(new Reading { Condition = 1, Systolic = 120, Diastolic = 80, HeartRate = 25, Map = 95, MeanCbp = 65535, PvrLength = 65535, Csbp = 180, Cpp = 30 });
            device.Readings.Add(new Reading { Condition = 1, Systolic = 120, Diastolic = 80, HeartRate = 250, Map = 95, MeanCbp = 65535, PvrLength = 100, Csbp = 110 });
            List<MData> data = (List<MData>)Send(ToCommand.dataReadAll()).Data;

            Assert.Equal((Condition.BPError, 0, 0, 0, 0), (data[0].Condition, data[0].Systole, data[0].DiaStole, data[0].MAP, data[0].Hr));
            Assert.Equal(new[] { "ER T" }, data[0].Code);

            Assert.Equal((true, 0, 0, 0, false, 0), (data[1].CBP_Error, data[1].Mean_CBP_data, data[1].PVR_length, data[1].CSBP, data[1].WithPVPWave, data[1].Hr));
            Assert.Equal(new[] { "ER 180", "LO" }, data[1].Code);

            Assert.Equal((false, 65535, 110, 0), (data[2].CBP_Error, data[2].Mean_CBP_data, data[2].CSBP, data[2].Hr));
            Assert.Equal(new[] { "HI" }, data[2].Code);
        }

        [Fact]
        public void EmptyMemoryGivesEmptyListsForBothForms()
        {
            device.Readings.Clear();
            var reply = Send(ToCommand.dataReadAll());
            Assert.Equal(0x00, reply.CMD);
            Assert.Empty((List<MData>)reply.Data);
            Assert.Empty((List<MDataWithFormulaMAP>)Send(ToCommand.dataReadAllWithFormulaMAP()).Data);
        }

        [Fact]
        public void FailureReplyEndsFalseAfterRetries()
        {
            var (ok, reply) = monitor.SendMessage(ToCommand.dataRead(3, (DataFormat)0));
            Assert.False(ok);
            Assert.Equal(0x91, reply.CMD);
            Assert.Equal(3, device.Requests.Count);
        }
    }
}
