using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.XmlSerialization
{
  /// <summary>
  /// Represents a node in the Xml serialization process. This class is not thread-safe.
  /// </summary>
  [Serializable]
  public class TextSerializationNode : ISerializationNode
  {
    /// <summary>
    /// Only Scalar nodes carry a Value; class and list nodes are built by the factories below with
    /// no Value, so IsNullValue is true for them.
    /// </summary>
    private SerializationNodeKinds _NodeKind;
    private string _SerializationName;
    private string _ValueTypeName;
    private string _Value;

    /// <summary>
    /// This constructor is mutable.
    /// Inheritance: Available.
    /// Thread-safety: Safe.
    /// </summary>
    protected
    TextSerializationNode(
      SerializationNodeKinds nodeKind)
    {
      NodeKind = nodeKind;
      return;
    }

    /// <summary>
    /// Inheritance: Mutability is available.
    /// Thread-safety: Safe.
    /// Data-validation: It may be any value.
    /// Nullable: No.
    /// </summary>
    public
    SerializationNodeKinds
    NodeKind
    {
      get
      {
        return _NodeKind;
      }

      protected
      set
      {
        _NodeKind = value;
        return;
      }
    }

    /// <summary>
    /// Global Replacement: Not applicable.
    /// Inheritance: Mutability is available.
    /// Thread-safety: Safe.
    /// Data-validation: It must be a non-empty value.
    /// </summary>
    public
    string
    SerializationName
    {
      get
      {
        return _SerializationName;
      }

      protected
      set
      {
        // Rejects a null or content-less name, because the name is the sort key in
        // TextHashSerializerWriter and a missing key could not be placed.
        ValidationUtils.TextHasContent(
          text: value,
          argumentName: "SerializationName");
        _SerializationName = value;
        return;
      }
    }

    /// <summary>
    /// Global Replacement: Not applicable.
    /// Inheritance: Mutability is available.
    /// Thread-safety: Safe.
    /// Data-validation: It must be a non-empty value.
    /// </summary>
    public
    string
    ValueTypeName
    {
      get
      {
        return _ValueTypeName;
      }

      protected
      set
      {
        ValidationUtils.TextHasContent(
          text: value,
          argumentName: "ValueTypeName");
        _ValueTypeName = value;
        return;
      }
    }

    /// <summary>
    /// Detailed Description:
    /// When this property is null, it means that the IsNullValue property is true.
    /// Inheritance: Mutability is available.
    /// Thread-safety: Safe.
    /// Data-validation: It may be any value.
    /// </summary>
    public
    string
    Value
    {
      get
      {
        return _Value;
      }

      protected
      set
      {
        _Value = value;
        return;
      }
    }

    /// <summary>
    /// Global Replacement: Not applicable.
    /// Thread-safety: Safe.
    /// </summary>
    public
    bool
    IsScalar
    {
      get
      {
        // Class and list nodes are never scalar, even though both leave Value null.
        return NodeKind == SerializationNodeKinds.Scalar;
      }
    }

    /// <summary>
    /// Global Replacement: Not applicable.
    /// Thread-safety: Safe.
    /// </summary>
    public
    bool
    IsNullValue
    {
      get
      {
        // A scalar node can never report true here, since GetScalarNode refuses a null value.
        return Value == null;
      }
    }

    /// <summary>
    /// Thread-safety: Safe.
    /// </summary>
    public
    static
    TextSerializationNode
    GetClassNode(
      string serializationName,
      string valueTypeName)
    {
      // The object initializer runs the validating setters, so an empty name or type name throws
      // before the node is returned.
      return
        new TextSerializationNode(
          SerializationNodeKinds.Class)
        {
          SerializationName = serializationName,
          ValueTypeName = valueTypeName
        };
    }

    /// <summary>
    /// Thread-safety: Safe.
    /// </summary>
    public
    static
    TextSerializationNode
    GetListNode(
      string serializationName,
      string valueTypeName)
    {
      return
        new TextSerializationNode(
          SerializationNodeKinds.List)
        {
          SerializationName = serializationName,
          ValueTypeName = valueTypeName
        };
    }

    /// <summary>
    /// Thread-safety: Safe.
    /// </summary>
    public
    static
    TextSerializationNode
    GetScalarNode(
      string serializationName,
      string valueTypeName,
      string value)
    {
      // A scalar node must hold text; null values are dropped earlier, in
      // TextSerializer.WriteScalar and TextHashSerializerWriter.WriteItemOutput.
      ValidationUtils.ObjectHasContent(value, "value");
      return
        new TextSerializationNode(
          SerializationNodeKinds.Scalar)
        {
          SerializationName = serializationName,
          ValueTypeName = valueTypeName,
          Value = value
        };
    }

    /// <summary>
    /// Inheritance: Global Replacement.
    /// Thread-safety: Not safe.
    /// </summary>
    public override
    string
    ToString()
    {
      return SerializationName;
    }
  }
}
