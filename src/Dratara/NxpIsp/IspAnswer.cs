/*
 * Holds one reply as an answer type plus its text. The parameterless constructor starts it as
 * INVALID_CODE with empty text until a caller sets the fields.
 */
using System;
using Dratara.PsocBootloader;
using Dratara.BootCommandsPSoC;
using Dratara.IspI2cPSoCBridge;
using Dratara.BootCommands;
using Dratara.CyacdFiles;
using System.IO.Ports;

namespace Dratara.NxpIsp
{
    public class IspAnswer
    {
        public IspAnswerType Type;
        public String Data;

        public IspAnswer()
        {
            Type = IspAnswerType.INVALID_CODE;
            Data = "";
        }

        public IspAnswer(IspAnswerType type, String data)
        {
            Type = type;
            Data = data;
        }
    }
}
