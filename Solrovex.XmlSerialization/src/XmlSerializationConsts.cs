/*
 * Attribute names the XML writer and deserializer use for serializer identity and types.
 */
namespace Solrovex.XmlSerialization
{
  public static class XmlSerializationConsts
  {
    public const string SerializerTypeNameAttributeName = "SerializerTypeName";
    public const string ContentTypeNameAttributeName = "Type";
  }
}
