/*
 * Adapts the generic connection to this device. SendMessage retries until a reply carries the
 * request's command code, GetTimeout sets per-command reply waits, and GetEffectiveByte extracts
 * the payload from each transport packet. Resolve gathers these payloads into frames that start
 * with 'M','B', using the base class's messageReceiced buffer and messageLength across calls. Each
 * complete frame with a valid checksum is decoded by ReceiveMessage.Resolve, raised through
 * CallOnReceived, and signalled on ResolveEvent. Each handled frame also selects the BLE
 * keep-alive: a keeper that periodically sends deviceIDRead, or a keeper with no action while
 * remote measurement frames arrive.
 */
using Connection;
using Connection.USB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElnoNia.Class;
using ElnoNia.Enum;
using ElnoNia.SendMessage;
namespace ElnoNia
{
    public class ElnoNia : Connection.Connection, IDisposable
    {
        /// <summary>
        /// Received frames begin with Header followed by Device; Resolve searches for this pair to
        /// find a frame start.
        /// </summary>
        private const byte Header = (byte)'M';
        private const byte Device = (byte)'B';



        /// <summary>
        /// Keeper for ordinary traffic; InitBLE gives it an action that sends deviceIDRead.
        /// </summary>
        Connection.Class.ConnectionKeep ConnectionKeep_Work ;
        /// <summary>
        /// Same period but no action; selected when StartRemoteMeasurement or RemoteStatus frames
        /// arrive.
        /// </summary>
        Connection.Class.ConnectionKeep ConnectionKeep_No_Work;

        public const string BLEName = "WatchBP Office";

        /// <summary>
        /// Reply wait per command: 5000 for dataRead and userIDWrite, 15000 for dataClear, 100 for
        /// StopRemoteMeasurement, and the base value for all others.
        /// </summary>
        protected override int GetTimeout(byte Command, ref Connection.Class.Command Result)
        {
            switch ((Enum.Command)Command)
            {
                case Enum.Command.dataRead:
                    return 5000;
                case Enum.Command.userIDWrite:
                    return 5000;

                case Enum.Command.dataClear:
                    return 15 * 1000;

                // Result is preset to a command carrying the stop command's own code, and the wait
                // is only 100 ms.
                case Enum.Command.StopRemoteMeasurement:
                    Result = new Connection.Class.Command() { CMD = (byte)Enum.Command.StopRemoteMeasurement };
                    return 100;
            }
            return base.GetTimeout(Command, ref Result);
        }


        public override Variable Variable => _Variable;
        /// <summary>
        /// Connection settings given to the base class, with the BLE entry registered under
        /// BLEName.
        /// </summary>
        readonly Variable _Variable = new Variable(Connection.USB.BaudRate.BaudRate115200, 1241, 46420, new Variable.BLE_Information(BLEName, "65520", "65521", "65522", 20));




        /// <summary>
        /// WatchBP Office
        /// </summary>
        /// <param name="key">儲存用的名稱</param>
        public ElnoNia(string key) : base(key)
        {
        }
        public ElnoNia(string key, Connection.Class.ConnectedDevice hidDevice) : base(key, hidDevice)
        {
        }


        /// <summary>
        /// Sends up to retry times and stops at the first accepted reply. Without a predicate, a
        /// reply is accepted when its CMD equals the request's command; with one, the predicate
        /// alone decides. On failure it returns false with the last reply, or an empty Command if
        /// that was null; with retry 0 or less nothing is sent and the initial empty Command comes
        /// back.
        /// </summary>
        public override (bool isSucess, Connection.Class.Command command) SendMessage(Connection.Class.Message message, Func<Connection.Class.Command, bool> predicate = null, int retry = 3, bool ResetCommand = true, int timeout = 0)
        {
            Connection.Class.Command Result = new Connection.Class.Command();
            for (int i = 0; i < retry; i++)
            {
                Result = base.SendMessageAPI(message, ResetCommand, timeout);
                if (predicate == null)
                {
                    if (Result != null && Result.CMD == message.Command)
                        return (true, Result);
                    else if (Result != null && Result.CMD == 0xAA)
                    {
                        List<MDataWithFormulaMAP> mDatas = (List<MDataWithFormulaMAP>)Result.Data;
                        if (mDatas.Count == 0 && message.Command == (byte)Enum.Command.dataReadALL)
                        {
                            Result.CMD = message.Command;
                            Result.Data = new List<MData>(0);
                            return (true, Result);
                        }
                        else
                            continue;
                    }
                    else
                        continue;
                }
                // Reached only when a predicate was given.
                if (predicate(Result))
                    return (true, Result);
            }
            return (false, Result == null ? new Connection.Class.Command() : Result);
        }

        protected override void InitBLE()
        {

            // Both keepers use an 84-second period (1 × 60 × 1.4); the working one sends
            // deviceIDRead through base.SendMessageAsync.
            ConnectionKeep_Work = new Connection.Class.ConnectionKeep(TimeSpan.FromSeconds(1 * 60 * 1.4), new Func<Task>(async () =>
             {
                 await base.SendMessageAsync(ToCommand.deviceIDRead());
             }));
            ConnectionKeep_No_Work = new Connection.Class.ConnectionKeep(TimeSpan.FromSeconds(1 * 60 * 1.4), null);

            // The working keeper is selected before base.InitBLE runs.
            ConnectionKeep = ConnectionKeep_Work;

            base.InitBLE();
        }
        public ElnoNia(string key, bool KeepConnection) : base(key, KeepConnection)
        {
        }
        /// <summary>
        /// Device取出實際傳遞的位置
        /// </summary>
        /// <param name="Bytes"></param>
        /// <returns></returns>
        protected override byte[] GetEffectiveByte(byte[] Bytes)
        {
            // Packet layout: byte 1 holds the payload length and the payload starts at byte 2;
            // byte 0 is not read. {x, 3, a, b, c, y} gives {a, b, c}, and bytes past the length
            // are dropped.
            byte[] data = new byte[Bytes[1]];
            Array.Copy(Bytes, 2, data, 0, Bytes[1]);
            return data;
        }

        private void Check_Anti_BLE_DisconnectionCommand(byte[] message)
        {
            // Index 4 of a full frame is the command code, after 'M', 'B' and the two length
            // bytes. Unlisted codes leave the current keeper in place.
            switch ((Enum.Command)message[4])
            {
                case Enum.Command.dataReadALL:
                case Enum.Command.dataRead:
                case Enum.Command.dataClear:
                case Enum.Command.bluetoothDisconnect:
                case Enum.Command.userInfoRead:
                case Enum.Command.userIDWrite:
                case Enum.Command.settingRead_BPM:
                case Enum.Command.settingWrite_BPM:
                case Enum.Command.deviceIDWrite:
                case Enum.Command.deviceIDRead:
                case Enum.Command.timeRead:
                case Enum.Command.timeWrite:
                case Enum.Command.deviceSNRead:
                case Enum.Command.settingRead_BPM_Function:
                case Enum.Command.settingWrite_BPM_Function:
                case Enum.Command.bluetoothnameWrite:
                case Enum.Command.bluetoothnameRead:
                case Enum.Command.deviceSNWrite:
                case Enum.Command.deviceDecrypt:
                case Enum.Command.SendPressureValue:
                case Enum.Command.EnterOrExitCalibrationMode:
                case Enum.Command.ControlPneumaticsInCalibration:
                case Enum.Command.CalibratePressureTransducer:
                case Enum.Command.TestProcedureInCalibration:
                case Enum.Command.SendTestResultsForRateTestInCalibration:
                case Enum.Command.SoftwareResetForAPIDemo:
                case Enum.Command.NACK:
                    ConnectionKeep = ConnectionKeep_Work;
                    break;
                case Enum.Command.StartRemoteMeasurement:
                case Enum.Command.RemoteStatus:
                    ConnectionKeep = ConnectionKeep_No_Work;
                    break;
                case Enum.Command.StopRemoteMeasurement:
                case Enum.Command.MeasurementResults:
                    ConnectionKeep = ConnectionKeep_Work;
                    break;
                default:
                    break;
            }
            
        }
        /// <summary>
        /// 解析回傳的訊息
        /// </summary>
        /// <param name="EffectiveByte"></param>
        /// <param name="ResolveEvent"></param>
        protected override void Resolve(byte[] EffectiveByte, AutoResetEvent ResolveEvent)
        {
            // The buffer and messageLength persist across calls and hold a frame still being
            // assembled; the chunk is searched for a frame start only when both are empty.
            if (this.messageLength == 0 && this.messageReceiced.Count == 0)
            {

                int index = 0;
                while (index != -1)
                {
                    // An 'M' not followed by 'B' is skipped. An 'M' in the last position ends the
                    // search with index -1, so the chunk is not trimmed.
                    index = Array.IndexOf(EffectiveByte, Header, index);
                    if (index != -1)
                    {
                        if (EffectiveByte.Length >= index + 2)
                            if (EffectiveByte[index + 1] == Device)
                                break;
                            else
                                index++;
                        else
                            index = -1;
                    }
                    
                }
                // Drops bytes before the frame start, so {1, 2, 'M', 'B', ...} becomes {'M', 'B',
                // ...}; with index -1 or 0 the chunk stays as is.
                if(index > 0)
                {
                    byte[] reArray = new byte[EffectiveByte.Length - index];
                    Array.Copy(EffectiveByte, index, reArray, 0, EffectiveByte.Length - index);
                    EffectiveByte = reArray;
                }
            }

            // A chunk starting with 'M' is kept only if 'B' follows or the 'M' stands alone, since
            // its partner may arrive in the next chunk. Into an empty buffer, a chunk with no
            // frame start is not kept.
            if (this.messageLength == 0 && EffectiveByte[0] == Header)
            {
                if (EffectiveByte.Length > 1)
                {
                    if (EffectiveByte[1] == Device)
                        this.messageReceiced.AddRange(EffectiveByte);
                }
                else
                    this.messageReceiced.AddRange(EffectiveByte);
            }
            else if (this.messageLength != 0 || this.messageReceiced.Count != 0)
                this.messageReceiced.AddRange(EffectiveByte); //儲存有效資料到cache

            // The raw callback gets the chunk after any trimming, whether or not it was buffered.
            this.CallOnReceivedRaw(EffectiveByte);
            if (this.messageLength == 0 && this.messageReceiced.Count >= 4)
            {

                // Length is bytes 2 and 3, big-endian, and counts the bytes after the first four:
                // 'M', 'B', 0x00, 0x10 means a 20-byte frame. It is read once and stays set until
                // the frame is handled.
                if (this.messageReceiced.Count >= 2 && this.messageReceiced[0] == Header && this.messageReceiced[1] == Device)
                    this.messageLength = this.messageReceiced[2] * 256 + this.messageReceiced[3];
            }
            if (this.messageLength != 0)
                if (this.messageReceiced.Count == messageLength + 4 && PrivateFunction.ChecksumOK(this.messageReceiced))
                {

                    Check_Anti_BLE_DisconnectionCommand(this.messageReceiced.ToArray());
                    this.command = ReceiveMessage.Resolve(this.messageReceiced.ToArray());
                    this.CallOnReceived(this.command);
                    this.messageReceiced.Clear();
                    messageLength = 0;
                    ResolveEvent.Set();

                }
                else if (this.messageReceiced.Count > messageLength + 4)
                {
                    byte[] firstFrame = new byte[messageLength + 4];
                    List<byte> NextReport = new List<byte>();
                    Array.Copy(this.messageReceiced.ToArray(), firstFrame, messageLength + 4);


                    byte[] OverByte = new byte[messageReceiced.Count - (messageLength + 4)];
                    messageReceiced.CopyTo(messageLength + 4, OverByte, 0, OverByte.Length);

                    // Wraps the leftover as {0, count, bytes...}, the layout GetEffectiveByte
                    // reads, before it goes to ReceivedMessage.
                    NextReport.AddRange(new byte[] { 0, (byte)OverByte.Length });
                    NextReport.AddRange(OverByte);
                    // A first frame with a bad checksum is dropped without decoding or setting
                    // ResolveEvent.
                    if (PrivateFunction.ChecksumOK(new List<byte>(firstFrame)))
                    {
                        Check_Anti_BLE_DisconnectionCommand(this.messageReceiced.ToArray());
                        this.command = ReceiveMessage.Resolve(firstFrame);
                        this.CallOnReceived(this.command);
                        this.messageReceiced.Clear();
                        messageLength = 0;
                        ResolveEvent.Set();
                    }

                    // The buffer is reset either way, so the leftover is parsed from scratch,
                    // including the frame-start search.
                    messageReceiced.Clear();
                    this.messageLength = 0;

                    // Leftover containing no 'M' byte is discarded.
                    if (NextReport.IndexOf(Header) != -1)
                    {
                        messageReceiced.Clear();
                        this.ReceivedMessage(NextReport.ToArray());
                    }
                }


        }




    }
}
