using System;
using System.IO;
using System.Linq;
using FirmwareUtilities.SLICE.FirmwareImageReaderWriter;

namespace FirmwareUtilities.Tests
{
    /// <summary>
    /// Builds the small image files the tests update with.
    /// </summary>
    static class Images
    {
        /// <summary>
        /// One Intel HEX record line, with its checksum.
        /// </summary>
        public static string Record(int type, int address, byte[] data)
        {
            byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            int sum = bytes.Sum(b => b);
            return ":" + Convert.ToHexString(bytes) + ((-sum) & 0xFF).ToString("X2") + "\n";
        }

        /// <summary>
        /// count bytes counting up from first.
        /// </summary>
        public static byte[] Bytes(int count, int first)
        {
            return Enumerable.Range(first, count).Select(i => (byte)i).ToArray();
        }

        public static string TempFile(string text)
        {
            string filename = Path.GetTempFileName();
            File.WriteAllText(filename, text);
            return filename;
        }

        /// <summary>
        /// A SLICE image of type "SLICE", version "1.2.3", written by FirmwareWriter.
        /// </summary>
        public static string SliceImage(string i00, string i11)
        {
            string filename = TempFile("");
            FirmwareWriter writer = new FirmwareWriter { Filename = filename, SLICEType = "SLICE", Version = "1.2.3", I00Filename = TempFile(i00), I11Filename = TempFile(i11) };
            writer.WriteFile();
            return filename;
        }
    }
}
