/*
 * Converts objects to and from XML with XmlSerializer; output is indented and has no XML
 * declaration or namespace attributes.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Dravodor.Harmonogram.Wspolne.Klasy
{
  internal class UzytkiXml
  {
    public object XmlToObject(System.Type type, string xml)
    {
      var serializer = new XmlSerializer(type, String.Empty);
      var sr = new StringReader(xml);
      // While reading, DTDs are ignored and no external resources are resolved.
      var ustawienia = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
      using (var reader = XmlReader.Create(sr, ustawienia))
      {
        return serializer.Deserialize(reader);
      }
    }

    public string ObjectToXml(object obj)
    {
      XmlSerializer serializer = new XmlSerializer(obj.GetType());
      var settings = new XmlWriterSettings();
      settings.OmitXmlDeclaration = true;
      settings.Indent = true;
      settings.IndentChars = "  ";

      using (var stringWriter = new StringWriter())
      {
        using (XmlWriter writer = XmlWriter.Create(stringWriter, settings))
        {
          var ns = new XmlSerializerNamespaces();
          // Mapping the empty prefix to no namespace keeps the xsi and xsd declarations off the
          // root element.
          ns.Add("", "");
          serializer.Serialize(writer, obj, ns);
        }

        // This is read after the XmlWriter is disposed, so its buffered output has been flushed.
        return stringWriter.ToString();
      }
    }
  }
}
