/*
 * Computes a CRC-16 over the first length bytes of data: each byte is XORed into the low byte of
 * the register, which is then shifted right eight times, and 0xA001 is XORed in whenever the bit
 * shifted out was 1.
 */
using System;

namespace PrineVan
{
    /// <summary>
    /// CRC-16/MODBUS: polynomial 0xA001 (reflected 0x8005), initial value 0xFFFF.
    /// </summary>
    public static class CRC_Modbus16
    {
        public static UInt16 CRC_GetModbus16(byte[] data, int length)
        {
            UInt16 crc = 0xFFFF;
            // Only the first length bytes are read, so length may be less than data.Length but not
            // more, or the indexing throws.
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (UInt16)((crc >> 1) ^ 0xA001) : (UInt16)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
