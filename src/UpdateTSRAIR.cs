/*
 * Programs two images by streaming their raw text bytes in small chunks instead of parsing Intel
 * HEX records. The reader, in header-free mode, supplies both streams. After the block size query
 * and the begin command, the first image goes to addresses counting up from LOWER_UPDATE_ADDRESS
 * and is closed by a finish command carrying its checksum. The second image then goes from
 * UPPER_UPDATE_ADDRESS and gets its own finish command. Each image has its own checksum and its
 * own half of the progress range, and exceptions from either finish command are ignored.
 */
using System;
using System.IO;

using RALMEDEX.DASLib.Communication;

using RALMEDEX.DASLib.Command;
using RALMEDEX.Utilities;

using RALMEDEX.DASLib.Service;

using RALMEDEX.DASLib.Command.SLICE;

namespace FirmwareUtilities.SLICE.FirmwareImageReaderWriter
{
    public class UpdateTSRAIR
    {
        /// <summary>
        /// Starting addresses for the two images. Each one advances by the number of bytes sent.
        /// </summary>
        static public uint LOWER_UPDATE_ADDRESS = 0x8000000;
        static public uint UPPER_UPDATE_ADDRESS = 0x8100000;
        static public uint LOWER_PARAMS_ADDR = 0x8200000;
        static public uint UPPER_PARAMS_ADDR = 0x8300000;
        /// <summary>
        /// This limits each chunk: a packet carries at most MAX_BUFFER_SIZE - 5 = 59 file bytes.
        /// </summary>
        static public uint MAX_BUFFER_SIZE = 64;

        #region Public Methods

        public static bool UpdateFirmware(ICommunication comm, string firmwareImageFilename, Action<string> showError, Action<int> updateProgress)
        {
            return UpdateFirmware(comm, firmwareImageFilename, showError, updateProgress, null, null);
        }

        public static bool UpdateFirmware(ICommunication comm, string firmwareImageFilename, Action<string> showError, Action<int> updateProgress, FirmwareUpdate.ShowErrorDelegate showErrorEx, FirmwareUpdate.UpdateProgressDelegate updateProgressEx)
        {
            // Parse the image file
            TSR2FirmwareReader firmwareImage = new TSR2FirmwareReader();
            firmwareImage.Filename = firmwareImageFilename;
            // False treats the whole file as the first image and leaves the second stream empty.
            if (!firmwareImage.ReadFile(false))
            {
                FirmwareUpdate.ShowError(comm, showError, showErrorEx, FirmwareUpdate.ERROR_UNABLE_TO_READ_FW_IMAGE_FILE);
                return false;
            }

            StreamReader Mother_i00srd = new StreamReader(firmwareImage.IHEXMotherStream);

            // Get the block size for this unit...
            QueryFirmwareUpdateBlockSize query = new QueryFirmwareUpdateBlockSize(comm);
            query.SyncExecute();
            if (query.ResponseStatus != CommandPacketBase.CommandStatus.Success)
            {
                FirmwareUpdate.ShowError(comm, showError, showErrorEx, FirmwareUpdate.ERROR_UNABLE_TO_READ_BLOCK_SIZE);
                return false;
            }

            ushort BlockSize = (ushort)query.BlockSize;

            // Start the firmware update
            BeginFirmwareUpdate begin = new BeginFirmwareUpdate(comm);
            begin.SyncExecute();			// don't check return value since this is executed on some recorders that don't support it

            uint lowerAddress = LOWER_UPDATE_ADDRESS;
            uint upperAddress = UPPER_UPDATE_ADDRESS;

            long Mother_fileLength = Mother_i00srd.BaseStream.Length;
            long Mother_fileRemaining = Mother_fileLength;

            // Data is always this whole 64-byte buffer. Only the first readCount bytes come from
            // the current read, and only those enter the checksum.
            byte[] Mother_fileBuffer = new byte[MAX_BUFFER_SIZE];
            long Mother_readCount;


            // Runs across every chunk of the first image and is sent again as the finish command's
            // image checksum.
            ushort Mother_crc = 0xFFFF;

            // Send firmware image as multiple packets
            do
            {
                // Reads up to 59 bytes, or fewer for the last chunk. For example, 130 bytes go as
                // 59, 59 and 12.
                Mother_readCount = Mother_i00srd.BaseStream.Read(Mother_fileBuffer, 0, (Mother_fileRemaining > (int)(MAX_BUFFER_SIZE - 5) ? (int)(MAX_BUFFER_SIZE - 5) : (int)Mother_fileRemaining));

                // A zero-byte read, as from an empty stream, ends the loop before any packet is
                // built.
                if (Mother_readCount < 1)
                    break;

                var programFile = new ProgramFirmwareUpdateBlock(comm)
                {
                    BlockBaseAddress = lowerAddress,
                    Data = Mother_fileBuffer,
                };

                for (int i = 0; i < Mother_readCount; i++)
                    Mother_crc = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep(Mother_fileBuffer[i], Mother_crc);

                programFile.BlockCRC16 = Mother_crc;
                try
                {
                    programFile.SyncExecute();
                }
                catch (Exception err)
                {
                    // The status is checked after the exception. A block checksum error is
                    // reported as a likely wrong firmware selection, and any other failure is
                    // reported with the exception text and stack trace.
                    if (programFile.ResponseStatus == CommandPacketBase.CommandStatus.BlockCheckSumError)
                    {
                        FirmwareUpdate.ShowError(comm, showError, showErrorEx, "Please confirm firmware version selection for this device is correct." + Environment.NewLine + "Error updating firmware");
                    }
                    else
                    {
                        FirmwareUpdate.ShowError(comm, showError, showErrorEx, "Firmware Update Error: " + err.Message + Environment.NewLine + err.StackTrace + Environment.NewLine + "Error updating firmware");
                    }
                    return false;
                }

                if (programFile.ResponseStatus != CommandPacketBase.CommandStatus.Success)
                {
                    FirmwareUpdate.ShowError(comm, showError, showErrorEx, "Firmware Update Error: " + programFile.StatusString + Environment.NewLine + "Block address: 0x" + lowerAddress.ToString("X8") + Environment.NewLine + "Error updating firmware");
                    return false;
                }

                Mother_fileRemaining -= Mother_readCount;
                // The address advances by the bytes actually read, so the chunks land back to
                // back.
                lowerAddress += (uint)Mother_readCount;
                // The first image maps to the range 0 to 50. For example, position 65 of 130 gives
                // 25.
                double progress = 50.0d * ((double)Mother_i00srd.BaseStream.Position / (double)Mother_i00srd.BaseStream.Length);
                FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, Convert.ToInt32(progress));

            } while (Mother_fileRemaining != 0);

            try
            {
                FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, 50);
                // Any exception from this finish is swallowed, so the second image is still sent
                // afterwards.
                FinishFirmwareUpdate finish = new FinishFirmwareUpdate(comm, 50)
                {
                    ImageCRC16 = Mother_crc
                };
                finish.SyncExecute(50000);
            }
            catch (Exception ex)
            {
                //Ignore 
            }


            StreamReader Daughter_i00srd = new StreamReader(firmwareImage.IHEXDaugherStream);
            long Daughter_fileLength = Daughter_i00srd.BaseStream.Length;
            long Daughter_fileRemaining = Daughter_fileLength;
            byte[] Daughter_fileBuffer = new byte[MAX_BUFFER_SIZE];
            long Daughter_readCount;
            // The second image gets a fresh checksum, independent of the first.
            ushort Daughter_crc = 0xFFFF;


            // Send firmware image as multiple packets
            do
            {
                // Same chunking for the second image. After the header-free read this stream is
                // empty, so the first read returns 0 and the loop sends nothing.
                Daughter_readCount = Daughter_i00srd.BaseStream.Read(Daughter_fileBuffer, 0, (Daughter_fileRemaining > (int)(MAX_BUFFER_SIZE - 5) ? (int)(MAX_BUFFER_SIZE - 5) : (int)Daughter_fileRemaining));

                if (Daughter_readCount < 1)
                    break;

                var programFile = new ProgramFirmwareUpdateBlock(comm)
                {
                    BlockBaseAddress = upperAddress,
                    Data = Daughter_fileBuffer,
                };

                for (int i = 0; i < Daughter_readCount; i++)
                    Daughter_crc = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep(Daughter_fileBuffer[i], Daughter_crc);

                programFile.BlockCRC16 = Daughter_crc;
                try
                {
                    programFile.SyncExecute();
                }
                catch (Exception err)
                {
                    if (programFile.ResponseStatus == CommandPacketBase.CommandStatus.BlockCheckSumError)
                    {
                        FirmwareUpdate.ShowError(comm, showError, showErrorEx, "Please confirm firmware version selection for this device is correct." + Environment.NewLine + "Error updating firmware");
                    }
                    else
                    {
                        FirmwareUpdate.ShowError(comm, showError, showErrorEx, "Firmware Update Error: " + err.Message + Environment.NewLine + err.StackTrace + Environment.NewLine + "Error updating firmware");
                    }
                    return false;
                }

                if (programFile.ResponseStatus != CommandPacketBase.CommandStatus.Success)
                {
                    FirmwareUpdate.ShowError(comm, showError, showErrorEx, "Firmware Update Error: " + programFile.StatusString + Environment.NewLine + "Block address: 0x" + upperAddress.ToString("X8") + Environment.NewLine + "Error updating firmware");
                    return false;
                }

                Daughter_fileRemaining -= Daughter_readCount;
                upperAddress += (uint)Daughter_readCount;
                // The second image maps to the range 50 to 100. For example, half of its stream
                // read gives 75.
                double progress = 50.0d + (50.0d * ((double)Daughter_i00srd.BaseStream.Position / (double)Daughter_i00srd.BaseStream.Length));
                FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, Convert.ToInt32(progress));

            } while (Daughter_fileRemaining != 0);

            try
            {
                FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, 100);
                // This finish is sent without an image checksum. Its exceptions are ignored, and
                // true is returned whatever happens.
                FinishFirmwareUpdate finish = new FinishFirmwareUpdate(comm, 1000);
                finish.SyncExecute(50000);
            }
            catch (Exception ex)
            {
                //Ignore since we know the unit will not respond on newer version
            }

            return true;
        }

        #endregion
    } // end class UpdateTSRAIR
} // end namespace FirmwareUtilities.SLICE.FirmwareImageReaderWriter
