/*
 * Contract for a bridge that initializes, deinitializes and runs a bootloader command with an
 * optional delay, reporting each outcome as an IspAnswer.
 */
using Dratara.BootCommands;
using Dratara.NxpIsp;

using System.IO.Ports;
using System.Collections.Generic;

using NLog;

namespace Dratara.IspI2cBridge
{
    public interface IIspI2cBridge
    {
        IspAnswer Init();
        IspAnswer Init17();
        IspAnswer Deinit();

        IspAnswer ExecuteCommand(IBootCommands command, sbyte delay = 0);
        List<IBootCommands> GetCommandsList();
     }
}
