// Stand-in for the recorder communication library: no unit is reached.
using RALMEDEX.DASLib.Command;

namespace RALMEDEX.DASLib.Communication
{
    /// <summary>
    /// The connection to a unit.
    /// </summary>
    public interface ICommunication
    {
        /// <summary>
        /// Hands a command to the unit and returns the unit's answer.
        /// </summary>
        CommandPacketBase.CommandStatus Send(CommandPacketBase command);
    }
}
