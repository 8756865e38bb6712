using System.IO;
using System.Xml.Serialization;

namespace Dratara.XML
{
    /// <summary>
    /// Save serializes this as T, so a derived class must name itself as T.
    /// </summary>
    public class XmlSerializable<T> where T: class
    {

        public static T FromFile(string FileName)
        {
            T ReturnValue;

            try
            {
                XmlSerializer s1 = new XmlSerializer(typeof(T));

                // The reader is closed even when the XML does not deserialize.
                using (TextReader r1 = new StreamReader(FileName))
                {
                    ReturnValue = (T)s1.Deserialize(r1);
                }
            }
            catch (FileNotFoundException)
            {
                // A missing file is passed to the caller unchanged, as are all other errors.
                throw;
            }

            return ReturnValue;
        }


        /// <summary>
        /// Save item to a file; throw exceptions if errors 
        /// encountered
        /// </summary>
        /// <param name="FileName"></param>
        public void Save(string FileName)
        {
            try
            {
                // Empty namespace
                XmlSerializerNamespaces n1 = new XmlSerializerNamespaces();
                // An empty prefix and namespace keep the xsi/xsd declarations off the root
                // element.
                n1.Add("", "");

                XmlSerializer s1 = new XmlSerializer(typeof(T));
                // An existing file is overwritten. The writer is closed even when serializing
                // fails.
                using (TextWriter w1 = new StreamWriter(FileName))
                {
                    s1.Serialize(w1, this, n1);
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
