/*
 * Defines the plain data types passed between the device protocol code and its callers: a settings
 * record whose eight switches pack into one byte, device and user information, measurement
 * records, remote-measurement status, and internal value holders. Measurement records keep raw
 * values in private fields with internal setters. Their getters report 0 when the record's
 * Condition or a sentinel pair marks the reading invalid, while Code builds display codes from the
 * same raw values. ToCommand.settingWrite_BPM serializes Setting_BPM and reads SoftSWSET1 to get
 * the packed switches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ElnoNia.Enum;
namespace ElnoNia.Class
{
    #region Setting_BPM
    /// <summary>
    /// Equality and hashing cover the two pressure values, the packed switch byte and the three
    /// timing values, so two settings with the same eight switches compare equal.
    /// </summary>
    public class Setting_BPM
    {



        /// <summary>
        /// settingWrite_BPM writes this as a high byte then a low byte, so only values 0–65535
        /// reach the device intact.
        /// </summary>
        public int AUS_HI_infPressure
        {
            set; get;
        }
        /// <summary>
        /// Written with the same two-byte split as AUS_HI_infPressure.
        /// </summary>
        public int HI_infPressure
        {
            set; get;
        }


        /// <summary>
        /// Packs the eight SW_ switches into one byte with bit 0 lowest: bit 0 is SW_AUTO_hide
        /// through bit 7 SW_Kpa, where a set bit 6 means AMPM.o12 and a set bit 7 means
        /// PressureUnit.Kpa. For example, setting 0x41 turns on SW_AUTO_hide, selects o12, clears
        /// the other flags and selects Mmgh; reading it back gives 0x41 again.
        /// </summary>
        internal byte SoftSWSET1
        {
            set
            {
                // A BitArray built from a byte array takes bit 0 of the first byte as index 0, so
                // index i matches bit i.
                BitArray bit = new BitArray(new byte[] { value });
                this.SW_AUTO_hide = bit[0];
                this.SW_SEL_silent = bit[1];
                this.SW_AUS_Hide = bit[2];
                this.SW_AVG_no_include_first = bit[3];
                this.SW_CBP = bit[4];
                this.SW_AFib = bit[5];
                this.SW_AMPM = bit[6] ? AMPM.o12 : AMPM.o24;
                this.SW_Kpa = bit[7] ? PressureUnit.Kpa : PressureUnit.Mmgh;
            }
            get
            {
                byte[] b = new byte[1];
                // The bools are listed in the same bit order the setter reads, and CopyTo packs
                // index 0 into the least significant bit, so get and set round-trip.
                new BitArray(new bool[] { SW_AUTO_hide, SW_SEL_silent, SW_AUS_Hide, SW_AVG_no_include_first,
                    SW_CBP,SW_AFib,SW_AMPM== AMPM.o12,SW_Kpa== PressureUnit.Kpa}).CopyTo(b, 0);
                return b[0];
            }
        }
		
        /// <summary>
        /// RestTime and IntervalTime are each written as a high byte then a low byte.
        /// </summary>
        public int RestTime
        {
            set; get;
        }
        public int IntervalTime
        {
            set; get;
        }
        /// <summary>
        /// Written as a single byte, so only its low 8 bits reach the device.
        /// </summary>
        public int AutoMeasureNumber
        {
            set; get;
        }
        /// <summary>
        /// SW[0]	Auto Hide Screen				 
        /// </summary>
        public bool SW_AUTO_hide
        {
            set; get;
        }
        /// <summary>
        /// SW[1]	Select_SilentMode
        /// ND:NoSelect
        /// </summary>
        public bool SW_SEL_silent
        {
            set; get;
        }

        /// <summary>
        /// SW[2]	AusAverage_Hide
        /// </summary>
        public bool SW_AUS_Hide
        {
            set; get;
        }
        /// <summary>
        /// SW[3]	ResultAVG_no_include_first
        /// </summary>
        public bool SW_AVG_no_include_first
        {
            set; get;
        }
        /// <summary>
        /// SW[4]	1:CBP
        /// </summary>
        public bool SW_CBP
        {
            set; get;
        }
        /// <summary>
        /// SW[5]	0:NO	1:Afib
        /// </summary>
        public bool SW_AFib
        {
            set; get;
        }
        /// <summary>
        /// SW[6]	12 / 24 hr
        /// </summary>
        public AMPM SW_AMPM
        {
            set; get;
        }
        /// <summary>
        /// SW[7]	kpa or mmhg
        /// </summary>
        public PressureUnit SW_Kpa
        {
            set; get;
        }




        /// <summary>
        /// Non-Setting_BPM or null objects give false; the nested ifs require all six values to
        /// match, and comparing SoftSWSET1 compares all eight switches at once.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = obj as Setting_BPM;
            if (item == null)
            {
                return false;
            }
            if (item.AUS_HI_infPressure.Equals(this.AUS_HI_infPressure))
                if (item.HI_infPressure.Equals(this.HI_infPressure))
                    if (item.SoftSWSET1.Equals(this.SoftSWSET1))
                        if (item.RestTime.Equals(this.RestTime))
                            if (item.IntervalTime.Equals(this.IntervalTime))
                                if (item.AutoMeasureNumber.Equals(this.AutoMeasureNumber))
                                    return true;
            return false;
        }
        /// <summary>
        /// Combines the same six values Equals compares, so equal settings hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(AUS_HI_infPressure, HI_infPressure, SoftSWSET1, RestTime, IntervalTime, AutoMeasureNumber);
        }
    }
    #endregion

    #region DeviceID_and_Info
    public class DeviceID_and_Info
    {
        public string ID
        {
            set; get;
        }
        public ConnectType ConnectType
        {
            set; get;
        }
        public int Mea_times
        {
            set; get;
        }
        /// <summary>
        /// Starts as five zeros rather than null.
        /// </summary>
        public int[] ErrorCount { set; get; } = new int[5];
    }
    #endregion

    #region Data
    public class Data
    {

        public DataFormat Format { get; set; }
        /// <summary>
        /// CalCBP and CBPData both start as empty lists, not null.
        /// </summary>
        public List<int> CalCBP { get => _CalCBP; set => _CalCBP = value; }
        public List<int> CBPData { get; set; } = new List<int>();

        private List<int> _CalCBP = new List<int>();


    }


    /// <summary>
    /// Base of every measurement record. Setters of the masked values are internal, so only this
    /// assembly fills them. Getters filter by Condition and by the 65535 sentinel pair, while Code
    /// reads the raw fields directly.
    /// </summary>
    public abstract class Base_Data
    {



        public int Index
        {
            set; get;
        }

        public Condition Condition
        {
            set; get;
        }

        public bool AverageCalculationWhenMeasurement { set; get; }

        /// <summary>
        /// Raw value; Code still reads it when the Systole getter reports 0 under BPError.
        /// </summary>
        private int _Systole;
        public int Systole
        {
            internal set
            {
                _Systole = value;
            }
            get
            {
                return Condition == Condition.BPError ? 0 : _Systole;
            }
        }
        private int _DiaStole;
        public int DiaStole
        {
            internal set
            {
                _DiaStole = value;
            }
            get
            {
                return Condition == Condition.BPError ? 0 : _DiaStole;
            }
        }


        private int _Hr;
        /// <summary>
        /// The getter passes 0 and values from 30 to 239 through and returns 0 for anything else,
        /// which Code then reports: raw 25 gives Hr 0 and code "LO", raw 250 gives Hr 0 and "HI".
        /// </summary>
        public int Hr
        {
            internal set
            {
                _Hr = value;
            }
            get
            {
                return _Hr == 0 || (_Hr >= 30 && _Hr < 240) ? _Hr : 0;
            }
        }



        public DateTimeOffset Time
        {
            set; get;
        }




        public bool LowBattery
        {
            set; get;
        }

        public bool Anti_Artifact
        {
            set; get;
        }
        public bool Start_of_a_manual_measurement
        {
            set; get;
        }

        public bool Afib
        {
            set; get;
        }





        /// <summary>
        /// Under BPAndCBP, 65535 in both _mean_CBP_data and _PVR_length marks a failed CBP reading;
        /// this getter, PVR_length and CSBP then return 0 and CBP_Error is true. One sentinel alone
        /// does not trigger this.
        /// </summary>
        private int _mean_CBP_data;
        public int Mean_CBP_data
        {
            internal set
            {
                _mean_CBP_data = value;
            }
            get
            {
                return (Condition == Condition.BPAndCBP && _mean_CBP_data == 65535 && _PVR_length == 65535) ? 0 : _mean_CBP_data;
            }
        }

        private int _PVR_length;
        public int PVR_length
        {
            internal set
            {
                _PVR_length = value;
            }
            get
            {
                return (Condition == Condition.BPAndCBP && _mean_CBP_data == 65535 && _PVR_length == 65535) ? 0 : _PVR_length;
            }
        }

        public bool CBP_Error
        {
            get
            {
                return Condition == Condition.BPAndCBP && _mean_CBP_data == 65535 && _PVR_length == 65535;
            }
        }

        private int _CSBP;
        public int CSBP
        {
            internal set
            {
                _CSBP = value;
            }
            get
            {
                return (Condition == Condition.BPAndCBP && _mean_CBP_data == 65535 && _PVR_length == 65535) ? 0 : _CSBP;
            }
        }
        /// <summary>
        /// Computed on each read, e.g. CSBP 120 and CPP 40 give 80.
        /// </summary>
        public int CDIA => CSBP - CPP;


        public int CPP { get; set; }

        /// <summary>
        /// CBP有效
        /// </summary>
        public bool WithPVPWave => Condition == Condition.BPAndCBP && !CBP_Error;


        /// <summary>
        /// 含有特殊符號
        /// L	Low Battery
        /// LO	Heart rate less than 30 bpm
        /// HI	Heart rate higher than 240 bpm
        /// ER	Mean CBP data or PWV length equal to 65535	
        /// e.g.ER 180
        /// ER F	Systolic is equal to 70
        /// ER T	Diastolic is equal to 84
        /// </summary>
        public List<string> Code
        {
            get
            {
                // A new list is built on each read in fixed order: the low-battery code "4", then
                // at most one Condition code, then at most one heart-rate code.
                List<string> Code = new List<string>();
                if (LowBattery)//L
                    Code.Add("4");

                switch (Condition)
                {
                    case Condition.BPAndCBP:
                        if (_mean_CBP_data == 65535 && _PVR_length == 65535)
                        {
                            // Uses raw _CSBP because the CSBP getter reads 0 in this case; raw 180
                            // gives "ER 180".
                            Code.Add("ER " + _CSBP);
                        }
                        break;
                    case Condition.EmptyBattery:
                        Code.Add("5");
                        break;
                    case Condition.BPError:
                        // Diastole 84 is tested before systole 70, so a record with both yields
                        // only "ER T"; otherwise the raw systole is shown, e.g. "ER 130".
                        if (_DiaStole == 84)
                            Code.Add("ER T");
                        else if (_Systole == 70)
                            Code.Add("ER F");
                        else
                            Code.Add("ER " + _Systole);
                        break;
                }

                // Uses raw _Hr: 1–29 adds "LO", 240 and above adds "HI", and 0 adds nothing.
                if (_Hr != 0 && _Hr < 30)//LO
                {
                    Code.Add("LO");
                }
                if (_Hr >= 240)//HI
                {
                    Code.Add("HI");
                }
                return Code;
            }
        }


    }
    /// <summary>
    /// ElnoNia.SendMessage casts the data of a 0xAA reply to a list of this type.
    /// </summary>
    public class MDataWithFormulaMAP : Base_Data
    {
        public int OPP { set; get; }
        public int FMAP { set; get; }
    }
    public class MData_MeasurementWithFormulaMAP : MDataWithFormulaMAP
    {
        public int History_Measurement_Times
        {
            set; get;
        }
        public int Current_Measurement_Times
        {
            set; get;
        }

        public byte[] RawData { set; get; }
    }
    /// <summary>
    /// SendMessage substitutes an empty list of this type when a dataReadALL request gets an empty
    /// 0xAA reply.
    /// </summary>
    public class MData : Base_Data
    {
        public int MAP
        {
            set; get;
        }
    }
    public class MData_Measurement : MData
    {
        public int History_Measurement_Times
        {
            set; get;
        }
        public int Current_Measurement_Times
        {
            set; get;
        }
        /// <summary>
        /// 原始資料
        /// </summary>
        public byte[] RawData { set; get; }
    }
    #endregion







    /// <summary>
    /// Count is set on its own; nothing here keeps it equal to Datas.Count.
    /// </summary>
    public class AllData
    {

        public int Count { set; get; }
        public List<MData> Datas = new List<MData>();
    }






    #region Remote_Measurement_Status
    /// <summary>
    /// 測量模式下狀態
    /// </summary>
    public class Remote_Measurement_Status
    {
        public Status Status { get; set; }
        public int Measurement_Number
        {
            set; get;
        }
        public int Measurement_Total
        {
            set; get;
        }
        public int Countdown
        {
            set; get;
        }



        public int TotalMeasurementTime
        {
            set; get;
        }


    }

    #endregion




    #region UserInfo
    /// <summary>
    /// api回傳的測量Resolve
    /// </summary>
    public class UserInfo
    {
        public string UserID { set; get; }
        public string FMVersion { set; get; }
        public DateTimeOffset FMDate { set; get; }
        public int MaxMemory { set; get; }
        public bool CBP { get; set; }
        public bool Afib { get; set; }
        public bool IHB { get; set; }
        public float BatteryVoltage { get; set; }
        public string ProtocolID { get; set; }
        public arrhythmiaDisplay arrhythmiaDisplay { get; set; }
    }
	#endregion


	#region SoftwareRest2FGETSET 
	/// <summary>
	/// This and the internal classes below only carry values inside the library and contain no
	/// logic.
	/// </summary>
	internal class SoftwareRest2FGETSET 
    {
        public int reply2f { set; get; }
    }
    #endregion


    #region CalPressuretrans2Cvalue 
    internal class CalPressuretrans2Cvalue
    {
        public int reservedbyte { set; get; }

        public string resversedtip { set; get; }

    }
    #endregion

    #region ControlP2B 
    internal class ControlP2B
    {
        public int valve2b { set; get; }
        public int pump2b { set; get; }
        public string controlp2bvalue { set; get; }
    }
    #endregion

    #region LeakageorDeflation2D 
    internal class LeakageorDeflation2D
    {
        public int checkmode2d { set; get; }
    }
    #endregion

    #region Receive_Leakage_TestResult_2E 
    internal class Receive_Leakage_TestResult_2E
    {
        public int Array01_Leakage_Result { set; get; }
        public int Array02_Leakage_Pressure_Result { set; get; }
        public int Array03_Leakage3_Result { set; get; }
    }
    #endregion

    #region Receive_Deflation_TestResult_2E 
    /// <summary>
    /// Two result values followed by eight rate values, each as a separate property.
    /// </summary>
    internal class Receive_Deflation_TestResult_2E
    {
        public int Array01_Result { set; get; }
        public int Array02_Result { set; get; }

        public int Array03_Rate { set; get; }
        public int Array04_Rate { set; get; }
        public int Array05_Rate { set; get; }
        public int Array06_Rate { set; get; }
        public int Array07_Rate { set; get; }
        public int Array08_Rate { set; get; }
        public int Array09_Rate { set; get; }
        public int Array10_Rate { set; get; }
    }
    #endregion

    #region SendPressureFrequently 
    /// <summary>
    /// The only holder here with a fractional reading, paired with a status string.
    /// </summary>
    internal class SendPressureFrequently29
    {
        public double Pressure { set; get; }
        public string status { set; get; }
    }
    #endregion



}
