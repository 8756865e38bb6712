/*
 * Wraps one boot command in the frame the I2C bridge expects: a four-byte header of bridge
 * command, transmit size, receive size and delay, followed by the command's transmit bytes. The
 * bridge's reply is passed back to the command through addAnswer.
 */
using System;
using Dratara.BootCommands;
using Dratara.NxpIsp;

namespace Dratara.IspI2cAvrBridge
{
    public class i2cBootBuff
    {
        public Int16 BridgeCommand { get; private set; }
        public Int16 TxSize { get; private set; }
        public Int16 RxSize { get; private set; }
        public Int16 Delay { get; private set; }
        public IBootCommands Command { get; private set; }
        #region Getters
        
        public byte[] RawData
        {
            get
            {
                // Header fields go in at offsets 0 to 3 and the payload from offset 4;
                // BridgeCommand and Delay are Int16, so each copy also writes a second byte that
                // the following copy starts on and overwrites.
                var buff = new byte[TxSize + 4];
                BitConverter.GetBytes(BridgeCommand).CopyTo(buff, 0);
                BitConverter.GetBytes(Command.TxSize).CopyTo(buff, 1);
                BitConverter.GetBytes(Command.RxSize).CopyTo(buff, 2);
                BitConverter.GetBytes(Delay).CopyTo(buff, 3);
                Command.GetTxRawBuff().CopyTo(buff, 4);
                return buff;
            }
        }

        #endregion Getters

        #region Methods

        public int addAnswer(byte[] answer)
        {
            return Command.AddAnswer(answer);
        }

        #endregion Methods

        #region Constructors

        /// <summary>
        /// The parameterless form marks both sizes -1 and holds no command.
        /// </summary>
        public i2cBootBuff()
        {
            // Invalid transmit and receive size.
            TxSize = -1;
            RxSize = -1;
            Delay = 0;
            Command = null;
            BridgeCommand = 1;

        }

        public i2cBootBuff(IBootCommands command, sbyte delay)
        {
            Command = command;
            TxSize = Command.TxSize;
            RxSize = Command.RxSize;
            Delay = delay;
            BridgeCommand = 1;
        }

        #endregion Constructors
    }
}
