/*
 * Drives FirmwareUpdate.UpdateFirmware against StandInUnit subclasses and checks, from the
 * commands each unit recorded, how an image is cut into ProgramFirmwareUpdateBlock commands, with
 * their addresses, padding and CRCs, and which failures end the update. Images come from the
 * Images helpers: SLICE images as two Intel HEX texts packed by FirmwareWriter, SLICE PRO images
 * as one HEX file, and plain binary files for the Slice6 and TSR AIR classes. StandInUnit answers
 * Success unless SetAnswer says otherwise, and it clones each block's Data, so blocks can still be
 * compared after the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FirmwareUtilities.SLICE.FirmwareImageReaderWriter;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Service;
using Xunit;
using static FirmwareUtilities.Tests.Images;

namespace FirmwareUtilities.Tests
{
    public class FirmwareUpdateTests
    {
        /// <summary>
        /// Four 8-byte runs with different starting values, so a record placed in the wrong block
        /// shows up in the block data.
        /// </summary>
        private static readonly byte[] A = Bytes(8, 0x10);
        private static readonly byte[] B = Bytes(8, 0x20);
        private static readonly byte[] C = Bytes(8, 0x30);
        private static readonly byte[] D = Bytes(8, 0x40);

        /// <summary>
        /// Lower image at 0x00010000: three 8-byte records; upper image at 0x00020000: one.
        /// </summary>
        private static string SliceTestImage()
        {
            // The type 4 record with data 0x0001 sets the upper address half, so the 8-byte data
            // records at offsets 0, 8 and 0x10 land at 0x00010000, 0x00010008 and 0x00010010; type
            // 1 ends each text.
            string i00 = Record(4, 0, new byte[] { 0x00, 0x01 }) + Record(0, 0x0000, A) + Record(0, 0x0008, B) + Record(0, 0x0010, C) + Record(1, 0, new byte[0]);
            string i11 = Record(4, 0, new byte[] { 0x00, 0x02 }) + Record(0, 0x0000, D) + Record(1, 0, new byte[0]);
            return SliceImage(i00, i11);
        }

        /// <summary>
        /// A SLICE PRO hex image of image at 0x00010000, in 32-byte records.
        /// </summary>
        private static string SliceProTestImage(byte[] image, bool endOfFileRecord)
        {
            string hex = Record(4, 0, new byte[] { 0x00, 0x01 });
            for (int address = 0; address < image.Length; address += 32)
            {
                hex += Record(0, address, image.Skip(address).Take(32).ToArray());
            }
            return TempFile(endOfFileRecord ? hex + Record(1, 0, new byte[0]) : hex);
        }

        /// <summary>
        /// Runs CRC-16/CCITT one byte at a time from the given start value, so a CRC can be carried
        /// on over a later run of bytes.
        /// </summary>
        private static ushort Crc(ushort crc, IEnumerable<byte> bytes)
        {
            foreach (byte b in bytes)
            {
                crc = RALMEDEX.DASLib.Utility.Utility.Math_DoCRCCCITTStep(b, crc);
            }
            return crc;
        }

        private static List<ProgramFirmwareUpdateBlock> Blocks(StandInUnit unit)
        {
            return unit.Commands.OfType<ProgramFirmwareUpdateBlock>().ToList();
        }

        [Fact]
        public void SliceUnitGetsLowerThenUpperBlocksAtTheHexAddresses()
        {
            WinUSBSlice unit = new WinUSBSlice { BlockSize = 16 };
            List<int> progress = new List<int>();

            Assert.True(FirmwareUpdate.UpdateFirmware(unit, SliceTestImage(), message => Assert.Fail(message), progress.Add));

            // With 16-byte blocks, A and B fill the first block; C starts the second, and the 8
            // bytes after it come out as zeros, as does the rest of the upper block after D.
            byte[][] data = { A.Concat(B).ToArray(), C.Concat(new byte[8]).ToArray(), D.Concat(new byte[8]).ToArray() };
            List<ProgramFirmwareUpdateBlock> blocks = Blocks(unit);
            // Block addresses follow the HEX addresses: 0x00010000, then 0x00010000 + 16 =
            // 0x00010010, then the upper image's 0x00020000, the only block marked Upper.
            Assert.Equal(new uint[] { 0x00010000, 0x00010010, 0x00020000 }, blocks.Select(b => b.BlockBaseAddress));
            Assert.Equal(new[] { false, false, true }, blocks.Select(b => b.Upper));
            Assert.Equal(data, blocks.Select(b => b.Data));
            // One CRC runs from 0xFFFF over all three padded blocks, lower and upper alike, with
            // no addresses mixed in; the last block and FinishFirmwareUpdate both carry it.
            ushort crc = Crc(0xFFFF, data.SelectMany(d => d));
            Assert.Equal(crc, blocks.Last().BlockCRC16);
            Assert.Equal(crc, unit.Commands.OfType<FinishFirmwareUpdate>().Single().ImageCRC16);
            // The update ends with a Reboot command, and progress reaches 100.
            Assert.IsType<Reboot>(unit.Commands.Last());
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void SliceProUnitGetsTwo512ByteBlocksWithTheirAddressesInTheCrc()
        {
            CDCUSBSlice unit = new CDCUSBSlice();
            // 544 bytes are one full 512-byte block plus 32 bytes; the unit keeps its default
            // BlockSize of 256, yet the blocks are 512 bytes.
            byte[] image = Bytes(544, 0);

            Assert.True(FirmwareUpdate.UpdateFirmware(unit, SliceProTestImage(image, true), message => Assert.Fail(message), progress => { }));

            List<ProgramFirmwareUpdateBlock> blocks = Blocks(unit);
            Assert.Equal(new uint[] { 0x00010000, 0x00010200 }, blocks.Select(b => b.BlockBaseAddress));
            Assert.Equal(image.Take(512), blocks[0].Data);
            // The second block holds the last 32 bytes followed by 480 zeros, filling it to 512.
            Assert.Equal(image.Skip(512).Concat(new byte[480]), blocks[1].Data);
            // Each block's CRC covers its base address as four big-endian bytes and then its data,
            // carried on from the previous block's CRC: 0x00010000 gives 00 01 00 00, and
            // 0x00010200 gives 00 01 02 00.
            ushort crc = Crc(0xFFFF, new byte[] { 0x00, 0x01, 0x00, 0x00 }.Concat(blocks[0].Data));
            Assert.Equal(crc, blocks[0].BlockCRC16);
            crc = Crc(crc, new byte[] { 0x00, 0x01, 0x02, 0x00 }.Concat(blocks[1].Data));
            Assert.Equal(crc, blocks[1].BlockCRC16);
            Assert.Equal(crc, unit.Commands.OfType<FinishFirmwareUpdate>().Single().ImageCRC16);
        }

        [Fact]
        public void Slice6UnitGetsTheFileBlockByBlockFromAddressZero()
        {
            // Bytes(640, 0) wraps past 255, so the values repeat every 256; with no HEX addresses,
            // blocks of 256 start at 0, 256 and 512.
            EthernetSlice6 unit = new EthernetSlice6 { BlockSize = 256 };
            byte[] image = Bytes(640, 0);
            string filename = TempFile("");
            File.WriteAllBytes(filename, image);
            List<int> progress = new List<int>();

            Assert.True(FirmwareUpdate.UpdateFirmware(unit, filename, message => Assert.Fail(message), progress.Add));

            List<ProgramFirmwareUpdateBlock> blocks = Blocks(unit);
            Assert.Equal(new uint[] { 0, 256, 512 }, blocks.Select(b => b.BlockBaseAddress));
            Assert.Equal(image.Take(256), blocks[0].Data);
            Assert.Equal(image.Skip(256).Take(256), blocks[1].Data);
            // Only the first 128 bytes of the third block are checked, the 640 - 512 left in the
            // file; the rest of that block is not asserted.
            Assert.Equal(image.Skip(512), blocks[2].Data.Take(128));
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void TsrAirUnitGetsEachChunkRightAfterTheOneBefore()
        {
            EthernetTSRAIR unit = new EthernetTSRAIR();
            // 134 letter bytes that cycle from A to Z.
            byte[] image = Enumerable.Range(0, 134).Select(i => (byte)('A' + i % 26)).ToArray();
            string filename = TempFile("");
            File.WriteAllBytes(filename, image);

            Assert.True(FirmwareUpdate.UpdateFirmware(unit, filename, message => Assert.Fail(message), progress => { }));

            List<ProgramFirmwareUpdateBlock> blocks = Blocks(unit);
            // The file goes out in chunks of 59 bytes even though the unit's BlockSize is 256: 59
            // + 59 + 16 = 134.
            int[] lengths = { 59, 59, 16 };
            Assert.Equal(lengths.Length, blocks.Count);
            int sent = 0;
            for (int i = 0; i < blocks.Count; i++)
            {
                // Each address is 0x08000000 plus the bytes already sent, so the second block is
                // at 0x0800003B (59 = 0x3B); only each chunk's own length of Data is compared.
                Assert.Equal(0x08000000u + (uint)sent, blocks[i].BlockBaseAddress);
                Assert.Equal(image.Skip(sent).Take(lengths[i]), blocks[i].Data.Take(lengths[i]));
                sent += lengths[i];
            }
            // Here the CRC from 0xFFFF covers only the 134 file bytes, with no padding or
            // addresses.
            Assert.Equal(Crc(0xFFFF, image), unit.Commands.OfType<FinishFirmwareUpdate>().First().ImageCRC16);
        }

        [Fact]
        public void UnitOfNoKnownClassIsRefused()
        {
            List<string> errors = new List<string>();

            // A plain StandInUnit is none of the known unit classes, so the update fails with that
            // single error.
            Assert.False(FirmwareUpdate.UpdateFirmware(new StandInUnit(), SliceTestImage(), errors.Add, progress => { }));

            Assert.Equal(new[] { FirmwareUpdate.ERROR_UNKNOWN_DAS_TYPE }, errors);
        }

        [Fact]
        public void RefusedQueryOrBlockStopsTheUpdate()
        {
            List<string> errors = new List<string>();
            EthernetSlice unit = new EthernetSlice();
            // Refusing the block size query stops the update before any block is sent, with its
            // own error.
            unit.SetAnswer(typeof(QueryFirmwareUpdateBlockSize), CommandPacketBase.CommandStatus.BlockCheckSumError);

            Assert.False(FirmwareUpdate.UpdateFirmware(unit, SliceTestImage(), errors.Add, progress => { }));
            Assert.Equal(new[] { FirmwareUpdate.ERROR_UNABLE_TO_READ_BLOCK_SIZE }, errors);
            Assert.Empty(Blocks(unit));

            errors.Clear();
            unit = new EthernetSlice { BlockSize = 16 };
            unit.SetAnswer(typeof(ProgramFirmwareUpdateBlock), CommandPacketBase.CommandStatus.BlockCheckSumError);
            List<ICommunication> failedUnits = new List<ICommunication>();

            // This overload of UpdateFirmware hands the unit to both callbacks, and the error
            // callback is called once with this unit.
            Assert.False(FirmwareUpdate.UpdateFirmware(unit, SliceTestImage(), (comm, message) => { failedUnits.Add(comm); errors.Add(message); }, (comm, progress) => { }));
            Assert.Same(unit, Assert.Single(failedUnits));
            Assert.StartsWith("Firmware Update Error: BlockCheckSumError", Assert.Single(errors));
            // The message begins with the refused command's StatusString and names the failing
            // block's address in 8 hex digits; no further block follows it.
            Assert.Contains("Block address: 0x00010000", errors[0]);
            Assert.Single(Blocks(unit));

            // the last block, sent at the end of file record, and a SLICE PRO block before it too
            foreach ((StandInUnit refusing, string image) in new (StandInUnit, string)[] { (new EthernetSlice(), SliceTestImage()), (new CDCUSBSlice(), SliceProTestImage(Bytes(32, 0), true)), (new CDCUSBSlice(), SliceProTestImage(Bytes(544, 0), true)) })
            {
                errors.Clear();
                // A 24-byte SLICE image at BlockSize 256 and a 32-byte SLICE PRO image each give
                // one block, and 544 bytes give a first 512-byte block; each refusal ends the
                // update before a second block or FinishFirmwareUpdate.
                refusing.SetAnswer(typeof(ProgramFirmwareUpdateBlock), CommandPacketBase.CommandStatus.BlockCheckSumError);

                Assert.False(FirmwareUpdate.UpdateFirmware(refusing, image, errors.Add, progress => { }));
                Assert.StartsWith("Firmware Update Error: BlockCheckSumError", Assert.Single(errors));
                Assert.Single(Blocks(refusing));
                Assert.Empty(refusing.Commands.OfType<FinishFirmwareUpdate>());
            }
        }

        [Fact]
        public void HexImageWithoutEndOfFileRecordFailsTheUpdate()
        {
            // One SLICE image whose lower text has a data record but no type 1 record and whose
            // upper text is empty, and one SLICE PRO file with its end of file record left off.
            foreach ((StandInUnit unit, string image) in new (StandInUnit, string)[] { (new EthernetSlice(), SliceImage(Record(0, 0x0000, A), "")), (new CDCUSBSlice(), SliceProTestImage(Bytes(32, 0), false)) })
            {
                List<string> errors = new List<string>();

                Assert.False(FirmwareUpdate.UpdateFirmware(unit, image, errors.Add, progress => { }));
                // Both fail with only the missing end of file error and never reach
                // FinishFirmwareUpdate.
                Assert.Equal(new[] { FirmwareUpdate.ERROR_NO_END_OF_FILE_RECORD }, errors);
                Assert.Empty(unit.Commands.OfType<FinishFirmwareUpdate>());
            }
        }
    }
}
