using System;
using System.Linq;
using System.Text;
using System.IO;

namespace FirmwareUtilities.SLICE.FirmwareImageReaderWriter
{
    /// <summary>
    /// Reads the layout FirmwareWriter produces. Each of CRC32, SLICE type and version is on its
    /// own line, followed by the lower length line and text, then the upper length line and text.
    /// </summary>
    public class FirmwareReader
    {
        /// <summary>
        /// The fully qualified filename to read image from.
        /// </summary>
        public string Filename
        {
            get;
            set;
        }

        /// <summary>
        /// Returns a stream for the lower image.
        /// </summary>
        public Stream I00StreamReader
        {
            get
            {
                // Each call builds a new stream from the stored text, so callers can read and
                // dispose it independently. Before ReadFile has run, the string is null and
                // GetBytes throws.
                return new MemoryStream(Encoding.Default.GetBytes(_i00string));
            }
        }

        /// <summary>
        /// Returns a stream for the upper image.
        /// </summary>
        public Stream I11StreamReader
        {
            get
            {
                return new MemoryStream(Encoding.Default.GetBytes(_i11string));
            }
        }

        private string _i00string;
        private string _i11string;

        private long _storedCRC32;

        /// <summary>
        /// The stored CRC32 of the image.
        /// </summary>
        public long StoredCRC32
        {
            get
            {
                return _storedCRC32;
            }
        }

        private string _slicetype;
        /// <summary>
        /// Get type of SLICE.
        /// </summary>
        public string SliceType
        {
            get
            {
                return _slicetype;
            }
        }

        private string _versiontype;

        /// <summary>
        /// Gets the version.
        /// </summary>
        public string Version
        {
            get
            {
                return _versiontype;
            }
        }

        private int _i00filelength;

        public int i00FileLength
        {
            get
            {
                return _i00filelength;
            }
        }

        /// <summary>
        /// Main constructor.
        /// </summary>
        public FirmwareReader()
        {
        }

        /// <summary>
        /// Parses the image file and returns true if valid.
        /// </summary>
        /// <returns></returns>
        public bool ReadFile()
        {
            //read the file
            using StreamReader streamReader = new StreamReader(this.Filename);
            string s = streamReader.ReadLine();
            // A missing line gives null and a non-numeric one fails to parse. Either way the
            // exception propagates rather than producing false.
            _storedCRC32 = Int64.Parse(s);
            _slicetype = streamReader.ReadLine();
            _versiontype = streamReader.ReadLine();
            s = streamReader.ReadLine();
            _i00filelength = Int32.Parse(s);
            char[] i00CharArray = new char[this._i00filelength];
            // Exactly the stated number of characters is taken. The lower text has no separator of
            // its own, so the next ReadLine must begin right where this count ends.
            streamReader.Read(i00CharArray, 0, _i00filelength);
            StringBuilder i00StringBuilder = new StringBuilder();
            i00StringBuilder.Append(i00CharArray);
            _i00string = i00StringBuilder.ToString();
            // The upper length line is read from the point where the lower character count ended.
            s = streamReader.ReadLine();
            int i11filelength = Int32.Parse(s);
            char[] i11CharArray = new char[i11filelength];
            streamReader.Read(i11CharArray, 0, i11filelength);
            i00StringBuilder = new StringBuilder();
            i00StringBuilder.Append(i11CharArray);
            _i11string = i00StringBuilder.ToString();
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
