/*
 * Programs a unit by sending the firmware file's raw bytes in consecutive fixed-size blocks,
 * without parsing any Intel HEX records. First the file is read through the reader in header-free
 * mode, the unit's block size is queried and a begin command is sent. The whole file is then read
 * again into memory and cut into blocks whose addresses count up from zero. Each block carries a
 * checksum that runs across all blocks, and a block that throws or fails ends the update with
 * false. No finish or reboot command is sent here.
 */
using System;
using RALMEDEX.DASLib.Communication;
using System.IO;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.Utilities;
using RALMEDEX.DASLib.Service;

using FirmwareUtilities.SLICE.FirmwareImageReaderWriter;


namespace FirmwareUtilities.SLICE.FirmwareImageReaderWriter
{
    public class UpdateSLICE6
    {
        /// <summary>
        /// This static lock is shared by every call in the process, and it serialises only the file
        /// read below, not the transfer.
        /// </summary>
        private static object MyLock = new object();

        #region Public Methods


        /// <summary>
        /// For SLICE6 with daughter and SLICE6 Air units.
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="firmwareImageFilename"></param>
        /// <param name="showError"></param>
        /// <param name="updateProgress"></param>
        /// <returns></returns>
        public static bool UpdateFirmware(ICommunication comm, string firmwareImageFilename, Action<string> showError, Action<int> updateProgress)
        {
            return UpdateFirmware(comm, firmwareImageFilename, showError, updateProgress, null, null);
        }

        /// <summary>
        /// For SLICE6 with daughter and SLICE6 Air units.
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="firmwareImageFilename"></param>
        /// <param name="showError"></param>
        /// <param name="updateProgress"></param>
        /// <returns></returns>
        public static bool UpdateFirmware(ICommunication comm, string firmwareImageFilename, Action<string> showError, Action<int> updateProgress, FirmwareUpdate.ShowErrorDelegate showErrorEx, FirmwareUpdate.UpdateProgressDelegate updateProgressEx)
        {
            // Never reset, so each block's checksum covers every block sent before it.
            ushort crc16 = 0xFFFF;

            TSR2FirmwareReader firmwareImage = new TSR2FirmwareReader();
            firmwareImage.Filename = firmwareImageFilename;
            // False selects the header-free layout, in which the whole file is one image. The
            // bytes actually sent are read from the file again below.
            if (!firmwareImage.ReadFile(false))
            {
                FirmwareUpdate.ShowError(comm, showError, showErrorEx, FirmwareUpdate.ERROR_UNABLE_TO_READ_FW_IMAGE_FILE);
                return false;
            }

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

            // One buffer is reused for every block. The address starts at zero and grows by
            // BlockSize per block.
            byte[] block = new byte[BlockSize];
            int blockBaseAddress = 0;


            // Section that reads in entire file for speed
            FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, 0);
            byte[] ihexTextFile = null;
            lock (MyLock)
            {
                ihexTextFile = System.IO.File.ReadAllBytes(firmwareImageFilename);
            }

            using (MemoryStream stream = new MemoryStream(ihexTextFile))
            {
                using (BinaryReader fileReader = new BinaryReader(stream))
                {
                    int imageNumber = 0;

                    // Process one block per iteration
                    while (fileReader.BaseStream.Position < fileReader.BaseStream.Length)
                    {
                        // Cleared first so that the last short block is zero-padded. For example,
                        // a 1000-byte file with BlockSize 256 goes as four blocks, and the last
                        // holds 232 file bytes followed by 24 zeros.
                        Array.Clear(block, 0, block.Length);
                        fileReader.Read(block, 0, BlockSize);
                        ProgramFirmwareUpdateBlock progBlock = new ProgramFirmwareUpdateBlock(comm)
                        {
                            BlockBaseAddress = (uint)blockBaseAddress,
                            Data = block
                        };
                        if (1 == imageNumber)
                        {
                            progBlock.Upper = true;
                        }
                        // The full padded block enters the checksum, matching the bytes sent as
                        // Data.
                        for (int index = 0; index < block.Length; index++)
                        {
                            crc16 = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep(block[index], crc16);
                        }
                        progBlock.BlockCRC16 = crc16;

                        try
                        {
                            progBlock.SyncExecute();
                        }
                        catch (Exception err)
                        {
                            // The status is checked after the exception. A block checksum error is
                            // reported as a likely wrong firmware selection, and any other failure
                            // is reported with the exception text and stack trace.
                            if (progBlock.ResponseStatus == CommandPacketBase.CommandStatus.BlockCheckSumError)
                            {
                                FirmwareUpdate.ShowError(comm, showError, showErrorEx, "Please confirm firmware version selection for this device is correct." + Environment.NewLine + "Error updating firmware");
                            }
                            else
                            {
                                FirmwareUpdate.ShowError(comm, showError, showErrorEx, "Firmware Update Error: " + err.Message + Environment.NewLine + err.StackTrace + Environment.NewLine + "Error updating firmware");
                            }
                            return false;
                        }

                        if (progBlock.ResponseStatus != CommandPacketBase.CommandStatus.Success)
                        {
                            FirmwareUpdate.ShowError(comm, showError, showErrorEx, "Firmware Update Error: " + progBlock.StatusString + Environment.NewLine + "Block address: 0x" + blockBaseAddress.ToString("X8") + Environment.NewLine + "Image: " + (imageNumber == 0 ? "lower" : "upper") + Environment.NewLine + "Error updating firmware");
                            return false;
                        }

                        blockBaseAddress += BlockSize;
                        // Progress is the share of file bytes read so far. For example, 768 of
                        // 1000 gives 76.8, which rounds to 77.
                        double percent = 100.0d * ((double)fileReader.BaseStream.Position / (double)fileReader.BaseStream.Length);
                        FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, Convert.ToInt32(percent));
                    }
                    fileReader.Close();
                    FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, 100);
                }
            }
            return true;
        }

        #endregion
    } // end class UpdateSLICE6
} // end namespace FirmwareUtilities.SLICE.FirmwareImageReaderWriter
