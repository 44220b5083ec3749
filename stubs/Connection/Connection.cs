// Replacement of the maker's Connection library (no registry serves it), written from its callers
// in src/: the base class of a driver, which links a device, writes requests, hands incoming
// reports to the driver's Resolve and runs the Bluetooth LE keep-alive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Connection
{
    public abstract class Connection : IDisposable
    {
        protected int messageLength;
        protected List<byte> messageReceiced = new List<byte>();
        protected Class.Command command;

        public event Action<byte[]> OnReceivedRaw;
        public event Action<Class.Command> OnReceived;

        readonly AutoResetEvent resolveEvent = new AutoResetEvent(false);
        readonly object receiving = new object();
        readonly bool keepConnection;
        Class.ConnectedDevice device;
        Class.ConnectionKeep connectionKeep;
        Timer keepTimer;

        /// <summary>
        /// Links the first plugged-in device whose VID and PID, or Bluetooth LE name, are the
        /// Variable's.
        /// </summary>
        protected Connection(string key) : this(key, true)
        {
        }
        protected Connection(string key, bool KeepConnection)
        {
            keepConnection = KeepConnection;
            Link(USB.Driver.Devices.Find(d => d.IsBLE ? d.Name == Variable.BLE.Name : d.VID == Variable.VID && d.PID == Variable.PID));
        }
        protected Connection(string key, Class.ConnectedDevice device)
        {
            keepConnection = true;
            Link(device);
        }

        void Link(Class.ConnectedDevice device)
        {
            if (device == null)
                return;
            this.device = device;
            device.Reported += ReceivedMessage;
            if (device.IsBLE)
                InitBLE();
        }

        public abstract Variable Variable { get; }

        public abstract (bool isSucess, Class.Command command) SendMessage(Class.Message message, Func<Class.Command, bool> predicate = null, int retry = 3, bool ResetCommand = true, int timeout = 0);

        /// <summary>
        /// Reply wait in milliseconds; Result is what SendMessageAPI returns when nothing comes.
        /// </summary>
        protected virtual int GetTimeout(byte Command, ref Class.Command Result)
        {
            return 3000;
        }

        /// <summary>
        /// Writes the frames and waits for Resolve to set the event: for timeout when above 0, else
        /// for GetTimeout's value. Returns null at once when no device is linked.
        /// </summary>
        protected Class.Command SendMessageAPI(Class.Message message, bool ResetCommand, int timeout)
        {
            Class.ConnectedDevice linked = device;
            if (linked == null)
                return null;
            Class.Command Result = null;
            int wait = GetTimeout(message.Command, ref Result);
            if (ResetCommand)
                lock (receiving)
                {
                    command = null;
                    messageReceiced.Clear();
                    messageLength = 0;
                    resolveEvent.Reset();
                }
            foreach (byte[] frame in message.Frames)
                linked.Write(frame);
            return resolveEvent.WaitOne(timeout > 0 ? timeout : wait) ? command : Result;
        }

        protected Task SendMessageAsync(Class.Message message)
        {
            Class.ConnectedDevice linked = device;
            if (linked == null)
                return Task.CompletedTask;
            return Task.Run(() =>
            {
                foreach (byte[] frame in message.Frames)
                    linked.Write(frame);
            });
        }

        protected virtual byte[] GetEffectiveByte(byte[] Bytes)
        {
            return Bytes;
        }

        protected abstract void Resolve(byte[] EffectiveByte, AutoResetEvent ResolveEvent);

        protected void ReceivedMessage(byte[] report)
        {
            lock (receiving)
                Resolve(GetEffectiveByte(report), resolveEvent);
        }

        protected void CallOnReceivedRaw(byte[] bytes)
        {
            OnReceivedRaw?.Invoke(bytes);
        }

        protected void CallOnReceived(Class.Command command)
        {
            OnReceived?.Invoke(command);
        }

        /// <summary>
        /// The keep-alive runs the Action of whichever ConnectionKeep this holds at each tick.
        /// </summary>
        protected Class.ConnectionKeep ConnectionKeep
        {
            get
            {
                return connectionKeep;
            }
            set
            {
                if (value != null && keepTimer != null && value.Period != connectionKeep?.Period)
                    keepTimer.Change(value.Period, value.Period);
                connectionKeep = value;
            }
        }

        /// <summary>
        /// Called when a Bluetooth LE device is linked; starts the keep-alive unless the Connection
        /// was built with KeepConnection false.
        /// </summary>
        protected virtual void InitBLE()
        {
            if (keepConnection && connectionKeep != null)
                keepTimer = new Timer(_ => ConnectionKeep?.Action?.Invoke(), null, connectionKeep.Period, connectionKeep.Period);
        }

        public void Dispose()
        {
            keepTimer?.Dispose();
            if (device != null)
                device.Reported -= ReceivedMessage;
            device = null;
        }
    }

    /// <summary>
    /// What identifies the device: USB VID and PID, or the Bluetooth LE name. The stand-in link
    /// has no baud rate, GATT service or chunking, so those arguments are not kept.
    /// </summary>
    public class Variable
    {
        public Variable(USB.BaudRate BaudRate, int VID, int PID, BLE_Information BLE)
        {
            this.VID = VID;
            this.PID = PID;
            this.BLE = BLE;
        }
        public int VID { get; }
        public int PID { get; }
        public BLE_Information BLE { get; }

        public class BLE_Information
        {
            public BLE_Information(string Name, string Service, string Write, string Notify, int Chunk)
            {
                this.Name = Name;
            }
            public string Name { get; }
        }
    }

    public static class GlobalFunction
    {
        /// <summary>
        /// Element 0 is the most significant bit.
        /// </summary>
        public static int BitArrayToNumeral(BitArray bits)
        {
            int value = 0;
            for (int i = 0; i < bits.Length; i++)
                value = value * 2 + (bits[i] ? 1 : 0);
            return value;
        }

        /// <summary>
        /// Index of the first occurrence of pattern in source, -1 when absent.
        /// </summary>
        public static int SearchArrayByArray(byte[] source, byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= source.Length; i++)
                if (source.Skip(i).Take(pattern.Length).SequenceEqual(pattern))
                    return i;
            return -1;
        }
    }
}

namespace Connection.USB
{
    public enum BaudRate
    {
        BaudRate115200 = 115200,
    }
}

namespace Connection.USB.Driver
{
    /// <summary>
    /// The plugged-in devices.
    /// </summary>
    public static class Devices
    {
        static readonly List<Class.ConnectedDevice> plugged = new List<Class.ConnectedDevice>();

        public static void PlugIn(Class.ConnectedDevice device)
        {
            lock (plugged)
                plugged.Add(device);
        }

        public static void Unplug(Class.ConnectedDevice device)
        {
            lock (plugged)
                plugged.Remove(device);
        }

        internal static Class.ConnectedDevice Find(Func<Class.ConnectedDevice, bool> predicate)
        {
            lock (plugged)
                return plugged.FirstOrDefault(predicate);
        }
    }
}
