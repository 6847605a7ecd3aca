/*
 * Extends the serializer writer with keying and adding of text serialization nodes.
 */
using Solrovex.Serialization;

namespace Solrovex.XmlSerialization
{
  public interface ITextSerializerWriter: ISerializerWriter
  {
    string GetKey(TextSerializationNode value);
    void Add(TextSerializationNode node);
  }
}
