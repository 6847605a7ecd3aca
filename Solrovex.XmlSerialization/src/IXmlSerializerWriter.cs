/*
 * Calls a serializer makes to emit XML; StartNodeWithAttr must be followed by attributes and then
 * CloseStartNodeWithAttr.
 */
namespace Solrovex.XmlSerialization
{
  public interface IXmlSerializerWriter
  {
    void EndDocument();
    void StartNodeNoAttr(string nodeName);
    void StartNodeWithAttr(string nodeName);
    void CloseStartNodeWithAttr();
    void EndNode(string nodeName);
    void WriteScalar(string nodeName, string contentTypeName, object value);
    void WriteAttribute(string attrName, string value);
  }
}
