using System.IO;
using System.Text;

namespace MediaSmartUpdate
{
    /// <summary>
    /// A StringWriter that reports the given encoding, so an XmlWriter over it declares that
    /// encoding instead of UTF-16.
    /// </summary>
    public class StringWriterWithEncoding : StringWriter
    {
        private Encoding encoding;

        public StringWriterWithEncoding(StringBuilder sb, Encoding encoding) : base(sb)
        {
            this.encoding = encoding;
        }

        public override Encoding Encoding
        {
            get { return encoding; }
        }
    }
}
