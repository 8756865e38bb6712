using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dratara.CyacdFiles
{
    /// <summary>
    /// A *.cyacd file from Cypress containing the firmware for a bootloader
    /// Doesn't have a start address because it is included inside the records
    /// </summary>
    public class CyacdFile : IDisposable
    {
        private bool _disposed = false;

        private CyacdHeader _cyacdHeader;                               //!< The top record in the file
        private LinkedList<CyacdRecord> _cyacdRecordList;              //!< The rest of the records

        /// <summary>
        /// Gets the Cyacd Header
        /// </summary>
        public CyacdHeader Header
        {
            get
            {
                return _cyacdHeader; 
            }
        }
        /// <summary>
        /// Gets the Cyacd record list
        /// </summary>
        public LinkedList<CyacdRecord> CyacdRecordList
        {
            get
            {
                return _cyacdRecordList;
            }
        }

        private uint _flashRowSize;

        private uint _dataStartAddress;
        private uint _datasize;
        private uint _dataEndAddress;

        /// <summary>
        /// Rebuilds a flat image on every call, so each read of fileData allocates a new array of
        /// _datasize bytes.
        /// </summary>
        private byte[] getBytes()
        {
            // Gaps between records stay 0xFF, the value written back for untouched flash.
            byte[] dataBytes = new byte[_datasize];

            //Fill the array with FF
            for (int index = 0; index < _datasize; index++)
            {
                dataBytes[index] = 0xff;
            }

            foreach (CyacdRecord cyacdRecord in _cyacdRecordList)
            {
                // Flash address of the record: each array spans 512 rows of _flashRowSize bytes.
                // With 128-byte rows, array 1 row 3 gives 1*512*128 + 3*128 = 65920.
                uint recordStartAddress = (uint)(cyacdRecord.arrayID * 512 * _flashRowSize + cyacdRecord.rowNumber * _flashRowSize);
                // The offset is relative to the lowest record address, so the buffer begins at
                // fileDataStart.
                cyacdRecord.data.CopyTo(dataBytes, recordStartAddress - _dataStartAddress);
            }

            return dataBytes;
        }

        /// <summary>
        /// gets the file data
        /// </summary>
        public byte[] fileData
        {
            get
            {
                return getBytes(); 
            }
        }

        /// <summary>
        /// gets the file data size starting at fileDataStart
        /// </summary>
        public uint fileDataSize
        {
            get
            {
                return _datasize; 
            }
        }
        /// <summary>
        /// gets the start address of the file data
        /// </summary>
        public uint fileDataStart
        {
            get
            {
                return _dataStartAddress;
            }
        }



        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Only the record list is cleared; the header is left as it is.
                    _cyacdRecordList.Clear();
                }

                _disposed = true;
            }
        }

        public CyacdFile()
        {
            _cyacdHeader = null;

            _cyacdRecordList = new LinkedList<CyacdRecord>();

            // Sentinel set to the maximum value so the first record's address always replaces it
            // as the minimum.
            _dataStartAddress = 0Xffffffff;
            _flashRowSize = 0;
            _datasize = 0;

        }

        /// <summary>
        /// The flash row size is given here because no records are read to infer it.
        /// </summary>
        public CyacdFile(CyacdHeader header, ushort flashRowSize = 128)
        {
            _cyacdHeader = header;

            _cyacdRecordList = new LinkedList<CyacdRecord>();

            _dataStartAddress = 0Xffffffff;
            _flashRowSize = flashRowSize;
            _datasize = 0;
        }

        /// <summary>
        /// Constructor that opens and read an *.cyacd file
        /// </summary>
        /// <param name="cyacdFile">*.cyacd file</param>
        public CyacdFile(FileInfo cyacdFile)
            : this(new FileStream(cyacdFile.FullName, FileMode.Open)) 
        {
        }

        /// <summary>
        /// The first line must be the header, and every later line is parsed as a data record.
        /// </summary>
        public CyacdFile(Stream stream)
        {
            _dataStartAddress = 0Xffffffff;
            _dataEndAddress = 0;
            _datasize = 0;
           
            _cyacdRecordList = new LinkedList<CyacdRecord>();

            // Disposing the reader also closes the passed stream, so callers cannot reuse it
            // afterwards.
            using (StreamReader cyacdStreamReader = new StreamReader(stream))
            {
                try
                {
                    CyacdHeader cyacdHeader = new CyacdHeader(cyacdStreamReader.ReadLine());
                    _cyacdHeader = cyacdHeader;

                    while (cyacdStreamReader.Peek() >= 0)
                    {
                        AddRecord(new CyacdRecord(cyacdStreamReader.ReadLine()));
                    }

                    // The size runs from the lowest start to the highest end, holes included. With
                    // no records the start stays 0xFFFFFFFF and the end 0, so the unsigned
                    // subtraction wraps to 1.
                    _datasize = _dataEndAddress - _dataStartAddress;
                }
                catch (Exception e)
                {
                    // Any parse failure, in the header or in any record, is wrapped so callers
                    // only need to catch CyacdRecordException.
                    throw new CyacdRecordException("Unable to read *.cyacd File",e);
                }
            }
        }
        /// <summary>
        /// Saves the *.cyacd file
        /// </summary>
        /// <param name="f">*.cyacd file</param>
        public void save(FileInfo f)
        {
            string data = ToString();

            // Writes the file
            StreamWriter streamWriter = f.CreateText();
            // The writer is closed in finally, so the file handle is released even when the write
            // fails.
            try
            {
                streamWriter.Write(data);
            }
            catch (Exception e)
            {
                throw new CyacdRecordException("Unable to save the iHex file",e);
            }
            finally
            {
                streamWriter.Close();
            }
        }
        /// <summary>
        /// Adds a record to the file
        /// </summary>
        /// <param name="record">Record to add</param>
        /// <returns>0 if success</returns>
        public int AddRecord(CyacdRecord record)
        {
            try
            {
                // The row size is taken from the first record's length, and every record
                // address is computed with it.
                if (_flashRowSize == 0)
                { _flashRowSize = record.size; }

                // Same address formula as getBytes; keep the two in step or the image
                // offsets will not match.
                uint recordAddress = (uint)(record.arrayID * 512 * _flashRowSize + record.rowNumber * _flashRowSize);

                //record the lowest start address
                if (_dataStartAddress > recordAddress)
                {
                    _dataStartAddress = recordAddress;
                }

                //Record the higher end address
                if (_dataEndAddress < recordAddress + record.size)
                {
                    _dataEndAddress = recordAddress + record.size;
                }
                _datasize = _dataEndAddress - _dataStartAddress;

                _cyacdRecordList.AddLast(record);
            }
            catch (Exception e)
            {
                throw new CyacdRecordException("Unable to add record to the cyacd file",e);
            }

            return 0;
        }
       /// <summary>
       /// prints all the cyacd records including header
       /// </summary>
       /// <param name="emptyVal">Value of the empty data</param>
       /// <returns>formatted string of cyacd file</returns>
        public string ToString(byte emptyVal = 0xff)
        {
            StringBuilder cyacdMessage = new StringBuilder();
            bool hasData = false;

            // A file built with the parameterless constructor has no header line.
            if (_cyacdHeader != null)
            {
                cyacdMessage.AppendLine(_cyacdHeader.ToString());
            }

            foreach (CyacdRecord cyacdRecord in _cyacdRecordList)
            {
                 // A record is written only if at least one byte differs from emptyVal, so rows
                 // that are all blank are dropped from the output.
                 hasData = false;
                foreach (byte b in cyacdRecord.data)
                {
                    if (b != emptyVal)
                        hasData = true;
                }
                if (hasData)
                {
                    cyacdMessage.AppendLine(cyacdRecord.ToString()); 
                }
            }

            return cyacdMessage.ToString();
        }
        public override string ToString()
        {
            return ToString (0xff);
        }
    }
}
