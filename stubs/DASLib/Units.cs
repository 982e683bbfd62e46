// Stand-in for the recorder communication library: plain stand-in units, no unit is reached.
using System;
using System.Collections.Generic;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// A stand-in unit: keeps every command it is sent and answers Success, unless told otherwise.
    /// </summary>
    public class StandInUnit : ICommunication
    {
        private readonly Dictionary<Type, CommandPacketBase.CommandStatus> _answers = new Dictionary<Type, CommandPacketBase.CommandStatus>();

        /// <summary>
        /// The update block size the unit answers with.
        /// </summary>
        public ushort BlockSize
        {
            get;
            set;
        } = 256;

        /// <summary>
        /// Every command sent to the unit, in order.
        /// </summary>
        public List<CommandPacketBase> Commands
        {
            get;
        } = new List<CommandPacketBase>();

        /// <summary>
        /// Makes the unit answer every command of the given type with status.
        /// </summary>
        public void SetAnswer(Type commandType, CommandPacketBase.CommandStatus status)
        {
            _answers[commandType] = status;
        }

        public CommandPacketBase.CommandStatus Send(CommandPacketBase command)
        {
            CommandPacketBase.CommandStatus status;
            if (!_answers.TryGetValue(command.GetType(), out status))
            {
                status = CommandPacketBase.CommandStatus.Success;
            }
            if (command is ProgramFirmwareUpdateBlock block)
            {
                // keep the data as it was sent: the updaters reuse one buffer
                block.Data = (byte[])block.Data.Clone();
            }
            if (command is QueryFirmwareUpdateBlockSize query && status == CommandPacketBase.CommandStatus.Success)
            {
                query.BlockSize = BlockSize;
            }
            Commands.Add(command);
            return status;
        }
    }

    public class CDCUSBSlice : StandInUnit { }
    public class EthernetSlice2 : StandInUnit { }
    public class WinUSBSlice1_5 : StandInUnit { }
    public class EthernetSlice1_5 : StandInUnit { }
    public class EthernetSlice6 : StandInUnit { }
    public class EthernetSlice6DB : StandInUnit { }
    public class EthernetSliceProDB : StandInUnit { }
    public class EthernetPowerPro : StandInUnit { }
    public class EthernetSlice6Air : StandInUnit { }
    public class EthernetSlice6ABR : StandInUnit { }
    public class EthernetSliceTC : StandInUnit { }
    public class WinUSBTSRAIR : StandInUnit { }
    public class EthernetTSRAIR : StandInUnit { }
    public class WinUSBSlice : StandInUnit { }
    public class EthernetSlice : StandInUnit { }
}
