/*
 * Builds the request frames sent to the device, each wrapped in a Message tagged with the command
 * code that ElnoNia.SendMessage compares against reply codes. Every frame starts with 0x4D, 0xFF
 * and a two-byte field in the position where Resolve reads the length of replies, followed by the
 * command byte and any payload. Requests without parameters use fixed byte arrays with the
 * checksum already included. The others build the bytes in a list and append
 * PrivateFunction.GetChecksum computed over everything before it.
 */
using Connection;
using Connection.USB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ElnoNia.Class;
using ElnoNia.Enum;

namespace ElnoNia.SendMessage
{
    public static class ToCommand
    {
        public static Connection.Class.Message bluetoothDisconnect()
        {
            // The checksum here is precomputed, so changing any byte of a fixed frame also means
            // replacing its last byte.
            return new Connection.Class.Message((byte)Command.bluetoothDisconnect, new[] { new byte[] { 0x4D, 0xFF, 0x00, 0x03, 0x04, 0x01, 0x53 } });
        }
        public static Connection.Class.Message bluetoothnameRead()
        {
            return new Connection.Class.Message((byte)Command.bluetoothnameRead, new[] { new byte[] { 0x4D, 0xFF, 0x00, 0x03, 0x13, 0x01, 0x62 } });
        }
        public static Connection.Class.Message dataClear()
        {
            return new Connection.Class.Message((byte)Command.dataClear, new[] { new byte[] { 0x4D, 0xFF, 0x00, 0x03, 0x03, 0x01, 0x52 } });
        }
        public static Connection.Class.Message dataRead(int index, DataFormat format)
        {
            List<byte> messageContent = new List<byte>(10);
            messageContent.AddRange(new byte[] { 0x4D, 0xFF, 0x00, 0x06, 0x01 });
            // index is split into a high byte then a low byte, e.g. 300 becomes 0x01, 0x2C; only
            // 0–65535 are sent intact.
            messageContent.AddRange(new byte[] { (byte)(index / 256), (byte)(index % 256) });
            messageContent.Add((byte)format);
            // The format byte sits just before the checksum, which covers all preceding bytes.
            messageContent.AddRange(PrivateFunction.GetChecksum(messageContent.ToArray()));
            return new Connection.Class.Message((byte)Command.dataRead, new[] { messageContent.ToArray() });
        }
        public static Connection.Class.Message dataReadAll()
        {
            return new Connection.Class.Message((byte)Command.dataReadALL, new[] { new byte[] { 0x4D, 0xFF, 0x00, 0x03, 0x00, 0x01, 0x4F } });
        }
        public static Connection.Class.Message dataReadAllWithFormulaMAP()
        {
            // Tagged 0xAA rather than a Command value; SendMessage accepts a 0xAA reply for it by
            // the normal code match.
            return new Connection.Class.Message(0xAA, new[] { new byte[] { 0x4D, 0xFF, 0x00, 0x04, 0x00, 0x01, 0x01, 0x51 } });
        }
        public static Connection.Class.Message deviceIDRead()
        {
            // The working keep-alive in ElnoNia sends this same request on every period.
            return new Connection.Class.Message((byte)Command.deviceIDRead, new[] { new byte[] { 0x4D, 0xFF, 0x00, 0x03, 0x0B, 0x01, 0x5A } });
        }
        public static Connection.Class.Message deviceSNRead()
        {
            // Unlike the other fixed reads, this frame has a length field of 4 and an extra 0x00
            // before 0x01.
            return new Connection.Class.Message((byte)Command.deviceSNRead, new[] { new byte[] { 0x4D, 0xFF, 0x00, 0x04, 0x0F, 0x00, 0x01, 0x5F } });
        }
        public static Connection.Class.Message settingRead_BPM()
        {
            return new Connection.Class.Message((byte)Command.settingRead_BPM, new[] { new byte[] { 0x4D, 0xFF, 0x00, 0x03, 0x07, 0x01, 0x56 } });
        }
        public static Connection.Class.Message settingRead_BPM_Function()
        {
            return new Connection.Class.Message((byte)Command.settingRead_BPM_Function, new[] { new byte[] { 0x4D, 0xFF, 0x00, 0x03, 0x10, 0x01, 0x5F } });
        }
        public static Connection.Class.Message settingWrite_BPM(Setting_BPM setting)
        {
            List<byte> messageContent = new List<byte>(22);
            messageContent.AddRange(new byte[] { 0x4D, 0xFF, 0x00, 0x12, 0x08 });
            // Layout after the 5-byte head: the AUS_HI_infPressure pair, two zero bytes, the
            // HI_infPressure pair, the packed switch byte, two zero bytes, the RestTime and
            // IntervalTime pairs, then AutoMeasureNumber as one byte, for 19 bytes in all.
            messageContent.AddRange(new byte[] { (byte)(setting.AUS_HI_infPressure / 256), (byte)(setting.AUS_HI_infPressure % 256),0x00,0x00,
                (byte)(setting.HI_infPressure / 256), (byte)(setting.HI_infPressure % 256),setting.SoftSWSET1
                ,0x00,0x00,(byte)(setting.RestTime / 256), (byte)(setting.RestTime % 256),
                (byte)(setting.IntervalTime / 256), (byte)(setting.IntervalTime % 256),(byte)setting.AutoMeasureNumber ,});
            // Zero-fills up to 20 bytes before the checksum; after the 19 bytes above this adds
            // one zero.
            messageContent.AddRange(new byte[20 - messageContent.Count]);
            messageContent.AddRange(PrivateFunction.GetChecksum(messageContent));
            return new Connection.Class.Message((byte)Command.settingWrite_BPM, new[] { messageContent.ToArray() });
        }
        public static Connection.Class.Message StartRemoteMeasurement(DataFormat dataFormat)
        {
            List<byte> messageContent = new List<byte>(8);
            // Replies carrying this command code switch ElnoNia's keep-alive to the keeper with no
            // action.
            messageContent.AddRange(new byte[] { 0x4D, 0xFF, 0x00, 0x04, 0x25 ,(byte)dataFormat});
            messageContent.AddRange(PrivateFunction.GetChecksum(messageContent.ToArray()));
            return new Connection.Class.Message((byte)Command.StartRemoteMeasurement, new[] { messageContent.ToArray() });
        }
        public static Connection.Class.Message StopRemoteMeasurement()
        {
            return new Connection.Class.Message((byte)Command.StopRemoteMeasurement, new[] { new byte[] { 0x4D, 0xFF, 0x00, 0x03, 0x26, 0x01, 0x75} });
        }

        public static Connection.Class.Message timeRead()
        {
            return new Connection.Class.Message((byte)Command.timeRead, new[] { new byte[] { 0x4D, 0xFF, 0x00, 0x03, 0x0C, 0x01, 0x5B } });
        }
        public static Connection.Class.Message timeWrite(DateTime dateTime)
        {
            List<byte> messageContent = new List<byte>(14);
            messageContent.AddRange(new byte[] { 0x4D, 0xFF, 0x00, 0x09, 0x0D});
            // The year is sent as its offset from 2000 in one byte, so years before 2000 or more
            // than 255 past it do not fit; the hour follows DateTime's 24-hour form.
            messageContent.Add((byte)(dateTime.Year - 2000));
            messageContent.Add((byte)(dateTime.Month));
            messageContent.Add((byte)(dateTime.Day));
            messageContent.Add((byte)(dateTime.Hour));
            messageContent.Add((byte)(dateTime.Minute));
            messageContent.Add((byte)(dateTime.Second));

            messageContent.AddRange(PrivateFunction.GetChecksum(messageContent));
            return new Connection.Class.Message((byte)Command.timeWrite, new[] { messageContent.ToArray() });
        }
        public static Connection.Class.Message userIDWrite(string ID)
        {
            List<byte> messageContent = new List<byte>(37);
            messageContent.AddRange(new byte[] { 0x4D, 0xFF, 0x00, 0x21, 0x06 });
            // IDs longer than 30 characters are cut to 30, and the rest of the 30-byte field is
            // zero-filled: "AB12" gives 4 ASCII bytes and 26 zeros. Encoding.ASCII writes one byte
            // per character, replacing non-ASCII ones with '?', so the byte count equals
            // ID.Count().
            ID = ID.Substring(0, Math.Min(30, ID.Length));
            messageContent.AddRange(Encoding.ASCII.GetBytes(ID));
            messageContent.AddRange(new byte[30 - ID.Count()]);
            messageContent.AddRange(PrivateFunction.GetChecksum(messageContent));
            return new Connection.Class.Message((byte)Command.userIDWrite, new[] { messageContent.ToArray() });
        }
        public static Connection.Class.Message userInfoRead()
        {
            // A fixed frame like the other parameterless reads.
            return new Connection.Class.Message((byte)Command.userInfoRead, new[] { new byte[] { 0x4D, 0xFF, 0x00, 0x03, 0x05, 0x01, 0x54 } });
        }
    }



}
