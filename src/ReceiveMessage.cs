/*
 * Turns one received device frame into a Connection.Class.Command whose CMD says which reply it is
 * and whose Data holds the parsed payload. Resolve takes the command code from byte 4 and remaps
 * it for NACK and serial-number replies. A single switch then decodes the payload layout for that
 * code into a record, list, string, DateTime or enum value. Multi-byte numbers are read big-endian
 * throughout, and measurement records share one packed date-and-flags layout that is decoded the
 * same way in three places. Some cases rewrite CMD to a separate code so the caller can tell
 * payload variants apart, and cases with no payload leave Data unassigned.
 */
using Connection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ElnoNia.Class;
using ElnoNia.Enum;

namespace ElnoNia
{
    /// <summary>
    /// Keeps no state, so each call to Resolve decodes its frame on its own.
    /// </summary>
    public static class ReceiveMessage
    {
        /// <summary>
        /// 辨別收到甚麼訊息，回傳封裝資料
        /// </summary>
        /// <param name="message">陣列型態的下指令包</param>
        /// <returns>回傳封裝資料類Command</returns>
        public static Connection.Class.Command Resolve(byte[] message)
        {
            // A frame of exactly 8 bytes whose byte 5 equals the NACK code becomes NACK, whatever
            // byte 4 held. Longer frames that merely carry that value in byte 5 keep their own
            // code.
            Connection.Class.Command command = new Connection.Class.Command
            {
                CMD = message[4],//指令裡的CMD要與命令類型的CMD一致否則無法判斷接收到的是何種訊息包
            };
            //失敗的情況
            if (message[5] == (byte)Enum.Command.NACK && message.Length == 8)
                command.CMD = (byte)Enum.Command.NACK;
            // These checks run after the NACK test. When byte 4 is the deviceSNRead code, they
            // decide CMD whenever byte 5 is 0 or 1, and a byte 5 of 1 maps to deviceSNWrite.
            if (message[4] == (byte)Enum.Command.deviceSNRead && message[5] == 0x00)
                command.CMD = (byte)Enum.Command.deviceSNRead;
            if (message[4] == (byte)Enum.Command.deviceSNRead && message[5] == 0x01)
                command.CMD = (byte)Enum.Command.deviceSNWrite;
            //是甚麼命令
            switch ((Enum.Command)command.CMD)
            {
                // Records start at byte 12, and two bytes follow the last record, so the total
                // length picks the record size: 15 bytes per record gives MData and 16 gives
                // MDataWithFormulaMAP. With a count of 0, a 14-byte frame passes both length
                // tests, and the second branch leaves an empty MDataWithFormulaMAP list with CMD
                // 0xAA. A length that matches neither test leaves Data unassigned.
                case Enum.Command.dataReadALL:
                    // Record count is bytes 6 and 7, big-endian; for example, 0x01 0x2C gives 300.
                    int totalMeasureCount = message[6] * 256 + message[7];
                    if (message.Count() == 14 + 15 * totalMeasureCount)
                    {
                        List<MData> MList = new List<MData>(totalMeasureCount);
                        // These five bit buffers are allocated once and reused, because every
                        // element of each is overwritten for every record.
                        BitArray yearPart = new BitArray(6);
                        BitArray monthPart = new BitArray(4);
                        BitArray dayPart = new BitArray(5);
                        BitArray hourPart = new BitArray(5);
                        BitArray minutePart = new BitArray(6);
                        // i is the first byte of a record: 12, 27, 42 and so on. Each record
                        // holds, in order: i condition, i+1 systolic, i+2 diastolic, i+3 heart
                        // rate, i+4 to i+7 packed date and flags, i+8 MAP, i+9 and i+10 mean CBP,
                        // i+11 and i+12 PVR length, i+13 CSBP, i+14 CPP.
                        for (int i = 12; i < 15 * totalMeasureCount + 12; i += 15)
                        {
                            // BitArray numbers bits from the least significant bit of the first
                            // byte. So indices 0 to 7 are byte i+4, 8 to 15 are byte i+5, 16 to 23
                            // are byte i+6 and 24 to 31 are byte i+7.
                            var timeDataTemp = new BitArray(new byte[] { message[i + 4], message[i + 5], message[i + 6], message[i + 7] });
                            #region 累計測量結果部分
                            // The year field takes the top two bits of byte i+7 (indices 31 and
                            // 30) and then the high nibble of byte i+4 (indices 7 down to 4), in
                            // that order.
                            yearPart[0] = timeDataTemp[31];
                            yearPart[1] = timeDataTemp[30];
                            yearPart[2] = timeDataTemp[7];
                            yearPart[3] = timeDataTemp[6];
                            yearPart[4] = timeDataTemp[5];
                            yearPart[5] = timeDataTemp[4];

                            // Month is the low nibble of byte i+4, and day is the top five bits of
                            // byte i+5.
                            for (int j = 0; j < 4; j++)
                                monthPart[j] = timeDataTemp[3 - j];

                            for (int j = 0; j < 5; j++)
                                dayPart[j] = timeDataTemp[15 - j];

                            // Hour takes the low three bits of byte i+5 and then the top two bits
                            // of byte i+6; minute is the low six bits of byte i+6.
                            for (int j = 0; j < 3; j++)
                                hourPart[j] = timeDataTemp[10 - j];

                            hourPart[3] = timeDataTemp[23];
                            hourPart[4] = timeDataTemp[22];

                            for (int j = 0; j < 6; j++)
                                minutePart[j] = timeDataTemp[21 - j];

                            // The year is stored as an offset from 2000, so a field value of 24
                            // gives 2024.
                            int year = 2000 + GlobalFunction.BitArrayToNumeral(yearPart);
                            int month = GlobalFunction.BitArrayToNumeral(monthPart);
                            int day = GlobalFunction.BitArrayToNumeral(dayPart);
                            int hour = GlobalFunction.BitArrayToNumeral(hourPart);
                            int minute = GlobalFunction.BitArrayToNumeral(minutePart);
                            DateTime time;
                            // A month of 0 yields 0001-01-01 00:00 with kind Utc; other dates get
                            // kind Unspecified. The DateTime constructor throws
                            // ArgumentOutOfRangeException for a month above 12, a day of 0 or past
                            // the month's end, an hour above 23 or a minute above 59, and all of
                            // these fit in the bit widths.
                            if (month == 0)
                                time = new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            else
                                time = new DateTime(year, month, day, hour, minute, 0);

                            // Index counts records from 1, so the record at byte 27 gets (27 - 12)
                            // / 15 + 1 = 2. The four flags are the low four bits of byte i+7
                            // (indices 27 to 24). Header byte 8 equal to 1 sets
                            // AverageCalculationWhenMeasurement on every record.
                            MData temp = new MData()
                            {
                                Index = (i - 12) / 15 + 1,
                                Condition = (Enum.Condition)message[i],
                                Systole = message[i + 1],
                                DiaStole = message[i + 2],
                                Hr = message[i + 3],
                                Time = time,
                                LowBattery = timeDataTemp[27],
                                Anti_Artifact = timeDataTemp[26],
                                Start_of_a_manual_measurement = timeDataTemp[25],
                                Afib = timeDataTemp[24],
                                MAP = message[i + 8],
                                Mean_CBP_data = message[i + 9] * 256 + message[i + 10],
                                PVR_length = message[i + 11] * 256 + message[i + 12],
                                CSBP = message[i + 13],
                                CPP = message[i + 14],
                                AverageCalculationWhenMeasurement = message[8] == 1,
                            };
                            //網口部分异常
                            if (temp.MAP > temp.Systole)
                            {
                                // A MAP above systolic turns the record into BPError with
                                // systolic, MAP and heart rate set to 0 and diastolic set to 84.
                                // The record is still added to the list.
                                temp.Condition = Enum.Condition.BPError;
                                temp.Systole = 0;
                                temp.DiaStole = 84;
                                temp.MAP = 0;
                                temp.Hr = 0;
                            }
                            MList.Add(temp);
                            #endregion
                        }
                        // Data is assigned only when the frame length matched 15-byte records.
                        command.Data = MList;
                    }
                    if (message.Count() == 14 + 16 * totalMeasureCount)
                    {
                        // CMD 0xAA tells the caller that Data holds MDataWithFormulaMAP records
                        // rather than MData.
                        command.CMD = 0xAA;
                        List<MDataWithFormulaMAP> MList = new List<MDataWithFormulaMAP>(totalMeasureCount);
                        BitArray yearPart = new BitArray(6);
                        BitArray monthPart = new BitArray(4);
                        BitArray dayPart = new BitArray(5);
                        BitArray hourPart = new BitArray(5);
                        BitArray minutePart = new BitArray(6);
                        // Date and flag bits are gathered as in the 15-byte branch, but with a
                        // 16-byte stride. Byte i+8 is read as OPP instead of MAP, and the extra
                        // byte i+15 as FMAP.
                        for (int i = 12; i < 16 * totalMeasureCount + 12; i += 16)
                        {
                            var timeDataTemp = new BitArray(new byte[] { message[i + 4], message[i + 5], message[i + 6], message[i + 7] });
                            #region 累計測量結果部分
                            yearPart[0] = timeDataTemp[31];
                            yearPart[1] = timeDataTemp[30];
                            yearPart[2] = timeDataTemp[7];
                            yearPart[3] = timeDataTemp[6];
                            yearPart[4] = timeDataTemp[5];
                            yearPart[5] = timeDataTemp[4];

                            for (int j = 0; j < 4; j++)
                                monthPart[j] = timeDataTemp[3 - j];

                            for (int j = 0; j < 5; j++)
                                dayPart[j] = timeDataTemp[15 - j];

                            for (int j = 0; j < 3; j++)
                                hourPart[j] = timeDataTemp[10 - j];

                            hourPart[3] = timeDataTemp[23];
                            hourPart[4] = timeDataTemp[22];

                            for (int j = 0; j < 6; j++)
                                minutePart[j] = timeDataTemp[21 - j];

                            int year = 2000 + GlobalFunction.BitArrayToNumeral(yearPart);
                            int month = GlobalFunction.BitArrayToNumeral(monthPart);
                            int day = GlobalFunction.BitArrayToNumeral(dayPart);
                            int hour = GlobalFunction.BitArrayToNumeral(hourPart);
                            int minute = GlobalFunction.BitArrayToNumeral(minutePart);
                            DateTime time;
                            if (month == 0)
                                time = new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            else
                                time = new DateTime(year, month, day, hour, minute, 0);

                            // Index divides by 16 here, so the record at byte 28 gets (28 - 12) /
                            // 16 + 1 = 2.
                            MDataWithFormulaMAP temp = new MDataWithFormulaMAP()
                            {
                                Index = (i - 12) / 16 + 1,
                                Condition = (Enum.Condition)message[i],
                                Systole = message[i + 1],
                                DiaStole = message[i + 2],
                                Hr = message[i + 3],
                                Time = time,
                                LowBattery = timeDataTemp[27],
                                Anti_Artifact = timeDataTemp[26],
                                Start_of_a_manual_measurement = timeDataTemp[25],
                                Afib = timeDataTemp[24],
                                OPP = message[i + 8],
                                Mean_CBP_data = message[i + 9] * 256 + message[i + 10],
                                PVR_length = message[i + 11] * 256 + message[i + 12],
                                CSBP = message[i + 13],
                                CPP = message[i + 14],
                                FMAP = message[i + 15],
                                AverageCalculationWhenMeasurement = message[8] == 1
                            };
                            //OPP與FMAP部分异常
                            if (temp.OPP > temp.Systole)
                            {
                                temp.Condition = Enum.Condition.BPError;
                                temp.Systole = 0;
                                temp.DiaStole = 84;
                                temp.OPP = 0;
                                temp.FMAP = 0;
                                temp.Hr = 0;
                            }

                            // Once the OPP check has fired, systolic, OPP and FMAP are all 0, so
                            // this check fires on its own only when OPP passed. For example,
                            // systolic 120, OPP 90 and FMAP 130 are reset here.
                            if (temp.FMAP > temp.Systole)
                            {
                                temp.Condition = Enum.Condition.BPError;
                                temp.Systole = 0;
                                temp.DiaStole = 84;
                                temp.OPP = 0;
                                temp.FMAP = 0;
                                temp.Hr = 0;
                            }
                            MList.Add(temp);
                            #endregion
                        }
                        command.Data = MList;
                    }
                    break;
                // Format comes from byte 5. From byte 6, the payload is split into big-endian
                // 16-bit values, up to a four-byte marker 15 FE 0A 0D (CBPData) and after it
                // (CalCBP). The second part stops two bytes before the end.
                case Enum.Command.dataRead:
                    Data data = new Data()
                    {
                        Format = (DataFormat)message[5]
                    };
                    int markerIndex = GlobalFunction.SearchArrayByArray(message, new byte[] { 0x15, 0xFE, 0x0A, 0x0D });
                    // A result of -1 means no marker was found, and then no values are added to
                    // either list.
                    if (markerIndex != -1)
                    {
                        //Raw Data
                        for (int i = 6; i < markerIndex; i += 2)
                        {
                            // For example, bytes 0x01 0xF4 give 500.
                            data.CBPData.Add(message[i] * 256 + message[i + 1]);
                        }
                        //Cal Data
                        for (int i = markerIndex + 4; i < message.Length - 2; i += 2)
                        {
                            // The calibrated values start just past the marker's four bytes.
                            data.CalCBP.Add(message[i] * 256 + message[i + 1]);
                        }

                    }

                    command.Data = data;
                    break;
                case Enum.Command.dataClear:
                    //do nothing
                    break;
                case Enum.Command.bluetoothDisconnect:
                    //do nothing
                    break;
                // The serial number is the 20 bytes from 6 to 25, each taken as the char with the
                // same code. NUL bytes become spaces and trailing spaces are trimmed, so "AB"
                // followed by 18 NULs gives "AB", while a NUL inside the text stays a space.
                case Enum.Command.deviceSNRead:
                    //1.17 發送取得長度 & 2.6回傳體脂機序號
                    StringBuilder deviceSNReadSB = new StringBuilder(20);
                    for (int i = 6; i < 6 + 20; i++)
                    {
                        deviceSNReadSB.Append((char)message[i]);
                    }
                    string deviceSNReadResult = deviceSNReadSB.ToString().Replace('\0', ' ').TrimEnd();
                    deviceSNReadSB.Clear();
                    command.Data = deviceSNReadResult;
                    break;
                // Reached only through the byte 5 remap above; nothing is decoded for it.
                case Enum.Command.deviceSNWrite:
                    break;
                // Layout: bytes 5 to 34 user ID, 35 to 37 firmware version, 38 to 40 firmware
                // date, 41 and 42 maximum memory, 43 status bits, 44 battery, 45 and 46 protocol
                // ID, 47 arrhythmia display. The text fields use the same NUL-to-space and
                // trailing trim as the serial number.
                case Enum.Command.userInfoRead:
                    UserInfo userInfo = new UserInfo();
                    StringBuilder UserIDSB = new StringBuilder(30);
                    for (int i = 5; i < 5 + 30; i++)
                    {
                        UserIDSB.Append((char)message[i]);
                    }
                    userInfo.UserID = UserIDSB.ToString().Replace('\0', ' ').TrimEnd();
                    UserIDSB.Clear();
                    StringBuilder FMVersionSB = new StringBuilder(3);
                    for (int i = 35; i < 35 + 3; i++)
                    {
                        FMVersionSB.Append((char)message[i]);
                    }
                    userInfo.FMVersion = FMVersionSB.ToString().Replace('\0', ' ').TrimEnd();

                    // A zero month in byte 39 gives a DateTime whose ticks equal the local UTC
                    // offset, or 0 west of UTC; at UTC+8 that is 0001-01-01 08:00. Otherwise bytes
                    // 38 to 40 are the year offset from 2000, the month and the day.
                    if (message[39] == 0)
                        userInfo.FMDate = new DateTime(Math.Max(0, TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).Ticks));
                    else
                        userInfo.FMDate = new DateTime(2000 + message[38], message[39], message[40]);

                    // Big-endian, so bytes 0x03 0xE8 give 1000.
                    userInfo.MaxMemory = message[41] * 256 + message[42];
                    // Only the low three bits of byte 43 are read: bit 2 is CBP, bit 1 Afib and
                    // bit 0 IHB. For example, 0x05 sets CBP and IHB.
                    BitArray DeviceStatus = new BitArray(new byte[] { message[43] });
                    userInfo.CBP = DeviceStatus[2];
                    userInfo.Afib = DeviceStatus[1];
                    userInfo.IHB = DeviceStatus[0];

                    // Byte 44 holds tenths of a volt, so 33 gives 3.3.
                    userInfo.BatteryVoltage = (float)(message[44] / 10d);
                    // The first two decimal digits of byte 45 become the major and minor parts,
                    // and byte 46 the last part, so 12 and 5 give "V1.2.5". A byte 45 below 10 has
                    // only one digit, so indexing [1] throws IndexOutOfRangeException. A third
                    // digit, as in 123, is dropped.
                    userInfo.ProtocolID = $"V{message[45].ToString()[0]}.{message[45].ToString()[1]}.{message[46]}";
                    userInfo.arrhythmiaDisplay = (arrhythmiaDisplay)message[47];
                    command.Data = userInfo;
                    break;
                case Enum.Command.userIDWrite:
                    break;
                // The settings are big-endian pairs at bytes 5-6, 9-10, 14-15 and 16-17, plus
                // single bytes 11 and 18.
                case Enum.Command.settingRead_BPM:
                    Class.Setting_BPM setting_BPM = new Class.Setting_BPM
                    {
                        AUS_HI_infPressure = message[5] * 256 + message[6],
                        HI_infPressure = message[9] * 256 + message[10],
                        SoftSWSET1 = message[11],
                        RestTime = message[14] * 256 + message[15],
                        IntervalTime = message[16] * 256 + message[17],
                        AutoMeasureNumber = message[18],
                    };
                    command.Data = setting_BPM;
                    break;
                case Enum.Command.settingWrite_BPM:
                    break;
                case Enum.Command.deviceIDWrite:
                    break;
                case Enum.Command.deviceIDRead:
                    DeviceID_and_Info DeviceIDRead = new DeviceID_and_Info();
                    //3.2發送取得長度 & 2.13回傳設備ID
                    StringBuilder DeviceIDSB = new StringBuilder(12);
                    // Each of bytes 6 to 11 becomes two hex digits, padded with a leading zero, so
                    // 0x0A then 0xFF start the ID with "0AFF". The ID is twelve characters in all,
                    // uppercased afterwards.
                    for (int i = 6; i < 6 + 6; i++)
                    {
                        DeviceIDSB.Append(Convert.ToString(message[i], 16).PadLeft(2, '0'));
                    }
                    DeviceIDRead.ID = DeviceIDSB.ToString().ToUpper();
                    DeviceIDRead.ConnectType = (ConnectType)message[12];
                    // Bytes 14, 15 and 16 are a big-endian count. For example, 1, 2 and 3 give
                    // 66051.
                    DeviceIDRead.Mea_times = message[14] * 256 * 256 + message[15] * 256 + message[16];

                    // Five big-endian error counters sit three bytes apart, at 18-19, 21-22,
                    // 24-25, 27-28 and 30-31; the byte after each pair is not read.
                    for (int i = 0; i < 5; i++)
                    {
                        DeviceIDRead.ErrorCount[i] = message[18 + i * 3] * 256 + message[19 + i * 3];
                    }

                    command.Data = DeviceIDRead;
                    break;
                case Enum.Command.timeRead:
                    //1.24發送取得長度 & 2.15回傳量測結果的量測日期及時間
                    DateTime dt;
                    // A NACK code in byte 5 yields 0001-01-01 00:00 UTC. Otherwise bytes 6 to 11
                    // are the year offset from 2000, month, day, hour, minute and second, and an
                    // out-of-range field makes the constructor throw.
                    if (message[5] == (byte)Enum.Command.NACK)
                        dt = new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    else
                        dt = new DateTime(2000 + message[6], message[7], message[8], message[9], message[10], message[11]);

                    command.Data = dt;
                    break;
                case Enum.Command.timeWrite:
                    //do nothing
                    break;
                case Enum.Command.settingRead_BPM_Function:
                    //1.27發送取得長度 & 2.20回傳oscillometric方式量測血壓的設定結果
                    Setting_BPM_Function setting_BPM_Function = new Setting_BPM_Function
                    {
                        Func_Set1 = message[5]
                    };
                    command.Data = setting_BPM_Function;
                    break;
                case Enum.Command.settingWrite_BPM_Function:
                    //do nothing
                    break;
                case Enum.Command.bluetoothnameWrite:
                    //藍芽名稱不需要讀取，因為內容由使用者決定先cache。
                    break;
                case Enum.Command.bluetoothnameRead:
                    //請發送取得長度 & 請回傳藍芽設備名稱
                    StringBuilder sb = new StringBuilder(17);
                    // The Bluetooth name is the 17 bytes from 5 to 21, decoded like the serial
                    // number.
                    for (int i = 5; i < 5 + 17; i++)
                    {
                        sb.Append((char)message[i]);
                    }
                    command.Data = sb.ToString().Replace('\0', ' ').TrimEnd();
                    break;
                case Enum.Command.deviceDecrypt:

                    // An 8-byte frame carries the decrypt value in byte 5; any other length
                    // carries it in byte 12.
                    if (message.Length == 8)
                        command.Data = (Decrypt)message[5];
                    else
                        command.Data = (Decrypt)message[12];

                    break;
                case Enum.Command.StartRemoteMeasurement:

                    // Byte 5 is returned as a DataFormat value; EnterOrExitCalibrationMode below
                    // reads it the same way.
                    command.Data = (DataFormat)message[5];
                    break;
                case Enum.Command.StopRemoteMeasurement:
                    break;
                case Enum.Command.RemoteStatus:
                    // Countdown and TotalMeasurementTime are big-endian pairs at bytes 8-9 and
                    // 10-11; the other fields are the single bytes 5, 6 and 7.
                    Remote_Measurement_Status remote_Measurement_Status = new Remote_Measurement_Status
                    {
                        Status = (Status)message[5],
                        Measurement_Number = message[6],
                        Measurement_Total = message[7],
                        Countdown = message[8] * 256 + message[9],
                        TotalMeasurementTime = message[10] * 256 + message[11],
                    };
                    command.Data = remote_Measurement_Status;
                    break;
                case Enum.Command.MeasurementResults:
                    // Layout: history count at bytes 6-7, current count at 8-9, average flag at
                    // byte 10 and one record at byte 12, laid out as in dataReadALL. A 30-byte
                    // frame (12 header bytes, a 16-byte record and two closing bytes) yields
                    // MData_MeasurementWithFormulaMAP; any other length yields MData_Measurement.
                    int History_Measurement_Times = message[6] * 256 + message[7];
                    // With recordCount fixed at 1, the loop runs exactly once, for the single record
                    // at byte 12.
                    int recordCount = 1;
                    int Current_Measurement_Times = message[8] * 256 + message[9];
                    BitArray yearPart0 = new BitArray(6);
                    BitArray monthPart0 = new BitArray(4);
                    BitArray dayPart0 = new BitArray(5);
                    BitArray hourPart0 = new BitArray(5);
                    BitArray minutePart0 = new BitArray(6);

                    // Index is (12 - 12) / 15 = 0 here, unlike the 1-based index in dataReadALL.
                    for (int i = 12; i < 15 * recordCount + 12; i += 15)
                    {
                        var timeDataTemp = new BitArray(new byte[] { message[i + 4], message[i + 5], message[i + 6], message[i + 7] });
                        #region 累計測量結果部分
                        yearPart0[0] = timeDataTemp[31];
                        yearPart0[1] = timeDataTemp[30];
                        yearPart0[2] = timeDataTemp[7];
                        yearPart0[3] = timeDataTemp[6];
                        yearPart0[4] = timeDataTemp[5];
                        yearPart0[5] = timeDataTemp[4];

                        for (int j = 0; j < 4; j++)
                            monthPart0[j] = timeDataTemp[3 - j];

                        for (int j = 0; j < 5; j++)
                            dayPart0[j] = timeDataTemp[15 - j];

                        for (int j = 0; j < 3; j++)
                            hourPart0[j] = timeDataTemp[10 - j];

                        hourPart0[3] = timeDataTemp[23];
                        hourPart0[4] = timeDataTemp[22];

                        for (int j = 0; j < 6; j++)
                            minutePart0[j] = timeDataTemp[21 - j];
                        int year = 2000 + GlobalFunction.BitArrayToNumeral(yearPart0);
                        int month = GlobalFunction.BitArrayToNumeral(monthPart0);
                        int day = GlobalFunction.BitArrayToNumeral(dayPart0);
                        int hour = GlobalFunction.BitArrayToNumeral(hourPart0);
                        int minute = GlobalFunction.BitArrayToNumeral(minutePart0);
                        DateTime time;
                        if (month == 0)
                            time = new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        else
                            time = new DateTime(year, month, day, hour, minute, 0);

                        // The date is decoded before the length picks the record type, so an
                        // invalid date throws for either variant.
                        if (message.Count() == 30)
                        {

                            MData_MeasurementWithFormulaMAP MeasureResult = new MData_MeasurementWithFormulaMAP
                            {
                                Index = (i - 12) / 15,
                                Condition = (Enum.Condition)message[i],
                                Systole = message[i + 1],
                                DiaStole = message[i + 2],
                                Hr = message[i + 3],
                                Time = time,
                                LowBattery = timeDataTemp[27],
                                Anti_Artifact = timeDataTemp[26],
                                Start_of_a_manual_measurement = timeDataTemp[25],
                                Afib = timeDataTemp[24],
                                OPP = message[i + 8],
                                Mean_CBP_data = message[i + 9] * 256 + message[i + 10],
                                PVR_length = message[i + 11] * 256 + message[i + 12],
                                CSBP = message[i + 13],
                                CPP = message[i + 14],
                                FMAP = message[i + 15],
                                History_Measurement_Times = History_Measurement_Times,
                                Current_Measurement_Times = Current_Measurement_Times,
                                AverageCalculationWhenMeasurement = message[10] == 1,
                                RawData = message
                            };

                            //網口部分异常
                            if (MeasureResult.OPP > MeasureResult.Systole)
                            {
                                // This is the same reset as in dataReadALL; the FMAP check below
                                // fires on its own only when OPP passed.
                                MeasureResult.Condition = Enum.Condition.BPError;
                                MeasureResult.Systole = 0;
                                MeasureResult.DiaStole = 84;
                                MeasureResult.OPP = 0;
                                MeasureResult.FMAP = 0;
                                MeasureResult.Hr = 0;
                            }
                            if (MeasureResult.FMAP > MeasureResult.Systole)
                            {
                                MeasureResult.Condition = Enum.Condition.BPError;
                                MeasureResult.Systole = 0;
                                MeasureResult.DiaStole = 84;
                                MeasureResult.OPP = 0;
                                MeasureResult.FMAP = 0;
                                MeasureResult.Hr = 0;
                            }
                            // 0x68 marks Data as MData_MeasurementWithFormulaMAP; the 15-byte
                            // variant keeps the CMD taken from byte 4.
                            command.CMD = 0x68;
                            command.Data = MeasureResult;
                        }
                        else
                        {
                            MData_Measurement MeasureResult = new MData_Measurement
                            {
                                Index = (i - 12) / 15,
                                Condition = (Enum.Condition)message[i],
                                Systole = message[i + 1],
                                DiaStole = message[i + 2],
                                Hr = message[i + 3],
                                Time = time,
                                LowBattery = timeDataTemp[27],
                                Anti_Artifact = timeDataTemp[26],
                                Start_of_a_manual_measurement = timeDataTemp[25],
                                Afib = timeDataTemp[24],
                                MAP = message[i + 8],
                                Mean_CBP_data = message[i + 9] * 256 + message[i + 10],
                                PVR_length = message[i + 11] * 256 + message[i + 12],
                                CSBP = message[i + 13],
                                CPP = message[i + 14],
                                History_Measurement_Times = History_Measurement_Times,
                                Current_Measurement_Times = Current_Measurement_Times,
                                AverageCalculationWhenMeasurement = message[10] == 1,
                                RawData = message,
                            };
                            // The 15-byte variant has no FMAP, so only MAP is checked against
                            // systolic.
                            if (MeasureResult.MAP > MeasureResult.Systole)
                            {
                                MeasureResult.Condition = Enum.Condition.BPError;
                                MeasureResult.Systole = 0;
                                MeasureResult.DiaStole = 84;
                                MeasureResult.MAP = 0;
                                MeasureResult.Hr = 0;
                            }
                            command.Data = MeasureResult;
                        }


                        #endregion
                    }

                    break;
                case Enum.Command.EnterOrExitCalibrationMode:
                    command.Data = (DataFormat)message[5];
                    break;
                // Pressure is a big-endian whole part in bytes 5 and 6 plus byte 7 as tenths, so
                // 0x00 0x78 0x05 gives 120.5. Each bit of byte 8, from bit 0 up, adds one line to
                // the status text.
                case Enum.Command.SendPressureValue:
                    string statusText = "";
                    statusText += $"\nDevice mode:";
                    // For example, a byte 8 of 0x03 reports calibration mode and pump on, followed
                    // by the cleared-bit lines for bits 2 to 7.
                    if ((message[8] & 0x01) > 0)
                        statusText += "Calibration mode\n";
                    else
                        statusText += "measurement mode\n";
                    statusText += $"Pump state:";
                    if ((message[8] & 0x02) > 0)
                        statusText += "Pump on\n";
                    else
                        statusText += "Pump off\n";

                    // From bit 2 on, the lines carry no label, and bit 7 adds "N/A" either way.
                    if ((message[8] & 0x04) > 0)
                        statusText += $"Valve close\n";
                    else
                        statusText += $"Valve open \n";



                    if ((message[8] & 0x08) > 0)
                        statusText += $"In deflation\n";
                    else
                        statusText += $"N/A\n";

                    if ((message[8] & 0x10) > 0)
                        statusText += $"In CBP measurement\n";
                    else
                        statusText += $"N/A\n";

                    if ((message[8] & 0x20) > 0)
                        statusText += $"In leakage test\n";
                    else
                        statusText += $"normal state\n";

                    if ((message[8] & 0x40) > 0)
                        statusText += $"In deflation test\n";
                    else
                        statusText += $"normal state\n";

                    if ((message[8] & 0x80) > 0)
                        statusText += $"N/A\n";
                    else
                        statusText += $"N/A\n";




                    SendPressureFrequently29 sendPressureFrequently29 = new SendPressureFrequently29
                    {
                        Pressure = message[5] * 256 + message[6] + message[7] / 10d,
                        status = statusText
                    };

                    command.Data = sendPressureFrequently29;
                    break;

                // The reply holds the pump byte (5) and valve byte (6); the text is fixed and does
                // not depend on the frame.
                case Enum.Command.ControlPneumaticsInCalibration:
                    string controlText = "";
                    controlText += $"\nPump Control";
                    controlText += $"\nValve Control";

                    ControlP2B controlP2BValue = new ControlP2B
                    {
                        valve2b = message[6],
                        pump2b = message[5],
                        controlp2bvalue = controlText
                    };

                    command.Data = controlP2BValue;
                    break;

                // This case and the next two each wrap only the single byte 5.
                case Enum.Command.CalibratePressureTransducer:
                    CalPressuretrans2Cvalue CalibratePressureTransducerValue = new CalPressuretrans2Cvalue
                    {
                        reservedbyte = message[5]
                    };

                    command.Data = CalibratePressureTransducerValue;
                    break;

                case Enum.Command.TestProcedureInCalibration:
                    LeakageorDeflation2D Test2DValue = new LeakageorDeflation2D
                    {
                        checkmode2d = message[5]
                    };

                    command.Data = Test2DValue;
                    break;

                case Enum.Command.SoftwareResetForAPIDemo:
                    SoftwareRest2FGETSET Test2FValue = new SoftwareRest2FGETSET
                    {
                        reply2f = message[5]
                    };

                    command.Data = Test2FValue;
                    break;

                // Bytes 6 and 7 fill the two result fields, and bytes 8 to 15 the eight rate
                // fields, one byte each.
                case Enum.Command.SendTestResultsForRateTestInCalibration:
                    Receive_Deflation_TestResult_2E ReceiveresultValue = new Receive_Deflation_TestResult_2E
                    {
                        Array01_Result = message[6],
                        Array02_Result = message[7],
                        Array03_Rate = message[8],
                        Array04_Rate = message[9],
                        Array05_Rate = message[10],
                        Array06_Rate = message[11],
                        Array07_Rate = message[12],
                        Array08_Rate = message[13],
                        Array09_Rate = message[14],
                        Array10_Rate = message[15],
                    };

                    command.Data = ReceiveresultValue;
                    break;


                case Enum.Command.NACK:
                    //do nothing
                    break;
                // These codes have no payload to decode and fall through to default, so Data is
                // not assigned.
                case Enum.Command.ConnectStart:
                case Enum.Command.startMeasure:
                case Enum.Command.systemReset:
                case Enum.Command.Deviceshutdown:
                case Enum.Command.ChangeBaudRate:
                case Enum.Command.SetMode:
                case Enum.Command.bloodPressure_Heart_Measure:
                case Enum.Command.PressureMeasure:
                case Enum.Command.cuffInflation:
                case Enum.Command.cuffDeflation:
                case Enum.Command.LED_Color:
                case Enum.Command.LED_Flash:
                case Enum.Command.LED_Off:
                case Enum.Command.Buzzer_Pause:
                case Enum.Command.Buzzer_Sound:
                case Enum.Command.Cancel_Measurement:
                case Enum.Command.EnableMeasurementResultNotification:
                case Enum.Command.DisableMeasurementResultNotification:
                case Enum.Command.EnterOrExitProductionTestMode:
                case Enum.Command.CalibrationResult:
                case Enum.Command.CalibrationFailure:
                case Enum.Command.CheckPumpandValve:
                case Enum.Command.BPMeasurement:
                case Enum.Command.HeartRateMeasurement:
                case Enum.Command.MeasurementstatusWithOutPressureValue:


                default:
                    //do nothing
                    break;
            }
            // The returned CMD may differ from byte 4, because NACK, deviceSNWrite, 0xAA and 0x68
            // are set above.
            return command;
        }
    }
}
