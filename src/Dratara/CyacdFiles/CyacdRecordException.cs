using System;
using System.Runtime.Serialization;

namespace Dratara.CyacdFiles
{
    /// <summary>
    /// Serializable so the exception can cross AppDomain or remoting boundaries.
    /// </summary>
    [Serializable()]
    public class CyacdRecordException : System.Exception
    {
        public CyacdRecordException() : base() { }
        public CyacdRecordException(string message) : base(message) { }
        public CyacdRecordException(string message, System.Exception inner) : base(message, inner) { }

        // A constructor is needed for serialization when an 
        // exception propagates from a remoting server to the client.  
        protected CyacdRecordException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

    }

}
