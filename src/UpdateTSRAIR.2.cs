using System;
using DTS.DASLib.Command;
using DTS.DASLib.Command.SLICE;
using DTS.DASLib.Communication;
using DTS.DASLib.Firmware;
using DTS.DASLib.Utility;
using System.IO;

namespace FirmwareUtilities.SLICE.FirmwareImageReaderWriter
{
    public class UpdateTSRAIR
    {
        public static bool UpdateFirmware(ICommunication comm, string firmwareImageFilename, Action<string> showError, Action<int> updateProgress)
        {
            return UpdateFirmware(comm, firmwareImageFilename, showError, updateProgress, null, null);
        }

        /// <summary>
        /// Reads the image, asks the unit for its block size, starts the update, sends the file
        /// block by block with a running CRC, then finishes. Returns false only if the image can't
        /// be read, the block-size query fails or a block is rejected.
        /// </summary>
        public static bool UpdateFirmware(ICommunication comm, string firmwareImageFilename, Action<string> showError, Action<int> updateProgress, FirmwareUpdate.ShowErrorDelegate showErrorEx, FirmwareUpdate.UpdateProgressDelegate updateProgressEx)
        {
            // The CRC starts at 0xffff and is never reset between blocks, so each block's CRC
            // covers every byte sent so far, not just that block.
            ushort calcCRC16 = 0xffff;
            TSR2FirmwareReader firmwareReader = new TSR2FirmwareReader();
            firmwareReader.Filename = firmwareImageFilename;
            // The image must parse before the unit is contacted, so a bad file never starts an
            // update.
            if (!firmwareReader.ReadFile(false))
            {
                FirmwareUpdate.ShowError(comm, showError, showErrorEx, "Unable to read firmware update image.Firmware UpdateError");
                return false;
            }
            //determinine the max block size for the update
            QueryFirmwareUpdateBlockSize queryFirmwareUpdateBlockSize = new QueryFirmwareUpdateBlockSize(comm);
            queryFirmwareUpdateBlockSize.SyncExecute();
            //check teh response and handle it
            if (queryFirmwareUpdateBlockSize.ResponseStatus != CommandPacketBase.CommandStatus.Success)
            {
                FirmwareUpdate.ShowError(comm, showError, showErrorEx, "Unable to query unit's update block size. Firmware UpdateError");
                return false;
            }
            // This one value sets both the buffer length and how far the address moves per block.
            UInt16 blockSize = queryFirmwareUpdateBlockSize.BlockSize;
            int mlines = (int)firmwareReader.IHEXMotherStream.Length / 43;
            BeginFirmwareUpdate beginFirmwareUpdate = new BeginFirmwareUpdate(comm);
            // Begin is sent after the block size is known and before any block. Its response
            // status is not checked.
            beginFirmwareUpdate.SyncExecute();
            byte[] dataBlock = new byte[blockSize];
            int blockAddress = 0;
            FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, 0);
            using (BinaryReader reader = new BinaryReader(File.Open(firmwareImageFilename, FileMode.Open)))
            {
                int imageIdx = 0;
                // do update here
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    // Read advances the stream position, which drives both the loop end and the
                    // progress figure.
                    reader.Read(dataBlock, 0, blockSize);
                    ProgramFirmwareUpdateBlock programFirmwareUpdateBlock = new ProgramFirmwareUpdateBlock(comm);
                    programFirmwareUpdateBlock.BlockBaseAddress = (UInt32)blockAddress;
                    programFirmwareUpdateBlock.Data = dataBlock;
                    if (imageIdx == 1)
                    {
                        programFirmwareUpdateBlock.Upper = true;
                    }
                    // do CRC stuff here
                    for (int block16Crc = 0; block16Crc < dataBlock.Length; block16Crc++)
                    {
                        // The CRC runs over the whole buffer, i.e. all blockSize bytes.
                        calcCRC16 = Utility.Math_DoCRCCCITTStep((UInt16)dataBlock[block16Crc], calcCRC16);
                    }
                    // Calc CRC here to check for valid data...
                    programFirmwareUpdateBlock.BlockCRC16 = calcCRC16;

                    programFirmwareUpdateBlock.SyncExecute();

                    if (programFirmwareUpdateBlock.ResponseStatus != CommandPacketBase.CommandStatus.Success)
                    {
                        FirmwareUpdate.ShowError(comm, showError, showErrorEx,
                            "Firmware Update Error: " + programFirmwareUpdateBlock.StatusString + Environment.NewLine +
                            "Block address: 0x" + blockAddress.ToString("X8") + Environment.NewLine +
                            "Image: " + (imageIdx == 0 ? "lower" : "upper") + Environment.NewLine +
                            "Error updating firmware"
                            );
                        return false;
                    }
                    // Both counters step by blockSize; with 256 the addresses go 0, 256, 512, and
                    // so on.
                    imageIdx += blockSize;
                    blockAddress += blockSize;

                    // For example, position 1024 of 4096 gives 25 percent.
                    double progress = 100 * ((double)reader.BaseStream.Position / (double)reader.BaseStream.Length);
                    FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, Convert.ToInt32(progress));
                }
                reader.Close();
            }
            //now, finish the firmware update, we will get an exception if the update fails for any reason.

            FinishFirmwareUpdate finishFirmwareUpdate = new FinishFirmwareUpdate(comm);
            // If finishing throws, progress still reaches 100 and the message goes to the error
            // callbacks, but the method still returns true.
            try
            {
                finishFirmwareUpdate.SyncExecute();
                FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, 100);
            }
            catch (Exception ex)
            {
                FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, 100);
                FirmwareUpdate.ShowError(comm, showError, showErrorEx, ex.Message);
            }
            return true;
        }
    }
}
