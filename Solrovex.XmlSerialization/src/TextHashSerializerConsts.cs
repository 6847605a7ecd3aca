/*
 * Separator strings for the text hash format: name/type, metadata/value, and items.
 */
namespace Solrovex.XmlSerialization
{
  public static class TextHashSerializerConsts
  {
    public const string NameTypeSeparator = ":";
    public const string MetadataValueSeparator = "=";
    public const string ItemSeparator = "\n";
  }
}
