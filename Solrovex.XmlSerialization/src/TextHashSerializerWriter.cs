/*
 * Collects serialization entries as nodes, each keyed by its serialization name, and then renders
 * them as lines of text into a caller-owned StringBuilder. TextSerializer.WriteOutput creates the
 * writer through CreateOutputWriter and adds the serializer type name, the root type and every
 * scalar while it walks the object tree. Only after that walk does it call WriteOutput, so every
 * node must be added before the text is produced. TextHashSerializer then encodes or returns that
 * text, and EqualDocuments compares the encoded bytes.
 */
using System;
using System.Text;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.XmlSerialization
{
  /// <summary>
  /// Managed Heap Impact: Medium.
  /// </summary>
  public
  class TextHashSerializerWriter
    :
    KernelSortedList<string, TextSerializationNode>,
    ITextSerializerWriter
  {
  # region private variables

    /// <summary>
    /// This variable is assigned at the construction, and should never be
    /// changed after that.
    /// The mutability of the value held by this variable is managed at the
    /// constructor.
    /// </summary>
    private
    bool
    SerializeValueTypeName;

    /// <summary>
    /// This variable is assigned at the construction, and should never be
    /// changed after that.
    /// The mutability of the value held by this variable is managed at the
    /// constructor.
    /// </summary>
    private
    StringBuilder
    OutputAccumulator;
  # endregion

  # region private methods

    /// <summary>
    /// Each node becomes one line in the form name[:typeName][=value]. For example, name
    /// "Root.Count", type "System.Int32" and value "5" give "Root.Count:System.Int32=5" when type
    /// names are on, and "Root.Count=5" when they are off.
    /// </summary>
    private
    void
    WriteItemOutput(
      string serializationName,
      string value,
      string valueTypeName)
    {
      ValidationUtils.TextHasContent(
        text: serializationName,
        argumentName: "serializationName");
      ValidationUtils.TextHasContent(
        text: valueTypeName,
        argumentName: "valueTypeName");

      // A null value marks a class or list node. With type names off, such a line would hold only
      // the name, so it is left out.
      if (value == null && !SerializeValueTypeName)
      {
        return;
      }

      OutputAccumulator.Append(serializationName);

      if (SerializeValueTypeName)
      {
        OutputAccumulator.Append(":");
        OutputAccumulator.Append(valueTypeName);
      }

      // Class and list nodes carry no value, so they get no "=" part even when type names are
      // written.
      if (value != null)
      {
        OutputAccumulator.Append("=");
        OutputAccumulator.Append(value);
      }
      OutputAccumulator.Append("\n");
      return;
    }
  # endregion

  # region constructors

    /// <summary>
    /// Inheritance: Available.
    /// Mutability: Available.
    /// </summary>
    #pragma warning disable 1591
    public
    TextHashSerializerWriter(
      bool serializeValueTypeName,
      StringBuilder accumulator)
      :
      base(StringInsensitiveComparer.Instance)
    #pragma warning restore 1591
    {
      ValidationUtils.ObjectHasContent(
        obj: accumulator,
        argumentName: "accumulator");

      SerializeValueTypeName = serializeValueTypeName;
      // The builder is shared with the caller, which reads it after WriteOutput has run.
      OutputAccumulator = accumulator;
      return;
    }
  # endregion

  # region public methods

    public
    override
    string
    GetKey(
      TextSerializationNode item)
    {
      ValidationUtils.ObjectHasContent(
        obj: item,
        argumentName: "item");
      // The node's serialization name is its key, so the names passed in here determine how nodes
      // are looked up in the list.
      return item.SerializationName;
    }

    public
    void
    AddClassTypeName(
      string serializationName,
      Type type)
    {
      ValidationUtils.ObjectHasContent(
        obj: type,
        argumentName: "type");

      SerializationUtils.ValidateSignableType(type);

      // A class or list node stores the type's full name and leaves its value null.
      TextSerializationNode
      node
      =
        TextSerializationNode.GetClassNode(serializationName, type.FullName);
      Add(node);
      return;
    }

    public
    void
    AddListTypeName(
      string serializationName,
      Type type)
    {
      ValidationUtils.ObjectHasContent(
        obj: type,
        argumentName: "type");

      SerializationUtils.ValidateSignableType(type);

      TextSerializationNode
      node
      =
        TextSerializationNode.GetListNode(serializationName, type.FullName);
      Add(node);
      return;
    }

    public
    void
    AddScalar(
      string serializationName,
      object value)
    {
      // Null scalars are rejected here; TextSerializer.WriteScalar already skips null values
      // before calling this method.
      ValidationUtils.ObjectHasContent(
        obj: value,
        argumentName: "value");

      string
      valueTypeName = value.GetType().FullName;

      // The value is stored as its text form, which is what appears after "=" in the output.
      string
      valueToText = ScalarEncoder.ValueToText(value);

      TextSerializationNode
      node
      =
        TextSerializationNode.GetScalarNode(
        serializationName: serializationName,
        valueTypeName: valueTypeName,
        value: valueToText);
      Add(node);
      return;
    }

    public
    void
    WriteOutput()
    {
      foreach (var node in (KernelObservableList<TextSerializationNode>) this)
      {
        WriteItemOutput(
          serializationName: node.SerializationName,
          value: node.Value,
          valueTypeName: node.ValueTypeName);
      }
    }
  # endregion

  # region ITextSerializerWriter

    void
    ITextSerializerWriter.Add(
      TextSerializationNode node)
    {
      Add(node);
    }
  # endregion
  }
}
