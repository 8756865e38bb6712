/*
 * Exception raised by the I2C bridge classes, for example for a file with the wrong extension,
 * with the standard message, inner-exception and serialization constructors.
 */
using System;

namespace Dratara.IspI2cBridge
{
    [Serializable]
    public class IspI2cBridgeException : Exception
    {
        public IspI2cBridgeException() { }
        public IspI2cBridgeException(string message) : base(message) { }
        public IspI2cBridgeException(string message, Exception inner) : base(message, inner) { }
        protected IspI2cBridgeException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
