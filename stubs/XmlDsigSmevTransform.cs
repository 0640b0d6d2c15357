// Stand-in for the SMEV transform of the GOST provider's .NET SDK, which is not to be had here.
// It keeps the algorithm name but not the SMEV normalisation rules: its input is handed on
// unchanged as a stream.
using System;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace CryptoPro.Sharpei.Xml
{
    public class XmlDsigSmevTransform : Transform
    {
        private Stream _output;

        public XmlDsigSmevTransform()
        {
            Algorithm = "urn://smev-gov-ru/xmldsig/transform";
        }

        public override Type[] InputTypes => new[] { typeof(Stream), typeof(XmlDocument) };

        public override Type[] OutputTypes => new[] { typeof(Stream) };

        public override void LoadInnerXml(XmlNodeList nodeList)
        {
        }

        protected override XmlNodeList GetInnerXml()
        {
            return null;
        }

        public override void LoadInput(object obj)
        {
            if (obj is XmlDocument document)
            {
                MemoryStream stream = new MemoryStream();
                document.Save(stream);
                stream.Position = 0;
                obj = stream;
            }
            _output = (Stream) obj;
        }

        public override object GetOutput()
        {
            return _output;
        }

        public override object GetOutput(Type type)
        {
            if (type != typeof(Stream))
            {
                throw new ArgumentException("only a stream is given out", nameof(type));
            }
            return _output;
        }
    }
}
