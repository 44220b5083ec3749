// Replacement of the maker's Connection library (no registry serves it), written from its callers
// in src/: the reply, request, keep-alive and linked-device types.
using System;
using System.Threading.Tasks;

namespace Connection.Class
{
    /// <summary>
    /// A decoded reply: its code and what it carries.
    /// </summary>
    public class Command
    {
        public byte CMD { get; set; }
        public object Data { get; set; }
    }

    /// <summary>
    /// The frames to write and the reply code SendMessage expects.
    /// </summary>
    public class Message
    {
        public Message(byte Command, byte[][] Frames)
        {
            this.Command = Command;
            this.Frames = Frames;
        }
        public byte Command { get; }
        public byte[][] Frames { get; }
    }

    /// <summary>
    /// What the keep-alive runs each Period; a null Action runs nothing.
    /// </summary>
    public class ConnectionKeep
    {
        public ConnectionKeep(TimeSpan Period, Func<Task> Action)
        {
            this.Period = Period;
            this.Action = Action;
        }
        public TimeSpan Period { get; }
        public Func<Task> Action { get; }
    }

    /// <summary>
    /// A device the Connection links to: a USB device with its VID and PID, or a Bluetooth LE one
    /// with its name. The Connection writes request frames to it; it hands back reports laid out
    /// {0, n, n bytes}.
    /// </summary>
    public abstract class ConnectedDevice
    {
        protected ConnectedDevice(int VID, int PID)
        {
            this.VID = VID;
            this.PID = PID;
        }
        protected ConnectedDevice(string Name)
        {
            this.Name = Name;
            IsBLE = true;
        }
        public bool IsBLE { get; }
        public int VID { get; }
        public int PID { get; }
        public string Name { get; }

        public event Action<byte[]> Reported;
        protected void Report(byte[] report)
        {
            Reported?.Invoke(report);
        }
        public abstract void Write(byte[] frame);
    }
}
