// Stand-in for the recorder communication library: no unit is reached.
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.SLICE
{
    public class QueryFirmwareUpdateBlockSize : CommandPacketBase
    {
        public QueryFirmwareUpdateBlockSize(ICommunication comm) : base(comm)
        {
        }

        /// <summary>
        /// The unit's update block size, set by its answer.
        /// </summary>
        public ushort BlockSize
        {
            get;
            set;
        }
    }

    public class BeginFirmwareUpdate : CommandPacketBase
    {
        public BeginFirmwareUpdate(ICommunication comm) : base(comm)
        {
        }
    }

    public class ProgramFirmwareUpdateBlock : CommandPacketBase
    {
        public ProgramFirmwareUpdateBlock(ICommunication comm) : base(comm)
        {
        }

        public uint BlockBaseAddress
        {
            get;
            set;
        }

        public byte[] Data
        {
            get;
            set;
        }

        public bool Upper
        {
            get;
            set;
        }

        public ushort BlockCRC16
        {
            get;
            set;
        }
    }

    public class FinishFirmwareUpdate : CommandPacketBase
    {
        /// <param name="timeout">How long the unit is given to finish; the stand-in answers at once.</param>
        public FinishFirmwareUpdate(ICommunication comm, int timeout) : base(comm)
        {
        }

        public ushort ImageCRC16
        {
            get;
            set;
        }
    }

    public class Reboot : CommandPacketBase
    {
        public Reboot(ICommunication comm) : base(comm)
        {
        }
    }
}
