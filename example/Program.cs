/*
 * Looks up a unit class by the name in the first argument, runs UpdateFirmware on it with the
 * image file in the second, and prints each ProgramFirmwareUpdateBlock the unit recorded, then the
 * result. Errors go to standard error and progress to standard output.
 */
using System;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Service;
using FirmwareUtilities.SLICE.FirmwareImageReaderWriter;

namespace FirmwareUpdateExample
{
    /// <summary>
    /// Updates a stand-in unit: dotnet run --project example -- &lt;unit class name&gt; &lt;image file&gt;
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <unit class name> <image file>");
                return 2;
            }

            // a name that is no unit class is handed on as no unit
            Type unitType = typeof(StandInUnit).Assembly.GetType("RALMEDEX.DASLib.Service." + args[0]);
            // A type that exists but does not derive from StandInUnit also gives null here.
            StandInUnit unit = unitType == null ? null : Activator.CreateInstance(unitType) as StandInUnit;

            bool result = FirmwareUpdate.UpdateFirmware(unit, args[1],
                message => Console.Error.WriteLine("error: " + message),
                progress => Console.WriteLine("progress: " + progress + "%"));

            // With no unit there are no recorded commands to list, only the result.
            if (unit != null)
            {
                foreach (CommandPacketBase command in unit.Commands)
                {
                    if (command is ProgramFirmwareUpdateBlock block)
                    {
                        Console.WriteLine("block 0x{0:X8}, {1} bytes, Upper {2}, CRC 0x{3:X4}", block.BlockBaseAddress, block.Data.Length, block.Upper, block.BlockCRC16);
                    }
                }
            }
            Console.WriteLine("result: " + result);
            // Exit code is 0 on success and 1 on failure; a wrong argument count returns 2 above.
            return result ? 0 : 1;
        }
    }
}
