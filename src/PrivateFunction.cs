/*
 * Computes and checks a two-byte additive checksum: the sum of the bytes, high byte first, then
 * low byte. ChecksumOK sums every byte except the last two and compares that sum modulo 65536 with
 * those two bytes read big-endian.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElnoNia
{
    class PrivateFunction
    {
        //Function to caculate checksum
        internal static byte[] GetChecksum(byte[] _byte)
        {
            int sum = _byte.Sum(x => (int)x);
            // For example, bytes that sum to 300 give { 0x01, 0x2C }.
            return new byte[] { (byte)(sum / 256), (byte)(sum % 256) };
        }
        internal static byte[] GetChecksum(List<byte> _byte)
        {
            int sum = _byte.Sum(x => (int)x);
            return new byte[] { (byte)(sum / 256), (byte)(sum % 256) };
        }
        //Function to check is the same of checksum
        internal static bool ChecksumOK(List<byte> byteList)
        {
            int length = byteList.Count();
            if (length < 2)
                return false;

            byte[] Body = new byte[length - 2];
            byteList.CopyTo(0, Body, 0, length - 2);
            int sum = Body.Sum(x => (int)x);

            return sum % 65536 == byteList[length - 2] * 256 + byteList[length - 1];
        }
    }
}
