// Stand-in for the recorder communication library: no unit is reached.
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command
{
    /// <summary>
    /// A command sent to a unit, with the unit's answer.
    /// </summary>
    public class CommandPacketBase
    {
        public enum CommandStatus
        {
            Success,
            BlockCheckSumError
        }

        private readonly ICommunication _comm;

        public CommandPacketBase(ICommunication comm)
        {
            _comm = comm;
        }

        public CommandStatus ResponseStatus
        {
            get;
            private set;
        }

        public string StatusString
        {
            get
            {
                return ResponseStatus.ToString();
            }
        }

        public void SyncExecute()
        {
            ResponseStatus = _comm.Send(this);
        }

        /// <summary>
        /// The stand-in answers at once, so the timeout is not waited for.
        /// </summary>
        public void SyncExecute(int timeout)
        {
            SyncExecute();
        }
    }
}
