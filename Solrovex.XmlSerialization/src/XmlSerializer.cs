/*
 * Writes document objects as XML by plugging XmlSerializerWriter into the TextSerializer base,
 * whose WriteOutput drives the writer over a StringBuilder, then turns that text into bytes or a
 * file with the configured TextEncoding. The deserializer and hash serializer it hands out share
 * that encoding, so CloneDocument can round-trip a document through its own bytes.
 */
using System;
using System.Text;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.XmlSerialization
{
  public class XmlSerializer: TextSerializer
  {
    protected XmlSerializer()
    {
    }

    public XmlSerializer(TextEncoding textEncoding) :
      base(textEncoding)
    {
    }

    public override bool IsHashSerializer => false;

    protected override void CreateOutputWriter(object output)
    {
      // The output must be a StringBuilder; constructing the writer appends the XML prolog to it
      // immediately.
      ValidationUtils.ObjectType<StringBuilder>(output, nameof(output));
      SerializerWriter = new XmlSerializerWriter((StringBuilder)output);
    }

    public override ISerializer GetSerializer()
    {
      return new XmlSerializer(TextEncoding);
    }

    public override IDeserializer GetDeserializer()
    {
      return new XmlDeserializer(TextEncoding);
    }

    public override IHashSerializer GetHashSerializer(bool serializeValueTypeName)
    {
      return new TextHashSerializer(TextEncoding, serializeValueTypeName);
    }

    public override IDocument CloneDocument(IDocument source)
    {
      if(source is null)
        return null;
      // Loading with the source's runtime type means a root Type attribute naming that type is
      // used without a global lookup; saving passes no root name.
      Type actualDocumentType = source.GetType();

      byte[] buffer = SaveToBuffer(source, null);
      return GetDeserializer().LoadFromBuffer(buffer, actualDocumentType);
    }

    public override bool EqualDocuments(IDocument document1, IDocument document2)
    {
      return GetHashSerializer(true).EqualDocuments(document1, document2);
    }

    public override byte[] SaveToBuffer(IDocument serializableData, string rootName)
    {
      StringBuilder builder = new StringBuilder();
      WriteOutput(serializableData, rootName, builder);
      return TextEncoding.TextToArray(builder.ToString(), true);
    }

    public override void SaveToFile(IDocument serializableData, string rootName, string fileName)
    {
      ValidationUtils.TextHasContent(fileName, nameof(fileName));
      try
      {
        byte[] buffer = SaveToBuffer(serializableData, rootName);
        FileUtils.Save(fileName, buffer);
      }
      catch (Exception exc)
      {
        if (ExceptionUtils.IsAbort(exc))
          throw ExceptionUtils.PreserveStackTrace(exc);

        throw new ValidationException(
          $"Failed to save the document to file \"{fileName}\".",
          exc
        );
      }
    }

    public override string SaveToText(IDocument serializableData, string rootName)
    {
      StringBuilder builder = new StringBuilder();
      WriteOutput(serializableData, rootName, builder);
      return builder.ToString();
    }
  }
}
