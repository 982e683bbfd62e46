// Stand-in for the recorder communication library: no unit is reached.
namespace RALMEDEX.DASLib.Utility
{
    public static class Utility
    {
        /// <summary>
        /// One byte step of CRC-16/CCITT (polynomial 0x1021, high bit first).
        /// </summary>
        public static ushort Math_DoCRCCCITTStep(ushort data, ushort crc)
        {
            crc ^= (ushort)(data << 8);
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
