/*
 * Programs a single Intel HEX image into a unit using a fixed 512-byte block rather than a size
 * queried from the unit. Data records are packed into blocks at the addresses they give. Each
 * block is sent with a checksum that covers the block's 4-byte base address and then its data, and
 * the checksum carries on across all blocks. The end-of-file record flushes the last partial
 * block, sends a finish command with the running checksum and returns true. Progress is estimated
 * from the length of the text, and no reboot is sent.
 */
using System;
using RALMEDEX.DASLib.Communication;
using System.IO;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.Utilities;

using FirmwareUtilities.SLICE.FirmwareImageReaderWriter;

namespace FirmwareUtilities.SLICE.FirmwareImageReaderWriter
{
    public class UpdateSLICEPRO
    {
        #region Public Methods

        public static bool UpdateFirmware(ICommunication comm, string firmwareImageFilename, Action<string> showError, Action<int> updateProgress)
        {
            return UpdateFirmware(comm, firmwareImageFilename, showError, updateProgress, null, null);
        }

        public static bool UpdateFirmware(ICommunication comm, string firmwareImageFilename, Action<string> showError, Action<int> updateProgress, FirmwareUpdate.ShowErrorDelegate showErrorEx, FirmwareUpdate.UpdateProgressDelegate updateProgressEx)
        {
            // Seeded once and never reset, so each block's checksum also covers every earlier base
            // address and block.
            ushort crc16 = 0xFFFF;
            int fileTotalLength = 0;
            int fileCompletedLength = 0;

            TSR2FirmwareReader firmwareImage = new TSR2FirmwareReader();
            firmwareImage.Filename = firmwareImageFilename;
            // False reads the whole file as one header-free Intel HEX text, which becomes the
            // mother stream.
            if (!firmwareImage.ReadFile(false))
            {
                FirmwareUpdate.ShowError(comm, showError, showErrorEx, FirmwareUpdate.ERROR_UNABLE_TO_READ_FW_IMAGE_FILE);
                return false;
            }

            ushort BlockSize = 512;

            // Calculate the total image length so we can show file progress periodically
            fileTotalLength = (int)firmwareImage.IHEXMotherStream.Length / 43 * 16;

            // Start the firmware update
            var begin = new BeginFirmwareUpdate(comm);
            begin.SyncExecute();			// don't check return value since this is executed on some recorders that don't support it

            int upper32Bits = 0;

            var block = new byte[BlockSize];
            int blockBaseAddress = 0;
            bool blockHasBeenInitialized = false;
            int blockPosition = 0;

            StreamReader mother_srd = new StreamReader(firmwareImage.IHEXMotherStream);

            // The loop exits through the ReadLine null check or through the return in the
            // end-of-file case.
            while (mother_srd.BaseStream.Position <= mother_srd.BaseStream.Length)
            {
                string s = mother_srd.ReadLine();
                if (s == null)
                {
                    break;
                }

                if (s.Length == 0 || s[0] != ':')
                {
                    continue;
                }

                int dummy = 0;
                byte[] bytes = HexEncoding.GetBytes(s.Substring(1), ref dummy);
                int length = bytes[0];
                int recordType = bytes[3];
                int offset = (bytes[1] << 8) | bytes[2];

                byte[] data = null;
                if (length > 0)
                {
                    data = new byte[length];
                    Buffer.BlockCopy(bytes, 4, data, 0, length);
                }

                switch (recordType)
                {
                    // Type 05 records are skipped. A continue inside this switch moves straight to
                    // the next line of the while loop.
                    case 0x05: // not implemented
                        continue;

                    case 0x00: // data record
                        offset |= upper32Bits;
                        // Zero also means that no block is open, so the first data record anchors
                        // the block at its own address.
                        if (blockBaseAddress == 0)
                        {
                            blockBaseAddress = offset;
                        }

                        // Example with a 512-byte block based at 0x0000: a 16-byte record at
                        // 0x01F8 ends at 0x0208, which is past 0x0200. Its first 8 bytes complete
                        // the block and the block is sent, and the other 8 bytes start a new block
                        // at 0x0200.
                        if (offset + length > blockBaseAddress + BlockSize)
                        {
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


                            // The base address enters the checksum before the data, most
                            // significant byte first. For example, 0x00000200 feeds 00, 00, 02, 00
                            // and then the 512 block bytes.
                            crc16 = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep((ushort)((progBlock.BlockBaseAddress >> 24) & 0xFF), crc16);
                            crc16 = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep((ushort)((progBlock.BlockBaseAddress >> 16) & 0xFF), crc16);
                            crc16 = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep((ushort)((progBlock.BlockBaseAddress >> 8) & 0xFF), crc16);
                            crc16 = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep((ushort)((progBlock.BlockBaseAddress >> 0) & 0xFF), crc16);
                            for (int index = 0; index < block.Length; index++)
                            {
                                crc16 = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep(block[index], crc16);
                            }
                            progBlock.BlockCRC16 = crc16;

                            try
                            {
                                progBlock.SyncExecute();
                                if (progBlock.ResponseStatus != CommandPacketBase.CommandStatus.Success)
                                {
                                    FirmwareUpdate.ShowError(comm, showError, showErrorEx, string.Format("Firmware Update Error: {0}{1}Block address: 0x{2:X8}{3}Error updating firmware", progBlock.StatusString, Environment.NewLine, blockBaseAddress, Environment.NewLine));
                                    return false;
                                }
                                // blockPosition counts only the record bytes copied into this
                                // block, not the padded size, so progress advances by real data.
                                // For example, 512 bytes sent out of an estimate of 1600 give 32.
                                fileCompletedLength += blockPosition;
                                FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, (int)((float)fileCompletedLength / (float)fileTotalLength * 100.0f));
                            }
                            catch
                            {
                                // Any exception while sending or reporting ends the update with
                                // false, and no error message is shown.
                                return false;
                            }
                            blockHasBeenInitialized = false;
                            blockPosition = 0;

                            // anything remaining in the record so use this as the new block base address...
                            if (bytesRemainingInBlock < length)
                            {
                                // Leftover bytes start a new zero-filled array. The command just
                                // sent keeps its reference to the previous array.
                                block = new byte[BlockSize];
                                blockHasBeenInitialized = true;

                                // A negative count means the record starts past the block just
                                // sent, so the whole record opens the new block at its own
                                // address.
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
                            // distance from the base.
                            blockHasBeenInitialized = true;
                            Buffer.BlockCopy(data, 0, block, (offset - blockBaseAddress), length);
                            blockPosition += length;
                        }
                        break;

                    case 0x01: // end of file record
                        // Only a pending block triggers the flush, the finish and the early
                        // return. An end-of-file record with nothing pending falls through, and
                        // the loop then ends at the next null line.
                        if (blockHasBeenInitialized)
                        {
                            ProgramFirmwareUpdateBlock progBlock = new ProgramFirmwareUpdateBlock(comm)
                            {
                                BlockBaseAddress = (uint)blockBaseAddress,
                                Data = block
                            };


                            crc16 = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep((ushort)((progBlock.BlockBaseAddress >> 24) & 0xFF), crc16);
                            crc16 = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep((ushort)((progBlock.BlockBaseAddress >> 16) & 0xFF), crc16);
                            crc16 = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep((ushort)((progBlock.BlockBaseAddress >> 8) & 0xFF), crc16);
                            crc16 = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep((ushort)((progBlock.BlockBaseAddress >> 0) & 0xFF), crc16);
                            for (int index = 0; index < block.Length; index++)
                            {
                                crc16 = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep(block[index], crc16);
                            }
                            progBlock.BlockCRC16 = crc16;

                            progBlock.SyncExecute();
                            if (progBlock.ResponseStatus != CommandPacketBase.CommandStatus.Success)
                            {
                                FirmwareUpdate.ShowError(comm, showError, showErrorEx, string.Format("Firmware Update Error: {0}{1}Block address: 0x{2:X8}{3}Error updating firmware", progBlock.StatusString, Environment.NewLine, blockBaseAddress, Environment.NewLine));
                                return false;
                            }
                            // Progress is set to 100 before the finish. An exception from the
                            // finish is only traced, and true is still returned.
                            try
                            {
                                FirmwareUpdate.UpdateProgress(comm, updateProgress, updateProgressEx, 100);
                                FinishFirmwareUpdate finish = new FinishFirmwareUpdate(comm, 1000)
                                {
                                    ImageCRC16 = crc16
                                };
                                finish.SyncExecute();
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Trace.WriteLine(ex.Message);
                            }

                            return true;
                        }
                        break;

                    case 0x02: // extended segment address record
                        // A segment address is the 16-bit value times 16, so data 12 34 gives
                        // 0x12340.
                        upper32Bits = (data[0] << 8 | data[1]) << 4;
                        break;

                    case 0x04: // extended linear address record
                        // A linear address puts the 16-bit value in bits 16 to 31, so data 08 00
                        // gives 0x08000000.
                        upper32Bits = (data[0] << 8 | data[1]) << 16;
                        break;
                }
            }

            mother_srd.Close();

            // data after the last programmed block and no end of file record to program it
            if (blockHasBeenInitialized)
            {
                // Reached when the text runs out without an end-of-file record while data is still
                // buffered.
                FirmwareUpdate.ShowError(comm, showError, showErrorEx, FirmwareUpdate.ERROR_NO_END_OF_FILE_RECORD);
                return false;
            }

            // Also reached when the text ends with no block pending. No finish command is sent in
            // that case.
            return true;
        }

        #endregion
    } // end class UpdateSLICEPRO
} // end namespace FirmwareUtilities.SLICE.FirmwareImageReaderWriter
