/*
 * Builds a SLICE image with FirmwareWriter and a TSR2 file by hand from two small Intel HEX texts,
 * then checks that each reader gives back the header fields and both texts unchanged as streams.
 * The TSR2 file is read by two reader types, and the second one is tried both split and unsplit.
 */
using System.IO;
using System.IO.Hashing;
using System.Text;
using FirmwareUtilities.SLICE.FirmwareImageReaderWriter;
using Xunit;
using static FirmwareUtilities.Tests.Images;

namespace FirmwareUtilities.Tests
{
    public class ReaderTests
    {
        /// <summary>
        /// Reads a reader's stream to its end as text.
        /// </summary>
        private static string Text(Stream stream)
        {
            return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void ReadersSplitTheImageFilesTheWriterMakes()
        {
            string i00 = Record(0, 0x0000, Bytes(4, 1)) + Record(1, 0, new byte[0]);
            string i11 = Record(0, 0x0010, Bytes(4, 9)) + Record(1, 0, new byte[0]);
            FirmwareReader sliceReader = new FirmwareReader { Filename = SliceImage(i00, i11) };
            Assert.True(sliceReader.ReadFile());
            // The stored CRC-32 is that of the ASCII bytes of type, version and both HEX texts,
            // joined in that order.
            Assert.Equal(Crc32.HashToUInt32(Encoding.ASCII.GetBytes("SLICE" + "1.2.3" + i00 + i11)), sliceReader.StoredCRC32);
            Assert.Equal("SLICE", sliceReader.SliceType);
            Assert.Equal("1.2.3", sliceReader.Version);
            Assert.Equal(i00, Text(sliceReader.I00StreamReader));
            Assert.Equal(i11, Text(sliceReader.I11StreamReader));

            // Six header lines: the second is read back as AdcType, and the fifth and sixth give
            // the character counts of the two texts that follow.
            string tsr2File = TempFile("1\nADC24\n2.0\n2.1\n" + i00.Length + "\n" + i11.Length + "\n" + i00 + i11);
            TSR2.TSR2FirmwareReader tsr2Reader = new TSR2.TSR2FirmwareReader { Filename = tsr2File };
            Assert.True(tsr2Reader.ReadFile());
            Assert.Equal("ADC24", tsr2Reader.AdcType);
            Assert.Equal(i00, Text(tsr2Reader.IHEXMotherStream));
            Assert.Equal(i11, Text(tsr2Reader.IHEXDaugherStream));

            TSR2FirmwareReader daughterReader = new TSR2FirmwareReader { Filename = tsr2File };
            Assert.True(daughterReader.ReadFile(true));
            Assert.Equal("ADC24", daughterReader.AdcType);
            Assert.Equal(i00, Text(daughterReader.IHEXMotherStream));
            Assert.Equal(i11, Text(daughterReader.IHEXDaugherStream));

            TSR2FirmwareReader wholeReader = new TSR2FirmwareReader { Filename = tsr2File };
            // With false the file is not split: the mother stream gets the whole file, header
            // included, and the daughter stream is empty.
            Assert.True(wholeReader.ReadFile(false));
            Assert.Equal(File.ReadAllText(tsr2File), Text(wholeReader.IHEXMotherStream));
            Assert.Equal("", Text(wholeReader.IHEXDaugherStream));
        }
    }
}
