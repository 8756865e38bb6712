using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dratara.IntelHex
{
    #region iHexFile
    /// <summary>
    /// Class to interpret and generate Intel Hex 32 bit files
    /// </summary>
    public class iHexFile : IDisposable
    {
        private bool _disposed;
        LinkedList<iHexRecord> _hexRecordList;
        private UInt32 _dataStartAddress;
        private UInt32 _datasize;
        private UInt32 _dataEndAddress;
        UInt32 dataHighAddress;

        #region Getters
		
        /// <summary>
        /// Combine the data from all the data records in the iHex File
        /// </summary>
        /// <returns>byte array with the data from the iHex file</returns>
        private byte[] getBytes() 
        {
            byte[] buff= new byte[_datasize];
            UInt32 address=0;
            
            for (int i = 0; i < _datasize; i++)
                buff[i] = 0xff;

            foreach (iHexRecord record in _hexRecordList)
            {
                if (record.type == iHexRecord.recordType.DATA_R)
                {
                    record.data.CopyTo(buff, address + record.offset - _dataStartAddress);
                }
                if (record.type == iHexRecord.recordType.EXTENDED_LIN_R)
                {
                    address = ((uint)record.data[0] << 24) + ((uint)record.data[1] << 16);
                }
            }
            return buff;
        }

        /// <summary>
        /// Byte Array with all the data in the iHex file data records  
        /// </summary>
        public byte[] fileData
        {
            get { return getBytes(); }
        }

        public UInt32 fileDataSize
        {
            get { return _datasize; }
        }

        public UInt32 fileDataStart
        {
            get { return _dataStartAddress; }
        }
        #endregion Getters

        #region IDisposable Members
        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Dispose (bool disposing)
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Records are cleared only on an explicit Dispose, and the object must not be used
                // afterwards.
                if (disposing)
                {
                    _hexRecordList.Clear();
                }
            }
            _disposed = true;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Simple constructor
        /// </summary>
        public iHexFile()
        {
            _hexRecordList = new LinkedList<iHexRecord>();
            // Set to the maximum so that the first data record sets the start address.
            _dataStartAddress = UInt32.MaxValue;
            _datasize = 0;
            _hexRecordList.AddFirst(new iHexRecord(0, null, iHexRecord.recordType.EOF_R));
        }

        /// <summary>
        /// iHexFile Constructor
        /// </summary>
        /// <param name="hexFile">FileInfo Object with the ihex file</param>
        public iHexFile(FileInfo hexFile) : this(new FileStream(hexFile.FullName, FileMode.Open)) { }

        /// <summary>
        /// iHexFile Stream - PREPARED TO AVOID LINES TO STRONG IN THE WINDOWS FILE SYSTEM
        /// </summary>
        /// <param name="stream">Stream from FileInfo Object with the ihex file</param>
        public iHexFile(Stream stream) 
        {
            bool finished=false;
            _dataStartAddress = UInt32.MaxValue;
            _dataEndAddress = 0;
            _datasize = 0;

            _hexRecordList = new LinkedList<iHexRecord>();
            // Disposing the reader closes the stream, including the FileStream opened by the
            // FileInfo constructor.
            using (StreamReader sReader = new StreamReader(stream))
            {
                try
                {
                    while (sReader.Peek() >= 0)
                    {
                        string temp = sReader.ReadLine();
                        if (temp.Length != 0)
                        {
                            iHexRecord record = new iHexRecord(temp);
                            TrackDataExtent(record);
                            if (record.type == iHexRecord.recordType.EOF_R)
                            {
                                finished=true;
                            }
                            _hexRecordList.AddLast(record);

                            if(finished) break;
                        }
                    }
                    // With no data records the start stays at the maximum and the end at 0, so
                    // this subtraction wraps.
                    _datasize = _dataEndAddress - _dataStartAddress;
                    if (!finished) throw new iHexException("No EOF record in the file");
                }
                catch(Exception ex)
                {
                    throw new iHexException("Unable to read iHex File", ex);
                }
            }
        }

        /// <summary>
        /// iHexFile constructor from a buffer
        /// </summary>
        /// <param name="offset">32 bit address where the first byte of the data buffer will be written</param>
        /// <param name="data">Buffer with the data to write</param>
        /// <param name="recordSize">Max data size per Record</param>
        /// <returns></returns>
        public iHexFile(UInt32 offset, byte[] data, byte recordSize = 16) : this()
        {
            AddData(offset, data, recordSize);
        }
        #endregion Constructors
        
        #region Methods
        /// <summary>
        /// Save iHex File to a FileInfo object
        /// </summary>
        /// <param name="f">FileInfo object where to save the iHex file</param>
        /// <returns></returns>
        public void save(FileInfo f)
        {
            var str = ToString();
            var outFile=f.CreateText();
            try
            {
                outFile.Write(str, 0, str.Length);
            }
            catch (Exception ex)
            {
                throw new iHexException("Unable to save the iHex file", ex);
            }
            finally
            {
                outFile.Close();
            }
        }

        /// <summary>
        /// iHex File Constructor
        /// </summary>
        /// <param name="offset">32 bit address where the first byte of the data buffer will be written</param>
        /// <param name="data">Buffer with the data to write</param>
        /// <param name="recordSize">Max data size per Record</param>
        public int AddData(UInt32 offset, byte[] data, byte recordSize = 16)
        {
            UInt32 segmentSize = 0;
            var offsetLow = (UInt16)offset;
            var offsetHigh = (UInt16)(offset >> 16);
            UInt32 offsetCount;            
            var buff = new byte[recordSize];
            try
            { 
                AddRecord(new iHexRecord(0, new byte[] { (byte)(offsetHigh >> 8), (byte)offsetHigh }, iHexRecord.recordType.EXTENDED_LIN_R));

                offsetCount = offsetLow;
                for (UInt32 counter = 0; counter < data.Length; )
                {
                    if (offsetCount > 0xffff)
                    {
                        offsetHigh += (UInt16)(offsetCount >> 16);
                        offsetCount &= 0xffff;
                        AddRecord(new iHexRecord(0, new byte[] { (byte)(offsetHigh >> 8), (byte)offsetHigh }, iHexRecord.recordType.EXTENDED_LIN_R));
                    }
                    if (0x10000 - offsetCount <= recordSize)
                    {
                        segmentSize = (UInt32)(0x10000 - offsetCount);
                    }
                    else
                    {
                        segmentSize = recordSize;
                    }
                    if (counter + segmentSize < data.Length)
                    {
                        buff = new byte[segmentSize];
                        Array.Copy(data, counter, buff, 0, segmentSize);
                    }
                    else
                    {
                        segmentSize = (UInt32)(data.Length - counter);
                        buff = new byte[segmentSize];
                        Array.Copy(data, counter, buff, 0, segmentSize);
                    }
                    AddRecord(new iHexRecord((UInt16)offsetCount, buff, iHexRecord.recordType.DATA_R));
                    offsetCount += segmentSize;
                    counter += segmentSize;
                }
            }
            catch (Exception ex)
            {
                throw new iHexException("Unable to add the data to the iHex file", ex);
            }
            return 0;
        }

        /// <summary>
        /// Add an iHexRecord to the Hex file
        /// </summary>
        /// <param name="record">iHexRecord to be added</param>
        /// <returns></returns>
        public int AddRecord(iHexRecord record)
        {
            // Inserts before the trailing EOF record, so an EOF record must already be last. This
            // holds only for lists built by the parameterless constructor, or parsed lists that
            // ended with EOF.
            try
            {
                _hexRecordList.AddBefore(_hexRecordList.Last, record);
                TrackDataExtent(record);
            }
            catch (Exception ex)
            {
                throw new iHexException("Unable to add record to the iHex file", ex);
            }
            return 0;
        }

        /// <summary>
        /// Widens the data extent by a data record and takes the upper address bits from an
        /// extended linear address record; reading and AddRecord both go through here.
        /// </summary>
        private void TrackDataExtent(iHexRecord record)
        {
            switch (record.type)
            {
                case iHexRecord.recordType.DATA_R:
                    // Addresses combine the upper 16 bits from the latest extended linear
                    // record with the 16-bit record offset, for example 0x0001 and 0x2000
                    // give 0x00012000.
                    if (_dataStartAddress > dataHighAddress + record.offset)
                    {
                        _dataStartAddress = dataHighAddress + record.offset;
                    }
                    // The size runs from the lowest start to the furthest data end, so a
                    // record before the start keeps the data after it.
                    if (_dataEndAddress < dataHighAddress + record.offset + record.size)
                    {
                        _dataEndAddress = dataHighAddress + record.offset + record.size;
                    }
                    _datasize = _dataEndAddress - _dataStartAddress;
                    break;
                case iHexRecord.recordType.EXTENDED_LIN_R:
                    dataHighAddress = ((uint)record.data[0] << 24) + ((uint)record.data[1] << 16);
                    break;
                case iHexRecord.recordType.START_LIN_R:
                default:
                    break;
            }
        }

        /// <summary>
        /// Convert iHex File to iHex Format string
        /// </summary>
        /// <param name="emptyVal">Byte value used when the data filed is empty</param>
        /// <returns>string with the iHex file</returns>
        public string ToString(byte emptyVal=0xff)
        {
            var outStr = new StringBuilder();
            bool hasData = false;

            foreach (var record in _hexRecordList)
            {
                hasData = false;
                foreach (var data in record.data)
                {
                    if (data != emptyVal)
                    {
                        hasData = true;
                        break;
                    }
                }
                if ((record.type != iHexRecord.recordType.DATA_R) || (hasData))
                {
                    outStr.AppendLine(record.ToString());
                }
            }
            return outStr.ToString();
        }

        public LinkedList<iHexRecord> getRecords()
        {
            return _hexRecordList;
        }
        #endregion Methods 

        #region base class ToString Override

        /// <summary>
        /// Convert iHex File to iHex Format string
        /// </summary>
        /// <returns>string with the iHex file</returns>
        public override string ToString()
        {
            return ToString(0xff);
        }
        #endregion base class ToString Override
    }
    #endregion iHexFile

    #region IntelHexRecord
    /// <summary>
    /// Class to handle Intel Hex file recods 
    /// </summary>
    public class iHexRecord
    {

        byte[] int_byte;

        #region Getters & Setters

        /// <summary>
        /// Extract data from the iHex Record
        /// </summary>
        /// <returns></returns>
        private byte[] getData() 
        {
            byte size = int_byte[0];
            byte[] data = new byte[size];

            Array.Copy(int_byte, 4, data, 0, size);
            return data;
        }

        public recordType type
        {
            get { return (recordType)int_byte[3]; }
        }
        public UInt16 offset
        {
            get { return (ushort)((int_byte[1] << 8) + int_byte[2]); }
        }
        public UInt16 size
        {
            get { return int_byte[0]; }
        }
        public byte[] data
        {
            get { return getData(); }
        }

        #endregion Getters & Setters

        #region Constructors
        /// <summary>
        /// Parse an iHex string to build the iHexRecord 
        /// </summary>
        /// <param name="iHexStr">iHex file record to parse</param>
        public iHexRecord(string iHexStr)
        {
            if (iHexStr.Length > 0 && iHexStr[0] == ':')
            {
                byte temp;
                byte tempChecksum = 0;
                int byteIndex = 0;
                // Remove End of line chars at the end of the string
                iHexStr = iHexStr.TrimEnd('\r', '\n');
                int_byte = new byte[(iHexStr.Length - 1) / 2];
                // Internal buffer with all the data in the Record in binary form
                do
                {
                    temp = byte.Parse(iHexStr.Substring(1 + byteIndex * 2, 2), System.Globalization.NumberStyles.HexNumber);

                    int_byte[byteIndex] = temp;
                    tempChecksum += temp;
                    byteIndex++;
                } while (byteIndex < (iHexStr.Length - 1) / 2);
                if (tempChecksum != 0)
                    throw new iHexException("iHex Checksum Error");

            }
            else
                throw new iHexException("Wrong iHex Record");
        }

        /// <summary>
        /// Builds the iHex record from the data and the type 
        /// </summary>
        /// <param name="offset">Offset of the first data byte in the record</param>
        /// <param name="data">Buffer with the data to write in the record</param>
        /// <param name="type">Type of the iHex obejct to build</param>
        public iHexRecord(UInt16 offset, byte[] data, recordType type)
        {
            byte count;
            byte checksum = 0;
            byte temp = 0;
            int byteIndex = 0;

            if (data == null)
                count = 0;
            else
            {
                count = (byte)data.Length;
                if (data.Length > 255)
                {
                    throw new iHexException("Oversized data");
                }
            }

            int_byte = new byte[count + 5];

            temp = count;
            checksum += temp;
            int_byte[byteIndex++] = temp;

            temp = (byte)(offset >> 8);
            checksum += temp;
            int_byte[byteIndex++] = temp;

            temp = (byte)offset;
            checksum += temp;
            int_byte[byteIndex++] = temp;

            temp = (byte)type;
            checksum += temp;
            int_byte[byteIndex++] = temp;

            for (int i = 0; i < count; i++)
            {
                temp = data[i];
                checksum += temp;
                int_byte[byteIndex++] = temp;
            }

            // The two's complement of the byte sum makes the whole record, checksum included, add
            // up to 0 modulo 256.
            checksum = (byte)((~checksum) + 1);

            int_byte[byteIndex++] = checksum;

        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Convert the iHex record object to string
        /// </summary>
        /// <returns>String object with the iHex record </returns>
        public override string ToString()
        {
            var outStr = new StringBuilder();
            outStr.Append(":");
            for (int i = 0; i < int_byte.Length; i++)
                outStr.AppendFormat("{0}", int_byte[i].ToString("X2"));
            return outStr.ToString();
        }

        #endregion Methods

        /// <summary>
        /// Type of the Record
        /// </summary>
        public enum recordType
        {
            DATA_R = 0,
            EOF_R,
            EXTENDED_SEG_R,
            START_SEG_R,
            EXTENDED_LIN_R,
            START_LIN_R
        }
    }
    #endregion IntelHexRecord

    #region iHexException
    /// <summary>
    /// iHexException class
    /// </summary>
    [Serializable]
    public class iHexException : Exception
    {
        public iHexException() { }
        public iHexException(string message) : base(message) { }
        public iHexException(string message, Exception inner) : base(message, inner) { }
        protected iHexException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
    #endregion iHexException
}
