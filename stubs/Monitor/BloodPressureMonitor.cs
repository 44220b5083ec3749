// Stand-in for the blood-pressure monitor, a device that is not rebuilt here: it answers the
// driver's request frames from the state its creator gives it, in the reply layouts the driver
// reads, and sends them back as reports {0, n, n bytes}.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Connection.Class;

namespace Monitor
{
    public class Reading
    {
        public byte Condition { get; set; }
        public byte Systolic { get; set; }
        public byte Diastolic { get; set; }
        public byte HeartRate { get; set; }
        public DateTime Time { get; set; }
        public bool LowBattery { get; set; }
        public bool AntiArtifact { get; set; }
        public bool ManualStart { get; set; }
        public bool AFib { get; set; }
        /// <summary>
        /// MAP in the 15-byte record, OPP in the 16-byte one.
        /// </summary>
        public byte Map { get; set; }
        /// <summary>
        /// Given only for a reading whose remote result goes out in the 30-byte form.
        /// </summary>
        public byte? Fmap { get; set; }
        public int MeanCbp { get; set; }
        public int PvrLength { get; set; }
        public byte Csbp { get; set; }
        public byte Cpp { get; set; }
        public int[] RawCbp { get; set; } = new int[0];
        public int[] CalCbp { get; set; } = new int[0];
    }

    public class BloodPressureMonitor : ConnectedDevice
    {
        const byte Failure = 0x91;
        readonly object sync = new object();
        byte[] settings = new byte[15];
        DateTime? clock;
        DateTime clockSetAt;
        CancellationTokenSource pushes;

        /// <summary>
        /// A monitor on USB, with the VID and PID the driver looks for.
        /// </summary>
        public BloodPressureMonitor() : base(1241, 46420)
        {
        }
        /// <summary>
        /// A monitor on Bluetooth LE.
        /// </summary>
        public BloodPressureMonitor(string Name) : base(Name)
        {
        }

        public List<Reading> Readings { get; } = new List<Reading>();
        /// <summary>
        /// Readings that remote measurements give, in turn.
        /// </summary>
        public Queue<Reading> Queued { get; } = new Queue<Reading>();
        public bool Averaging { get; set; }
        public byte[] DeviceId { get; set; } = new byte[6];
        public byte ConnectType { get; set; }
        public int MeasurementCount { get; set; }
        public int[] ErrorCounters { get; set; } = new int[5];
        public string SerialNumber { get; set; } = "";
        public string UserId { get; set; } = "";
        public string FirmwareVersion { get; set; } = "";
        /// <summary>
        /// Null for a date that was never set, sent as zeros.
        /// </summary>
        public DateTime? FirmwareDate { get; set; }
        public int MaxMemory { get; set; }
        public bool Cbp { get; set; }
        public bool Afib { get; set; }
        public bool Ihb { get; set; }
        /// <summary>
        /// In tenths of a volt.
        /// </summary>
        public byte BatteryVoltage { get; set; }
        /// <summary>
        /// Major and minor as two decimal digits, e.g. 12, and the patch.
        /// </summary>
        public byte ProtocolVersion { get; set; }
        public byte ProtocolPatch { get; set; }
        public byte Arrhythmia { get; set; }
        public byte FunctionSettings { get; set; }
        public string BluetoothName { get; set; } = "";
        public int RemoteSteps { get; set; } = 3;
        public TimeSpan RemoteInterval { get; set; } = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Request frames as written, the keep-alive's among them.
        /// </summary>
        public List<byte[]> Requests { get; } = new List<byte[]>();

        public override void Write(byte[] frame)
        {
            lock (sync)
            {
                Requests.Add(frame);
                byte[] reply = Answer(frame);
                if (reply != null)
                    Send(reply);
            }
        }

        byte[] Answer(byte[] request)
        {
            int n = request.Length;
            byte cmd = n > 4 ? request[4] : (byte)0;
            if (n < 7 || request[0] != 0x4D || request[1] != 0xFF || request[2] * 256 + request[3] != n - 4
                || request.Take(n - 2).Sum(x => x) % 65536 != request[n - 2] * 256 + request[n - 1])
                return Frame(cmd, Failure);
            switch (cmd)
            {
                case 0x00:
                    bool withFmap = n == 8 && request[6] == 0x01;
                    return Frame(cmd, new byte[] { 0, (byte)(Readings.Count >> 8), (byte)Readings.Count, (byte)(Averaging ? 1 : 0), 0, 0, 0 }
                        .Concat(Readings.SelectMany(r => Record(r, withFmap))).ToArray());
                case 0x01:
                    int index = request[5] * 256 + request[6];
                    if (index < 1 || index > Readings.Count)
                        return Frame(cmd, Failure);
                    Reading reading = Readings[index - 1];
                    return Frame(cmd, new[] { request[7] }.Concat(Samples(reading.RawCbp)).Concat(new byte[] { 0x15, 0xFE, 0x0A, 0x0D })
                        .Concat(Samples(reading.CalCbp)).ToArray());
                case 0x03:
                    Readings.Clear();
                    return Frame(cmd, 0);
                case 0x04:
                    return Frame(cmd, 0);
                case 0x05:
                    return Frame(cmd, Text(UserId, 30).Concat(Text(FirmwareVersion, 3)).Concat(new byte[] {
                        (byte)(FirmwareDate?.Year - 2000 ?? 0), (byte)(FirmwareDate?.Month ?? 0), (byte)(FirmwareDate?.Day ?? 0),
                        (byte)(MaxMemory >> 8), (byte)MaxMemory, (byte)((Ihb ? 1 : 0) | (Afib ? 2 : 0) | (Cbp ? 4 : 0)),
                        BatteryVoltage, ProtocolVersion, ProtocolPatch, Arrhythmia }).ToArray());
                case 0x06:
                    UserId = Encoding.ASCII.GetString(request, 5, 30).TrimEnd('\0');
                    return Frame(cmd, 0);
                case 0x07:
                    return Frame(cmd, settings);
                case 0x08:
                    settings = request.Skip(5).Take(15).ToArray();
                    return Frame(cmd, 0);
                case 0x0B:
                    byte[] counters = ErrorCounters.SelectMany(c => new byte[] { (byte)(c >> 8), (byte)c, 0 }).ToArray();
                    return Frame(cmd, new byte[] { 0 }.Concat(DeviceId).Concat(new byte[] { ConnectType, 0,
                        (byte)(MeasurementCount >> 16), (byte)(MeasurementCount >> 8), (byte)MeasurementCount, 0 }).Concat(counters).ToArray());
                case 0x0C:
                    if (clock == null)
                        return Frame(cmd, Failure, 0, 0, 0, 0, 0, 0);
                    DateTime now = clock.Value + (DateTime.UtcNow - clockSetAt);
                    return Frame(cmd, 0, (byte)(now.Year - 2000), (byte)now.Month, (byte)now.Day, (byte)now.Hour, (byte)now.Minute, (byte)now.Second);
                case 0x0D:
                    clock = new DateTime(2000 + request[5], request[6], request[7], request[8], request[9], request[10]);
                    clockSetAt = DateTime.UtcNow;
                    return Frame(cmd, 0);
                case 0x0F:
                    return Frame(cmd, new[] { request[5] }.Concat(Text(SerialNumber, 20)).ToArray());
                case 0x10:
                    return Frame(cmd, FunctionSettings);
                case 0x13:
                    return Frame(cmd, Text(BluetoothName, 17));
                case 0x25:
                    StartPushes();
                    return Frame(cmd, request[5]);
                case 0x26:
                    pushes?.Cancel();
                    return null;
            }
            return Frame(cmd, Failure);
        }

        /// <summary>
        /// RemoteStatus frames counting down, RemoteInterval apart; the last one goes out in one
        /// write with the MeasurementResults frame of the next queued reading, which is then stored.
        /// </summary>
        void StartPushes()
        {
            pushes?.Cancel();
            CancellationTokenSource cancel = pushes = new CancellationTokenSource();
            Task.Run(() =>
            {
                for (int left = RemoteSteps - 1; left >= 0 && !cancel.Token.WaitHandle.WaitOne(RemoteInterval); left--)
                    lock (sync)
                    {
                        if (cancel.IsCancellationRequested)
                            return;
                        byte[] status = Frame(0x27, 1, 1, 1, (byte)(left >> 8), (byte)left, (byte)(RemoteSteps >> 8), (byte)RemoteSteps);
                        Send(left > 0 || Queued.Count == 0 ? status : status.Concat(Result(Queued.Dequeue())).ToArray());
                    }
            });
        }

        byte[] Result(Reading reading)
        {
            Readings.Add(reading);
            MeasurementCount++;
            return Frame(0x28, new byte[] { 0, (byte)(MeasurementCount >> 8), (byte)MeasurementCount, (byte)(Readings.Count >> 8), (byte)Readings.Count,
                (byte)(Averaging ? 1 : 0), 0 }.Concat(Record(reading, reading.Fmap != null)).ToArray());
        }

        /// <summary>
        /// Condition, pressures, heart rate, four bytes of time and flags, MAP or OPP, mean CBP, PVR
        /// length, CSBP, CPP and, in the 16-byte form, FMAP.
        /// </summary>
        static byte[] Record(Reading r, bool withFmap)
        {
            int year = r.Time.Year - 2000;
            byte flags = (byte)((r.LowBattery ? 8 : 0) | (r.AntiArtifact ? 4 : 0) | (r.ManualStart ? 2 : 0) | (r.AFib ? 1 : 0));
            byte[] record = { r.Condition, r.Systolic, r.Diastolic, r.HeartRate,
                (byte)((year & 0x0F) << 4 | r.Time.Month), (byte)(r.Time.Day << 3 | r.Time.Hour >> 2),
                (byte)((r.Time.Hour & 0x03) << 6 | r.Time.Minute), (byte)((year >> 4) << 6 | flags),
                r.Map, (byte)(r.MeanCbp >> 8), (byte)r.MeanCbp, (byte)(r.PvrLength >> 8), (byte)r.PvrLength, r.Csbp, r.Cpp };
            return withFmap ? record.Append(r.Fmap ?? 0).ToArray() : record;
        }

        static IEnumerable<byte> Samples(int[] samples)
        {
            return samples.SelectMany(s => new[] { (byte)(s >> 8), (byte)s });
        }

        static byte[] Text(string text, int size)
        {
            byte[] field = new byte[size];
            Encoding.ASCII.GetBytes(text, 0, Math.Min(size, text.Length), field, 0);
            return field;
        }

        /// <summary>
        /// 4D 42, the big-endian length of what follows it, the command, the payload, the checksum.
        /// </summary>
        static byte[] Frame(byte cmd, params byte[] payload)
        {
            int length = payload.Length + 3;
            byte[] head = new byte[] { 0x4D, 0x42, (byte)(length >> 8), (byte)length, cmd }.Concat(payload).ToArray();
            int sum = head.Sum(x => x);
            return head.Concat(new[] { (byte)(sum >> 8), (byte)sum }).ToArray();
        }

        /// <summary>
        /// Reports of at most 62 bytes over USB, 20 over Bluetooth LE.
        /// </summary>
        void Send(byte[] bytes)
        {
            int chunk = IsBLE ? 20 : 62;
            for (int i = 0; i < bytes.Length; i += chunk)
            {
                byte[] part = bytes.Skip(i).Take(chunk).ToArray();
                Report(new byte[] { 0, (byte)part.Length }.Concat(part).ToArray());
            }
        }
    }
}
