/*
 * Contracts for bootloader commands: one builds request bytes, takes a raw answer, derives a
 * result code and parses its payload; the other pairs a command identifier with a name.
 */
using System;

namespace Dratara.BootCommands
{
	public interface IBootCommands
    {
		int CommandId { get; }
		int CommandResultId { get; }

		int DefaultDelay { get; }

		byte[] RxData { get; }
        Int16 RxDataSize { get; }
        /// <summary>
        /// In the AVR commands, each size adds a 9-byte header to the data size.
        /// </summary>
        Int16 RxSize { get; }

		byte[] TxData { get; }
        Int16 TxDataSize { get; }
        Int16 TxSize { get; }

		bool RepeatPoint { get; }

		int AddAnswer(byte[] answer);
		byte[] GetTxRawBuff();
		int InterpretResult();

		void parseData();

		string ToString();
    }

    public interface IBootCommandID
    {
        uint CommandId { get; }
        string CommandName { get;}
        string ToString();
    }
}
