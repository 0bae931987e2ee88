/*
 * Loads XML settings by parsing with line info, rejecting a root outside the expected namespace
 * and validating against the embedded IrNBConfig.xsd. Only after that is the root handed to
 * ConfigReader. Writing goes straight to ConfigWriter with the same namespace, so written files
 * pass the namespace check on reload.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace ConfigLib
{
    public class XmlConfigFiler
    {
        private const string _defaultNamespace = "http://obvaro.co.uk/irnb/config/2012";

        private XNamespace ns = XNamespace.Get(_defaultNamespace);
    
        public IrNBConfig LoadFrom(String filename)
        {
            // The using closes the file even though the stream overload is told to leave its input
            // open.
            using (FileStream stream = File.Open(filename, FileMode.Open, FileAccess.Read))
            {
                return LoadFrom(stream);
            }
        }

        public IrNBConfig LoadFrom(Stream stream, bool closeInput = false)
        {
            var readerSettings = new XmlReaderSettings { CloseInput = closeInput };
            using (XmlReader reader = XmlReader.Create(stream, readerSettings))
            {
                // Line info lets validation messages and ConfigReader's unknown-name error report
                // line numbers.
                XDocument doc = XDocument.Load(reader, LoadOptions.SetLineInfo);
                ValidateDocument(doc);
                return new ConfigReader(ns).ReadFrom(doc.Root);
            }
        }

        public void Write(IrNBConfig config, Stream stream, bool closeOutput = false)
        {
            new ConfigWriter(ns).Write(config, stream, closeOutput);
        }

        private void ValidateDocument(XDocument doc)
        {
            XNamespace schemaNs = doc.Root.Name.Namespace;
            // An unqualified root, or one in any other namespace, fails here before any schema
            // check.
            if (schemaNs != _defaultNamespace)
            {
                throw new InvalidOperationException(String.Format("Unknown namespace {0}.", schemaNs));
            }
            var schemas = new XmlSchemaSet();
            // The resource name is resolved relative to this type's namespace, so the .xsd must be
            // embedded under it.
            using (StreamReader sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(GetType(), "IrNBConfig.xsd")))
            using (XmlReader reader = XmlReader.Create(sr))
            {
                schemas.Add(_defaultNamespace, reader);
                bool errors = false;
                // Every event, warning or error, is printed and marks the document invalid.
                // Validation keeps going so that all problems are listed before the single
                // exception, and the final true attaches schema info to the tree.
                doc.Validate(schemas, (o, e) =>
                {
                    var ex = e.Exception as XmlSchemaValidationException;
                    if (ex != null && ex.LineNumber > 0)
                    {
                        Console.WriteLine("Line {0}: {1}", ex.LineNumber, ex.Message);
                    }
                    else
                    {
                        Console.WriteLine("{0}", e.Message);
                    }
                    errors = true;
                }, true);
                if (errors)
                {
                    throw new InvalidOperationException("Invalid configuration.");
                }
            }
        }
    }
}
