using System.Xml;
using System.Xml.Serialization;

namespace Oblatix.CyveTor.Shared.Xml;

/// <summary>
/// Reads and writes T as XML text (XmlSerializer); unknown elements are skipped.
/// </summary>
public class MemoryXmlSerializer<T>
{
    private static readonly XmlSerializer Serializer = new(typeof(T));

    public T Deserialize(string xml)
    {
        using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        return (T)Serializer.Deserialize(reader)!;
    }

    public string Serialize(T value)
    {
        using var writer = new StringWriter();
        Serializer.Serialize(writer, value);
        return writer.ToString();
    }
}
