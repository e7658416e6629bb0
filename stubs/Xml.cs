// A stand-in for the host's framework: the XML helpers that the submission-package plug-ins use.
namespace Sfs.Utilities.Xml
{
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Xsl;

    public static class XmlTransformer
    {
        public static void DoTransformXml(ref XmlDocument xmlDocument, string styleSheetUri, XsltArgumentList arguments, XsltSettings settings)
        {
            var transform = new XslCompiledTransform();
            transform.Load(styleSheetUri, settings, new XmlUrlResolver());
            DoTransformXml(ref xmlDocument, transform, arguments);
        }

        internal static void DoTransformXml(ref XmlDocument xmlDocument, XslCompiledTransform transform, XsltArgumentList arguments)
        {
            using (var output = new MemoryStream())
            {
                transform.Transform(xmlDocument, arguments, output);
                output.Position = 0;
                xmlDocument = new XmlDocument();
                xmlDocument.Load(output);
            }
        }
    }

    /// <summary>
    /// UTF-8 without a byte order mark, named in upper case: a document saved through it declares
    /// encoding="UTF-8".
    /// </summary>
    public class UpperCaseUTF8Encoding : UTF8Encoding
    {
        public UpperCaseUTF8Encoding()
            : base(false)
        {
        }

        public override string WebName
        {
            get { return base.WebName.ToUpperInvariant(); }
        }
    }
}
