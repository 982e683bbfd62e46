/*
 * Reads a firmware file into two character blocks exposed as in-memory streams, with a flag that
 * chooses between two layouts. With the flag false the file has no header: the first block is
 * sized to the file's byte length and the second stays empty. With the flag true, a six-line
 * header gives AdcType on its second line and the two block lengths on its fifth and sixth lines.
 * The two blocks are then read back to back. ReadFile must run before the stream properties are
 * used.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Command;

using RALMEDEX.DASLib.Service;
using RALMEDEX.Utilities;


namespace FirmwareUtilities.SLICE.FirmwareImageReaderWriter
{
    public class TSR2FirmwareReader
    {
        private const int offsetCRC32 = 0;
        private const int offsetDeviceType = 1;
        private const int offsetVersionMother = 2;
        private const int offsetVersionDaughter = 3;
        private const int offsetLengthMother = 4;
        private const int offsetLengthDaughter = 5;
        private const int offsetImageMother = 6;
        private int offsetImageDaughter = 0;
        public string AdcType;

        /// <summary>
        /// The fully qualified filename to read image from.
        /// </summary>
        public string Filename
        {
            get;
            set;
        }
        public Stream IHEXMotherStream
        {
            get
            {
                return new MemoryStream(Encoding.Default.GetBytes(_ihexstringMother));
            }
        }
        public Stream IHEXDaugherStream
        {
            get
            {
                return new MemoryStream(Encoding.Default.GetBytes(_ihexstringDaughter));
            }
        }
        private ushort crc16;
        private string _ihexstringMother;
        private string _ihexstringDaughter;

        /// <summary>
        /// Main constructor.
        /// </summary>
        public TSR2FirmwareReader()
        {
        }

        /// <summary>
        /// Parses the image file and returns true if valid.
        /// </summary>
        /// <returns></returns>
        public bool ReadFile(bool daughterBoardPresent)
        {
            // In the header-free case the file's byte length serves as the character count to
            // read. With one byte per character, this covers exactly the whole file.
            int Mother_i00Length = (int)(new FileInfo(Filename).Length);
            int dlength = 0;
            char[] Daughter_i00CharArray = new char[dlength];

            char[] Mother_i00CharArray = new char[Mother_i00Length];

            using StreamReader streamReader = new StreamReader(this.Filename);
            string s = string.Empty;


            // Only when this flag is set is a header parsed. Otherwise reading starts at the first
            // character of the file.
            if (daughterBoardPresent)
            {
                int i = 0;
                // The counter i spans both loops. Lines one and two are read here, and AdcType
                // takes the second. Lines three to five follow, leaving the first length in s, and
                // the next line gives the second length.
                for (; i <= 1; i++)
                    s = streamReader.ReadLine();
                AdcType = s;
                for (; i <= 4; i++)
                    s = streamReader.ReadLine();
                Mother_i00Length = Int32.Parse(s);
                Mother_i00CharArray = new char[Mother_i00Length];
                s = streamReader.ReadLine();
                dlength = Int32.Parse(s);
                Daughter_i00CharArray = new char[dlength];

            }
            // With the flag false, dlength is still zero, so this second ReadBlock reads nothing
            // and the second stream is empty.
            streamReader.ReadBlock(Mother_i00CharArray, 0, Mother_i00Length);
            streamReader.ReadBlock(Daughter_i00CharArray, 0, dlength);

            StringBuilder Mother_i00StringBuilder = new StringBuilder();
            Mother_i00StringBuilder.Append(Mother_i00CharArray);
            _ihexstringMother = Mother_i00StringBuilder.ToString();
            StringBuilder Daughter_i00StringBuilder = new StringBuilder();
            Daughter_i00StringBuilder.Append(Daughter_i00CharArray);
            _ihexstringDaughter = Daughter_i00StringBuilder.ToString();
            streamReader.Close();
            //verify the file
            return Verify();
        }

        /// <summary>
        /// For now just returns true always.
        /// </summary>
        /// <returns></returns>
        private Boolean Verify()
        {
            return true;
        }
    }
}
