/*
 * Builds the I2C bridge frame for one PSoC boot command: a four-byte header of bridge command,
 * transmit size, receive size and delay, then the command's transmit bytes; replies are handed
 * back to the command through addAnswer.
 */
using System;
using Dratara.BootCommands;
using Dratara.NxpIsp;

namespace Dratara.IspI2cPSoCBridge
{
    public class i2cBootBuff
    {
        /// <summary>
        /// Never assigned in this class, so it stays zero and the frame's first byte is zero, where
        /// the AVR version sets 1.
        /// </summary>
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
                // Sized from the TxSize taken at construction; BridgeCommand and Delay are Int16,
                // so their copies spill a byte into the following slot, which the next copy then
                // writes over.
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

        public i2cBootBuff()
        {
            // Invalid transmit and receive size.
            TxSize = -1;
            RxSize = -1;
            Delay = 0;
            Command = null;

        }

        public i2cBootBuff(IBootCommands command, sbyte delay)
        {
            Command = command;
            TxSize = Command.TxSize;
            RxSize = Command.RxSize;
            Delay = delay;
        }

        #endregion Constructors
    }
}
