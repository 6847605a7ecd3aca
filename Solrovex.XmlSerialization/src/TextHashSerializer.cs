using System;
using System.Text;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.XmlSerialization
{
  /// <summary>
  /// This class is thread-safe after it is initialized.
  /// </summary>
  [Serializable]
  public class TextHashSerializer: TextSerializer, IHashSerializer
  {

  # region private variables

    /// <summary>
    /// Inheritance: Mutability is available.
    /// Thread safety: Safe.
    /// </summary>
    private
    bool
    _SerializeValueTypeName;
  # endregion

  # region constructors

    /// <summary>
    /// Inheritance: Available.
    /// Mutability: Available.
    /// </summary>
    protected
    TextHashSerializer()
    {
      return;
    }

    /// <summary>
    /// Inheritance: Available.
    /// Mutability: Available.
    /// </summary>
    public
    TextHashSerializer(
      TextEncoding textEncoding,
      bool serializeValueTypeName)
      :
      base(textEncoding)
    {
      SerializeValueTypeName = serializeValueTypeName;
      return;
    }
  # endregion

  # region public properties

    /// <summary>
    /// Inheritance: It is immutable.
    /// Thread safety: Safe.
    /// </summary>
    public
    override
    bool
    IsHashSerializer
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Inheritance: Mutability is available.
    /// Thread safety: Safe.
    /// Nullable: No.
    /// Data validation: It may be anything.
    /// </summary>
    [Serialize]
    public
    bool
    SerializeValueTypeName
    {
      get
      {
        return _SerializeValueTypeName;
      }

      protected
      set
      {
        _SerializeValueTypeName = value;
        return;
      }
    }
  # endregion

  # region methods

    /// <remarks>
    /// Output type: StringBuilder
    /// </remarks>
    protected
    override
    void
    CreateOutputWriter(
      object output)
    {
      // The hash form requires a StringBuilder; any other output type throws here.
      ValidationUtils.ObjectType<StringBuilder>(
        obj: output,
        argumentName: "output");
      // A new writer is made for each call, so lines from earlier calls never carry over into this
      // one.
      HashSerializerWriter
      =
        new TextHashSerializerWriter(
          serializeValueTypeName: SerializeValueTypeName,
          accumulator: (StringBuilder) output);
      return;
    }

    /// <summary>
    /// This method is like serializer spawner.
    /// Thread-safety: Safe.
    /// </summary>
    public
    override
    ISerializer
    GetSerializer()
    {
      ISerializer
      serializer
      =
        new XmlSerializer(TextEncoding);
      return serializer;
    }

  # endregion

  # region public methods

    /// <summary>
    /// This method is like deserializer spanwer.
    /// Thread-safety: Safe.
    /// </summary>
    public
    override
    IDeserializer
    GetDeserializer()
    {
      IDeserializer
      deserializer
      =
        new XmlDeserializer(TextEncoding);
      return deserializer;
    }

    /// <summary>
    /// This method is like hasher spawner.
    /// Thread-safety: Safe.
    /// </summary>
    public
    override
    IHashSerializer
    GetHashSerializer(
      bool serializeValueTypeName)
    {
      IHashSerializer
      serializer
      =
        new TextHashSerializer(TextEncoding, serializeValueTypeName);
      return serializer;
    }

    /// <summary>
    /// Thread-safety: Safe.
    /// </summary>
    public
    override
    IDocument
    CloneDocument(
      IDocument source)
    {
      return GetSerializer().CloneDocument(source);
    }

    /// <summary>
    /// Thread-safety: Safe.
    /// </summary>
    public
    override
    bool
    EqualDocuments(
      IDocument document1,
      IDocument document2)
    {
      if (document1 == null)
      {
        return document2 == null;
      }

      if (document2 == null)
      {
        return false;
      }

      // Without type names, values that render to the same text but have different types would
      // yield identical lines, so equality is refused.
      if (!SerializeValueTypeName)
      {
        throw
          new ValidationException(
            "A hash serializer may be used to check the equality between "
            + "documents only if its \"SerializeValueTypeName\" property is "
            + "true.");
      }

      // A null root name falls back to the type name, so both documents get comparable root lines.
      byte[]
      buffer1 = SaveToBuffer(document1, null);

      byte[]
      buffer2 = SaveToBuffer(document2, null);

      return BufferUtils.Equals(buffer1, buffer2);
    }

    /// <summary>
    /// Thread-safety: Safe.
    /// </summary>
    public
    override
    byte[]
    SaveToBuffer(
      IDocument serializableData,
      string rootName)
    {
      StringBuilder
      output
      =
        new StringBuilder();

      WriteOutput(serializableData, rootName, output);
      // The encoded bytes are what EqualDocuments compares; two documents are equal only when
      // their sorted lines match byte for byte.
      return TextEncoding.TextToArray(output.ToString(), true);
    }

    /// <summary>
    /// Thread-safety: Safe.
    /// </summary>
    public
    override
    void
    SaveToFile(
      IDocument serializableData,
      string rootName,
      string fileName)
    {
      ValidationUtils.TextHasContent(
        text: fileName,
        argumentName: "fileName");
      try
      {
        byte[]
        buffer = SaveToBuffer(serializableData, rootName);
        FileUtils.Save(fileName, buffer);
      }
      catch (Exception e)
      {
        // Abort exceptions are rethrown with their stack trace preserved, not wrapped, so a thread
        // abort is not turned into a ValidationException.
        if (ExceptionUtils.IsAbort(e))
        {
          throw ExceptionUtils.PreserveStackTrace(e);
        }

        throw
          new ValidationException(
            "Failed to save the document to file \"" + fileName + "\".", e);
      }
    }

    /// <summary>
    /// Thread-safety: Safe.
    /// </summary>
    public
    override
    string
    SaveToText(
      IDocument serializableData,
      string rootName)
    {
      StringBuilder
      output
      =
        new StringBuilder();

      WriteOutput(serializableData, rootName, output);
      return output.ToString();
    }
  # endregion
  }
}
