using System;
using System.IO;
using System.IO.Hashing;

namespace FirmwareUtilities.SLICE.FirmwareImageReaderWriter
{
    /// <summary>
    /// This class will write a SLICE file with the following format...
    /// CRC32
    /// SLICE Type
    /// Application version
    /// I00 intel hex text
    /// I11 intel hex text
    /// </summary>
    public class FirmwareWriter
    {
        #region Private Fields
        private string _filename;
        private string _version;
        private string _slicetype;
        private string _i00filename;
        private string _i11filename;
        StreamReader i00Reader;
        StreamReader i11Reader;
        string i00String;
        string i11String;
        byte[] i00Bytes;
        byte[] i11Bytes;
        byte[] versionBytes;
        byte[] sliceTypeBytes;
        StreamWriter outputFileStream;
        #endregion

        #region Public Properties
        /// <summary>
        /// This is the name of the SLICE firmware image we are writing.
        /// </summary>
        public string Filename
        {
            get
            {
                return _filename;
            }

            set
            {
                _filename = value;
                // Setting Filename creates or truncates the output file at once. The writer stays
                // open until WriteFile closes it.
                outputFileStream = new StreamWriter(value);
            }
        }
        /// <summary>
        /// The application version we are writing.
        /// </summary>
        public string Version
        {
            get
            {
                return _version;
            }

            set
            {
                _version = value;
                char[] b =  value.ToCharArray();
                versionBytes = new byte[b.Length];
                for(int i = 0; i < b.Length; i++)
                {
                    // Each char is cast to byte, keeping only its low 8 bits. The CRC input
                    // therefore matches the text only for characters up to U+00FF: 'A' (0x41)
                    // gives 0x41, and U+0141 also gives 0x41.
                    versionBytes[i] = (byte)b[i];
                }
            }
        }
        /// <summary>
        /// The SLICE type we are writing.
        /// </summary>
        public string SLICEType
        {
            get
            {
                return _slicetype;
            }

            set
            {
                _slicetype = value;
                char[] b = value.ToCharArray();
                sliceTypeBytes = new byte[b.Length];
                for (int i = 0; i < b.Length; i++)
                {
                    sliceTypeBytes[i] = (byte)b[i];
                }
            }
        }
        /// <summary>
        /// The lower application Intel HEX file.
        /// </summary>
        public string I00Filename
        {
            get
            {
                return _i00filename;
            }

            set
            {
                _i00filename = value;
                // The whole file is read when the property is set, so later changes to that file
                // are not seen by WriteFile.
                i00Reader = new StreamReader(value);
                i00String = i00Reader.ReadToEnd();
                // The array is sized in characters, one byte per char, so it agrees with the
                // length WriteFile records.
                i00Bytes = new byte[i00String.Length];
                
                char[] b = i00String.ToCharArray();
                for (int i = 0; i < b.Length; i++)
                {
                    i00Bytes[i] = (byte)b[i];
                }
            }
        }
        /// <summary>
        /// The upper application Intel HEX file.
        /// </summary>
        public string I11Filename
        {
            get
            {
                return _i11filename;
            }

            set
            {
                _i11filename = value;
                i11Reader = new StreamReader(value);
                i11String = i11Reader.ReadToEnd();
                i11Bytes = new byte[i11String.Length];
                char[] b = i11String.ToCharArray();
                for (int i = 0; i < b.Length; i++)
                {
                    i11Bytes[i] = (byte)b[i];
                }
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Writes the image in the layout FirmwareReader.ReadFile reads and closes the file.
        /// </summary>
        public void WriteFile()
        {
            // Hash order is type, version, lower, then upper. Any check of the stored value must
            // hash in the same order. Filename, I00Filename and I11Filename must all be set first,
            // since their writer and strings are used below.
            Crc32 crc32 = new Crc32();
            crc32.Append(sliceTypeBytes);
            crc32.Append(versionBytes);
            crc32.Append(i00Bytes);
            crc32.Append(i11Bytes);
            // The unsigned 32-bit value is written as decimal text, which FirmwareReader parses as
            // Int64. Int64 holds any uint, e.g. 4294967295.
            outputFileStream.WriteLine(crc32.GetCurrentHashAsUInt32());
            outputFileStream.WriteLine(_slicetype);
            outputFileStream.WriteLine(_version);
            // The length is counted in characters, matching the count FirmwareReader reads back.
            // The text follows with no line break of its own, so the next length line comes
            // directly after it.
            outputFileStream.WriteLine(i00String.Length);
            outputFileStream.Write(i00String);
            outputFileStream.WriteLine(i11String.Length);
            outputFileStream.Write(i11String);
            // Close flushes the StreamWriter buffer. Without it, the end of the file may never
            // reach disk.
            outputFileStream.Close();
        }
        #endregion
    }
}
