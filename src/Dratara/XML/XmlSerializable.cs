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
                XmlSerializer serializer = new XmlSerializer(typeof(T));

                // The reader is closed even when the XML does not deserialize.
                using (TextReader reader = new StreamReader(FileName))
                {
                    ReturnValue = (T)serializer.Deserialize(reader);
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
                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                // An empty prefix and namespace keep the xsi/xsd declarations off the root
                // element.
                namespaces.Add("", "");

                XmlSerializer serializer = new XmlSerializer(typeof(T));
                // An existing file is overwritten. The writer is closed even when serializing
                // fails.
                using (TextWriter writer = new StreamWriter(FileName))
                {
                    serializer.Serialize(writer, this, namespaces);
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
