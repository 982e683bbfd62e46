/*
 * Programs a unit from a two-image file by parsing the lower and upper Intel HEX texts record by
 * record and repacking their data into fixed-size blocks at the addresses the records give. The
 * unit supplies the block size, and a begin command opens the session. Each filled block is sent
 * with a running checksum carried across every block of both images. When the upper image's
 * end-of-file record flushes a pending block, it also sends a finish command with that checksum.
 * Progress runs 0 to 50 for the lower image and 50 to 100 for the upper. After both images a
 * reboot is sent, and a block that fails returns false at once.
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
    class UpdateSLICE
    {
        #region Public Methods

        public static bool UpdateFirmware(ICommunication comm, string firmwareImageFilename, Action<string> showError, Action<int> updateProgress)
        {
            return UpdateFirmware(comm, firmwareImageFilename, showError, updateProgress, null, null);
        }

        /// <summary>
        /// For SLICE units.
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="firmwareImageFilename"></param>
        /// <param name="showError"></param>
        /// <param name="updateProgress"></param>
        /// <returns></returns>
        public static bool UpdateFirmware(ICommunication comm, string firmwareImageFilename, Action<string> showError, Action<int> updateProgress, FirmwareUpdate.ShowErrorDelegate showErrorEx, FirmwareUpdate.UpdateProgressDelegate updateProgressEx)
        {
            // This is seeded once and never reset, so the checksum sent with each block covers
            // every block sent before it, across both images.
            ushort crc16 = 0xFFFF;

            // Parse the image file
            FirmwareImageReaderWriter.FirmwareReader firmwareImage = new FirmwareImageReaderWriter.FirmwareReader();
            firmwareImage.Filename = firmwareImageFilename;
            // ReadFile returns true whenever parsing completes. A malformed number in the header
            // throws from ReadFile instead of reaching this branch.
            if (!firmwareImage.ReadFile())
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

            // The block buffer length comes from the unit, so the packing below follows whatever
            // size the unit reports.
            ushort BlockSize = (ushort)query.BlockSize;

            // Start the firmware update
            BeginFirmwareUpdate begin = new BeginFirmwareUpdate(comm);
            begin.SyncExecute();			// don't check return value since this is executed on some recorders that don't support it

            // Image 0 is the lower text and image 1 the upper, and blocks sent for image 1 are
            // flagged Upper.
            for (int imageNumber = 0; imageNumber < 2; imageNumber++)
            {
                // Holds the high address bits from the last extended address record. It is reset
                // for each image, so no address carries over from the lower image to the upper
                // one.
                int upper32Bits = 0;

                byte[] block = new byte[BlockSize];
                int blockBaseAddress = 0;
                bool blockHasBeenInitialized = false;
                int blockPosition = 0;

                StreamReader srd;

                if (0 == imageNumber)
                    srd = new StreamReader(firmwareImage.I00StreamReader);
                else
                    srd = new StreamReader(firmwareImage.I11StreamReader);

                while (srd.BaseStream.Position <= srd.BaseStream.Length)
                {
                    string s = srd.ReadLine();
                    if (s == null)
                    {
                        break;
                    }

                    // Blank lines and lines without a leading ':' hold no record, so they only
                    // trigger a progress report.
                    if (s.Length == 0 || s[0] != ':')
                    {
                        FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, (int)((50d * imageNumber) + (50d * srd.BaseStream.Position / srd.BaseStream.Length)));
                        continue;
                    }

                    int dummy = 0;
                    // After the colon, byte 0 is the data length, bytes 1 and 2 are the 16-bit
                    // address, and byte 3 is the record type, with the data after them. For
                    // example, ':10010000' followed by data gives length 0x10 = 16 and offset
                    // 0x0100.
                    byte[] bytes = HexEncoding.GetBytes(s.Substring(1), ref dummy);
                    int length = bytes[0];
                    int recordType = bytes[3];
                    int offset = (bytes[1] << 8) | bytes[2];

                    byte[] data = null;
                    // Zero-length records such as end-of-file leave data null. The extended
                    // address cases read data[0] and data[1], so they depend on those records
                    // carrying two data bytes.
                    if (length > 0)
                    {
                        data = new byte[length];
                        Buffer.BlockCopy(bytes, 4, data, 0, length);
                    }

                    switch (recordType)
                    {
                        case 0x00: // data record
                            // Merges in the extended address. For example, after a linear record
                            // of 08 00, an offset of 0x0100 becomes 0x08000100.
                            offset |= upper32Bits;
                            // Zero also means that no block is open yet, so the first data record
                            // anchors the block at its own address.
                            if (blockBaseAddress == 0)
                            {
                                blockBaseAddress = offset;
                            }

                            // Example with BlockSize 256 and base 0x1000: a 16-byte record at
                            // 0x10F8 ends at 0x1108, which is past 0x1100. Its first 8 bytes
                            // complete the block, and the block is sent.
                            if (offset + length > blockBaseAddress + BlockSize)
                            {
                                // This goes negative when the record starts beyond the open block
                                // entirely, for example after a jump in addresses.
                                int bytesRemainingInBlock = (blockBaseAddress + BlockSize) - offset;

                                if (bytesRemainingInBlock > 0)
                                {
                                    Buffer.BlockCopy(data, 0, block, (offset - blockBaseAddress), bytesRemainingInBlock);
                                    blockPosition += bytesRemainingInBlock;
                                }

                                ProgramFirmwareUpdateBlock progBlock = new ProgramFirmwareUpdateBlock(comm)
                                {
                                    BlockBaseAddress = (uint)blockBaseAddress,
                                    Data = block
                                };
                                if (1 == imageNumber)
                                {
                                    progBlock.Upper = true;
                                }
                                // The whole buffer is fed to the checksum, including unfilled
                                // bytes that are still zero, because the whole buffer is also what
                                // gets sent as Data.
                                for (int index = 0; index < block.Length; index++)
                                {
                                    crc16 = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep(block[index], crc16);
                                }
                                progBlock.BlockCRC16 = crc16;
                                progBlock.SyncExecute();
                                if (progBlock.ResponseStatus != CommandPacketBase.CommandStatus.Success)
                                {
                                    FirmwareUpdate.ShowError(comm, showError, showErrorEx, string.Format("Firmware Update Error: {0}{1}Block address: 0x{2:X8}{3}Image: {4}{5}Error updating firmware", progBlock.StatusString, Environment.NewLine, blockBaseAddress, Environment.NewLine, imageNumber == 0 ? "lower" : "upper", Environment.NewLine));

                                    return false;
                                }

                                blockHasBeenInitialized = false;
                                blockPosition = 0;

                                // anything remaining in the record so use this as the new block base address...
                                if (bytesRemainingInBlock < length)
                                {
                                    block = new byte[BlockSize];
                                    blockHasBeenInitialized = true;

                                    // A negative count means the record lies wholly past the block
                                    // just sent, so the entire record starts the new block at its
                                    // own address. Otherwise only the part after the first
                                    // bytesRemainingInBlock bytes does. Continuing the example,
                                    // the last 8 bytes start a block based at 0x1100.
                                    if (bytesRemainingInBlock < 0)
                                    {
                                        Buffer.BlockCopy(data, 0, block, 0, length);
                                        blockPosition += length;

                                        blockBaseAddress = offset;
                                    }
                                    else
                                    {
                                        Buffer.BlockCopy(data, bytesRemainingInBlock, block, 0, length - bytesRemainingInBlock);
                                        blockPosition += length - bytesRemainingInBlock;

                                        blockBaseAddress = offset + bytesRemainingInBlock;
                                    }
                                }
                                else
                                {
                                    blockBaseAddress = offset;
                                }
                            }
                            else
                            {
                                // The record fits inside the open block, so it is copied at its
                                // distance from the base. For example, base 0x1000 and offset
                                // 0x1010 write from index 16.
                                blockHasBeenInitialized = true;
                                Buffer.BlockCopy(data, 0, block, (offset - blockBaseAddress), length);
                                blockPosition += length;
                            }
                            break;

                        case 0x01: // end of file record
                            // An end-of-file record flushes a partly filled block. If nothing is
                            // pending, it only reports this image's progress as complete.
                            if (blockHasBeenInitialized)
                            {
                                ProgramFirmwareUpdateBlock progBlock = new ProgramFirmwareUpdateBlock(comm)
                                {
                                    BlockBaseAddress = (uint)blockBaseAddress,
                                    Data = block
                                };
                                if (1 == imageNumber)
                                {
                                    progBlock.Upper = true;
                                }
                                for (int index = 0; index < block.Length; index++)
                                {
                                    crc16 = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep(block[index], crc16);
                                }
                                progBlock.BlockCRC16 = crc16;

                                progBlock.SyncExecute();
                                if (progBlock.ResponseStatus != CommandPacketBase.CommandStatus.Success)
                                {
                                    FirmwareUpdate.ShowError(comm, showError, showErrorEx, string.Format("Firmware Update Error: {0}{1}Block address: 0x{2:X8}{3}Image: {4}{5}Error updating firmware", progBlock.StatusString, Environment.NewLine, blockBaseAddress, Environment.NewLine, imageNumber == 0 ? "lower" : "upper", Environment.NewLine));
                                    return false;
                                }
                                // Only the upper image's flush sends the finish command with the
                                // running checksum. Any exception from it is swallowed, and the
                                // update goes on to the reboot.
                                if (1 == imageNumber)
                                {
                                    try
                                    {
                                        FinishFirmwareUpdate finish = new FinishFirmwareUpdate(comm, 1000)
                                        {
                                            ImageCRC16 = crc16
                                        };
                                        finish.SyncExecute();
                                    }
                                    catch { }
                                }
                                // Reset so that a data record after this one in the same text
                                // re-anchors a new block.
                                blockBaseAddress = 0;
                                blockHasBeenInitialized = false;
                                FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, (50 * imageNumber) + 50);
                            }
                            else
                            {
                                FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, (50 * imageNumber) + 50);
                            }
                            break;

                        case 0x02: // extended segment address record
                            // A segment address is the 16-bit value times 16, so data 12 34 gives
                            // 0x12340.
                            upper32Bits = (data[0] << 8 | data[1]) << 4;
                            break;

                        case 0x04: // extended linear address record
                            // A linear address puts the 16-bit value in bits 16 to 31, so data 08
                            // 00 gives 0x08000000.
                            upper32Bits = (data[0] << 8 | data[1]) << 16;
                            break;
                    }
                    // Progress for image n runs from 50n to 50n + 50, scaled by how much of the
                    // underlying stream has been consumed. StreamReader reads ahead in buffers, so
                    // this value moves in steps.
                    FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, (int)((50d * imageNumber) + (50d * srd.BaseStream.Position / srd.BaseStream.Length)));
                }

                // data after the last programmed block and no end of file record to program it
                if (blockHasBeenInitialized)
                {
                    FirmwareUpdate.ShowError(comm, showError, showErrorEx, FirmwareUpdate.ERROR_NO_END_OF_FILE_RECORD);
                    return false;
                }
            }

            // Reboot the unit
            Reboot reset = new Reboot(comm);
            // Reached only after both images are sent. The reboot's status is not checked.
            reset.SyncExecute();

            return true;
        }

        #endregion
    } // end class UpdateSLICE
} // end namespace FirmwareUtilities.SLICE.FirmwareImageReaderWriter
