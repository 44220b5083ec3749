/*
 * Packs the eight blood pressure monitor function switches into one flag byte and unpacks them
 * again. Reading Func_Set1 packs the current properties into a byte, and writing it sets all eight
 * properties from the byte. Equality and hashing both use that byte, so two settings match when
 * all eight flags match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ElnoNia.Enum;

namespace ElnoNia.Class
{
    /// <summary>
    /// 血壓計功能設定檔
    /// </summary>
    public class Setting_BPM_Function
    {
        public bool Fun_SEL_AFib { get; set; }
        public bool Fun_SEL_CBP_algo { get; set; }
        public Enum.AMPM Fun_SEL_AMPM { get; set; }
        public bool Fun_SEL_CBP_CL { get; set; }
        public bool Fun_SEL_AutoTest { get; set; }
        public bool Fun_SEL_Bluetooth { get; set; }
        public bool Fun_SEL_UnitKpa { get; set; }
        public bool Fun_SEL_RS232 { get; set; }

        /// <summary>
        /// The array order sets each flag's bit, from index 0 as the lowest bit to index 7 as the
        /// highest.
        /// </summary>
        private bool[] Fun_Bits => new bool[]
        {
            Fun_SEL_AFib, Fun_SEL_CBP_algo, Fun_SEL_AMPM == AMPM.o12, Fun_SEL_CBP_CL,
            Fun_SEL_AutoTest, Fun_SEL_Bluetooth, Fun_SEL_UnitKpa, Fun_SEL_RS232
        };

        /// <summary>
        /// The array holds exactly eight values, so they fill one byte; with only AFib and
        /// Bluetooth set, bits 0 and 5 give 0x21 (33).
        /// </summary>
        private byte Convert(bool[] Bits)
        {
            byte[] Fun = new byte[1];
            new BitArray(Bits).CopyTo(Fun, 0);
            return Fun[0];
        }

        private void Rev_Convert(byte value)
        {
            // Bit indexes match the packing order, so unpacking a packed byte restores the same
            // flags.
            var t = new BitArray(new byte[]{ value });
            Fun_SEL_AFib = t[0];
            Fun_SEL_CBP_algo = t[1];
            Fun_SEL_AMPM = (AMPM)(t[2] ? 1 : 0);
            Fun_SEL_CBP_CL = t[3];
            Fun_SEL_AutoTest = t[4];
            Fun_SEL_Bluetooth = t[5];
            Fun_SEL_UnitKpa = t[6];
            Fun_SEL_RS232 = t[7];
        }

        internal byte Func_Set1 { get => Convert(Fun_Bits); set => Rev_Convert(value); }

        public override bool Equals(object obj)
        {
            Setting_BPM_Function item = obj as Setting_BPM_Function;

            if (item == null)
            {
                return false;
            }

            return item.Func_Set1.Equals(Func_Set1);
        }
        public override int GetHashCode()
        {
            return Func_Set1.GetHashCode();
        }
    }
}
