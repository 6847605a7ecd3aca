using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.XmlSerialization
{
  /// <summary>
  /// Represents a serializer for text documents.
  /// This class is thread-safe after it is initialized.
  /// </summary>
  [Serializable]
  public abstract class TextSerializer: ITextualSerializer
  {
  # region protected variables

    /// <summary>
    /// This variable is expected to be in a mutable state.
    /// </summary>
    protected
    IXmlSerializerWriter
    SerializerWriter;

    /// <summary>
    /// This variable is expected to be in a mutable state.
    /// </summary>
    protected
    TextHashSerializerWriter
    HashSerializerWriter;

  # endregion

  # region private variables

    /// <summary>
    /// Temporary information by Serialize() method.
    /// Expected to be initialized to null.
    /// </summary>
    private
    object
    RootSerializableData;

    /// <summary>
    /// Counts every readable and writable property that was examined, whether or not it was written
    /// out.
    /// </summary>
    private
    int
    _CandidatePropCount;

    /// <summary>
    /// Counts only the properties actually passed to ProcessObject; it is always less than or equal
    /// to CandidatePropCount.
    /// </summary>
    private
    int
    _ProcessedPropCount;

    private
    TextEncoding
    _TextEncoding;
  # endregion

  # region constructors

    /// <summary>
    /// Inheritance: Available.
    /// Mutability: Available.
    /// </summary>
    protected
    TextSerializer()
    {
      return;
    }

    /// <summary>
    /// Inheritance: Available.
    /// Mutability: Available.
    /// </summary>
    protected
    TextSerializer(
      TextEncoding textEncoding)
    {
      TextEncoding = textEncoding;
      return;
    }
  # endregion

  # region public properties

    /// <summary>
    /// Inheritance: Mutability is available.
    /// Thread safety: Safe.
    /// Nullable: No.
    /// Data validation: It may be anything.
    /// </summary>
    public
    int
    CandidatePropCount
    {
      get
      {
        return _CandidatePropCount;
      }

      protected
      set
      {
        _CandidatePropCount = value;
        return;
      }
    }

    /// <summary>
    /// Inheritance: Mutability is available.
    /// Thread safety: Safe.
    /// Nullable: No.
    /// Data validation: It may be anything.
    /// </summary>
    public
    int
    ProcessedPropCount
    {
      get
      {
        return _ProcessedPropCount;
      }

      protected
      set
      {
        _ProcessedPropCount = value;
        return;
      }
    }

    /// <summary>
    /// Inheritance: Mutability is available.
    /// Thread safety: Safe.
    /// Nullable: No.
    /// Data validation: It must be a non-empty value.
    /// </summary>
    [Serialize]
    public
    TextEncoding
    TextEncoding
    {
      get
      {
        return _TextEncoding;
      }

      protected
      set
      {
        ValidationUtils.ObjectHasContent(
          obj: value,
          argumentName: "TextEncoding");
        _TextEncoding = value;
        return;
      }
    }
  # endregion

  # region private methods

    private
    void
    WriteScalar(
      string name,
      object value)
    {
      ValidationUtils.TextHasContent(
        text: name,
        argumentName: "name");
      // A null property value writes nothing in either mode, so null and absent properties produce
      // the same output.
      if (value == null)
      {
        return;
      }

      // In hash mode the value is not checked with ScalarEncoder.IsScalar here; callers reach this
      // method only after that check.
      if (IsHashSerializer)
      {
        HashSerializerWriter.AddScalar(
          serializationName: name,
          value: value);
        return;
      }

      // Default serialization mode (Xml).

      Type
      valueType = value.GetType();

      if (!ScalarEncoder.IsScalar(valueType))
      {
        throw
          new ValidationException(
            "The object to serialize is not a scalar, but a "
            + "\"" + (valueType.FullName) + "\".");
      }
      SerializerWriter.WriteScalar(name, valueType.FullName, value);
      return;
    }

    private
    void
    ProcessList(
      string serializationName,
      object listObject,
      string listItemName)
    {
      // Initial validations.

      ValidationUtils.TextHasContent(
        text: serializationName,
        argumentName: "serializationName");
      ValidationUtils.ObjectHasContent(
        obj: listObject,
        argumentName: "listObject");
      // A list with no declared item name writes its items under "Item".
      if (TextUtils.NoContent(listItemName))
      {
        listItemName = "Item";
      }

      // Determine the type of the list.

      Type
      listType = listObject.GetType();

      // If it is an array, make sure that it is only one dimensional.

      if (listType.IsArray)
      {
        var
        array = (Array) listObject;
        // Only single-dimension arrays can be enumerated as a flat sequence of items, so a rank of
        // 2 or more is rejected.
        if (array.Rank != 1)
        {
          throw
            new ValidationException(
              "Can't serialize list \"" + serializationName + "\" because "
              + "it is multi-dimensional (" + (array.Rank) + ").");
        }
      }

      // Search for the Serializing method in the object.

      var
      method
      =
        listType.GetMethod(
          "Serializing",
          BindingFlags.Instance
          | BindingFlags.Public | BindingFlags.NonPublic,
          null, // Using only default binder.
          Type.EmptyTypes,
          null);
      // The optional parameterless Serializing hook runs before the items are read, so the list
      // can prepare its contents first.
      if (method != null)
      {
        method.Invoke(listObject, null);
      }

      // Re-cast the object as a list.

      var
      list
      =
        (System.Collections.IEnumerable) listObject;

      // If the list has declared the type of its item, use it to complement
      // other types declaration.

      Type
      itemDeclaredType
      =
        null;

      // The declared item type decides which items need no global portable type: an item of
      // exactly that type passes, and any other type must be registered.
      if (listType.IsArray)
      {
        itemDeclaredType = listType.GetElementType();
        if (itemDeclaredType == null)
        {
          throw
            new ValidationException(
              "The list of type \""
              + (listType.FullName) + "\" doesn't have a type for items.");
        }
      }
      else if (typeof(Solrovex.Kernel.IItemTypeAwareList).IsAssignableFrom(
        listType))
      {
        itemDeclaredType =
          ((Solrovex.Kernel.IItemTypeAwareList) (object) list).ItemDeclaredType;
        if (itemDeclaredType == null)
        {
          throw
            new ValidationException(
              "The list of type \""
              + (listType.FullName) + "\" doesn't have a type for items.");
        }
      }

      // Iterate over the items in the list.

      var
      listItemIndex
      =
        0;

      foreach (object itemObject in list)
      {
        // Null items are skipped and do not advance the index, so in hash mode three items with
        // the middle one null are numbered 0 and 1.
        if (itemObject != null)
        {
          Type
          itemType = itemObject.GetType();
          if (itemType == null)
          {
            throw
              new ValidationException(
                "The list item type for list \""
                + serializationName + "\" is missing.");
          }

          var
          isItemDeclaredTypeDifferent
          =
            true;

          if (itemDeclaredType != null)
          {
            isItemDeclaredTypeDifferent = itemType != itemDeclaredType;
          }

          if (
            isItemDeclaredTypeDifferent
            && PortableTypes.FindGlobal(itemType) == null)
          {
            throw
              new ValidationException(
                "The list item with the content type \""
                + (itemType.FullName) + "\"" + ", from the list property \""
                + serializationName + "\"" + ", can't be serialized because "
                + "the type was not declared as serializable.");
          }

          // Generate the full serialization name.

          string
          formattedSerializationName;

          // Hash lines need a unique full path for each item, since they are sorted by name; the
          // markup form nests items under their parent and needs only the short item name.
          if (IsHashSerializer)
          {
            formattedSerializationName
            =
              SerializationUtils.FormatSerializationListItemName(
              parentName: serializationName,
              listItemName: listItemName,
              itemsCounter: listItemIndex);
          }

          else
          {
            formattedSerializationName = listItemName;
          }

          if (ScalarEncoder.IsScalar(itemType))
          {
            WriteScalar(formattedSerializationName, itemObject);
          }
          else
          {
            // The opening tag is written before the nested-list check, so an exception thrown here
            // leaves the markup element unclosed.
            if (!IsHashSerializer)
            {
              SerializerWriter.StartNodeWithAttr(listItemName);
              SerializerWriter.WriteAttribute("Type", itemType.FullName);
              SerializerWriter.CloseStartNodeWithAttr();
            }

            if (SerializationUtils.IsList(itemType))
            {
              throw
                new ValidationException(
                  "Can't serialize nested list \"" + serializationName
                  + "\".");
            }

            if (SerializationUtils.IsClass(itemType))
            {
              ProcessClass(
                serializationName: formattedSerializationName,
                serializableData: itemObject);
            }
            else
            {
              throw
                new ValidationException(
                  "List items of type \"" + itemType.FullName
                  + "\" can't be serialized.");
            }

            if (!IsHashSerializer)
            {
              SerializerWriter.EndNode(listItemName);
            }
          }

          listItemIndex++;
        }
      }

      // Search for the Serialized method in the object.

      method
      =
        listType.GetMethod(
          "Serialized",
          BindingFlags.Instance
          | BindingFlags.Public | BindingFlags.NonPublic,
          null, // Using only default binder.
          Type.EmptyTypes,
          null);
      // The Serialized hook runs only after every item is written; an exception during the items
      // skips it.
      if (method != null)
      {
        method.Invoke(list, null);
      }
    }

    private
    void
    ProcessClass(
      string serializationName,
      object serializableData)
    {
      // Initial validations.

      ValidationUtils.TextHasContent(
        text: serializationName,
        argumentName: "serializationName");
      ValidationUtils.ObjectHasContent(
        obj: serializableData,
        argumentName: "serializableData");

      // Get the type of the object being serialized.

      Type
      classType = serializableData.GetType();
      // The class is checked before any hook runs, so an unsupported type throws without calling
      // Serializing.
      SerializationUtils.CheckSerializableClass(classType);

      // Search for the Serializing method in the object.

      var
      method
      =
        classType.GetMethod(
          "Serializing",
          BindingFlags.Instance
          | BindingFlags.Public | BindingFlags.NonPublic,
          null, // Using only default binder.
          Type.EmptyTypes,
          null);
      if (method != null)
      {
        method.Invoke(serializableData, null);
      }

      foreach (
        var
        propertyInfo
        in
        classType.GetProperties(
          BindingFlags.Instance
          | BindingFlags.Public | BindingFlags.NonPublic))
      {
        // Skip if cannot read and write into property.

        if (!propertyInfo.CanRead || !propertyInfo.CanWrite)
        {
          continue;
        }

        // If the serializing is skipped because of a custom attribute,
        // then skip this iteration.

        string
        foundPropName,
        foundListItemName;

        object
        foundValue;

        // A property the attribute check rejects still counts as a candidate but not as processed.
        if (
          !SerializationUtils.CheckSerializeAttribute(
            propertyInfo,
            serializableData,
            RootSerializableData,
            IsHashSerializer,
            serializationName: out foundPropName,
            listItemName: out foundListItemName,
            propValue: out foundValue))
        {
          CandidatePropCount++;
          continue;
        }

        // It is now certain that the property should be serialized.

        string
        finalName
        =
          IsHashSerializer
          ? SerializationUtils.FormatSerializationName(
            parentName: serializationName,
            propName: foundPropName)
          : foundPropName;

        ProcessObject(
          serializationName: finalName,
          objectToProcess: foundValue,
          listItemName: foundListItemName);

        ProcessedPropCount++;
        CandidatePropCount++;
      }

      // Search for the Serialized method in the object.

      method
      =
        classType.GetMethod(
          "Serialized",
          BindingFlags.Instance
          | BindingFlags.Public | BindingFlags.NonPublic,
          null, // Using only default binder.
          Type.EmptyTypes,
          null);
      if (method != null)
      {
        method.Invoke(serializableData, null);
      }
    }

    private
    void
    ProcessObject(
      string serializationName,
      object objectToProcess,
      string listItemName)
    {
      ValidationUtils.TextHasContent(
        text: serializationName,
        argumentName: "serializationName");

      if (objectToProcess != null)
      {
        Type
        serializableType = objectToProcess.GetType();

        // If the value is scalar type...

        if (ScalarEncoder.IsScalar(serializableType))
        {
          WriteScalar(serializationName, objectToProcess);
        }
        else
        {
          // Lists and classes are wrapped in an element carrying the runtime type name, so the
          // deserializer can rebuild the concrete type.
          if (!IsHashSerializer)
          {
            // Write a opening tag on behalf of the parent process.

            SerializerWriter.StartNodeWithAttr(serializationName);
            SerializerWriter.WriteAttribute(
              "Type", serializableType.FullName);
            SerializerWriter.CloseStartNodeWithAttr();
          }

          // If the value is of type list, then process it as that type.
          if (SerializationUtils.IsList(serializableType))
          {
            ProcessList(
              serializationName: serializationName,
              listObject: objectToProcess,
              listItemName: listItemName);
          }
          else if (SerializationUtils.IsClass(serializableType))
          {
            // If the value is of type class, great.

            // Try to serialize the object using its declaration plus its
            // attributes.

            ProcessClass(
              serializationName: serializationName,
              serializableData: objectToProcess);
          }
          else
          {
            throw
              new ValidationException(
                "Objects of type \"" + serializableType.FullName
                + "\" can't be serialized.");
          }

          if (!IsHashSerializer)
          {
            // Complete the serialization of the value for the parent process
            // or node.

            SerializerWriter.EndNode(serializationName);
          }
        }
      }
    }

    /// <summary>
    /// Initial validations:
    /// Most of them are done by the Serializer write methods on behalf of this
    /// method.
    /// </summary>
    protected
    void
    WriteOutput(
      // To accept root values, this parameter must be object, and not
      // IDocument, or custom versions of IDocument.
      object serializableData,
      string rootName,
      // TextWriter or StringBuilder.
      object output)
    {
    # region Initial validations

      ValidationUtils.ObjectHasContent(
        obj: serializableData,
        argumentName: "serializableData");
      ValidationUtils.ObjectHasContent(
        obj: output,
        argumentName: "output");

      // With no root name, the short type name is used, without its namespace.
      if (TextUtils.NoContent(rootName))
      {
        // If not informed, the type name of the serializable object is used.
        rootName = serializableData.GetType().Name;
      }

      Type
      documentType = serializableData.GetType();
      // The root must be a class type; a scalar or any other non-class root throws before any
      // output writer is created.
      if (
        ScalarEncoder.IsScalar(documentType)
        || !SerializationUtils.IsClass(documentType))
      {
        throw
          new ValidationException(
            "The specified object of type \""
            + (documentType.FullName)
            + "\" is not a class type, for document root node \""
            + rootName + "\".");
      }

    # endregion

    # region Initialize

      // The writer is created from the output object for each call, which is why the serializer
      // instance cannot run two serializations at once.
      CreateOutputWriter(output);
    # endregion

    # region Start the output process

      if (IsHashSerializer)
      {
        ValidationUtils.ObjectHasContent(
         obj: HashSerializerWriter,
         argumentName: "HashSerializerWriter");

        // The serializer's own type name is part of the hash, so documents saved by different
        // serializer types never compare equal.
        HashSerializerWriter.AddScalar(
          serializationName: "SerializerTypeName",
          value: GetType().FullName);

        // The node "Type" declares that a root of a non-scalar type is
        // being serialized.

        if (SerializationUtils.IsList(documentType))
        {
          HashSerializerWriter.AddListTypeName(
            serializationName: "Type",
            type: documentType);
        }
        else
        {
          HashSerializerWriter.AddClassTypeName(
            serializationName: "Type",
            type: documentType);
        }
      }
      else
      {
        ValidationUtils.ObjectHasContent(
          obj: SerializerWriter,
          argumentName: "SerializerWriter");

        // Write the entry node of the Xml file.
        SerializerWriter.StartNodeWithAttr(rootName);

        SerializerWriter.WriteAttribute("SerializerTypeName", GetType()
          .FullName);

        // REQUIRED!!!
        // This is the way the deserializer knows what type of object is
        // coming next in the file.
        SerializerWriter.WriteAttribute("Type", documentType.FullName);

        SerializerWriter.CloseStartNodeWithAttr();
      }
    # endregion

    # region Recurse over the property tree

      // Reset counters.
      CandidatePropCount = 0;
      ProcessedPropCount = 0;

      // Store a reference.
      #pragma warning disable 1587
      // Temporary information:
      // Must be reset to null at the end of the process.
      #pragma warning restore 1587
      RootSerializableData = serializableData;

      // If the value is of type list, then process it as that type.
      if (SerializationUtils.IsList(documentType))
      {
        ProcessList(
          serializationName: rootName,
          listObject: serializableData,
          listItemName: null);
      }
      else
      {
        ProcessClass(
          serializationName: rootName,
          serializableData: serializableData);
      }
    # endregion

    # region Complete the output process

      // Clean memory from the root of the serialization.
      RootSerializableData = null;

      if (IsHashSerializer)
      {
        HashSerializerWriter.WriteOutput();
      }
      else
      {
        SerializerWriter.EndNode(rootName);

        SerializerWriter.EndDocument();
      }
    # endregion
    }
  # endregion

  # region public abstract methods

    /// <summary>
    /// Inheritance: Mutability is not available.
    /// Thread safety: Safe.
    /// </summary>
    public
    abstract
    bool
    IsHashSerializer
    {
      get;
    }

    protected
    abstract
    void
    CreateOutputWriter(
      object output);

    /// <summary>
    /// This method is like serializer spanwer.
    /// </summary>
    public
    abstract
    ISerializer
    GetSerializer();

    /// <summary>
    /// This method is like deserializer spawner.
    /// </summary>
    public
    abstract
    IDeserializer
    GetDeserializer();

    /// <summary>
    /// This method is like hasher spawner.
    /// </summary>
    public
    abstract
    IHashSerializer
    GetHashSerializer(
      bool serializeValueTypeName);

    public
    abstract
    IDocument
    CloneDocument(
      IDocument source);

    public
    abstract
    bool
    EqualDocuments(
      IDocument document1,
      IDocument document2);

    /// <summary>
    /// The serialization process generates a collection of value pairs that
    /// represents the list of properties of the object being serialized
    /// (serializableData).
    /// </summary>
    /// <param name="serializableData">
    /// Must be of a portable type, which at least belongs to one of the types
    /// IDocument, IStructure, IGlobalObject.
    /// </param>
    /// <param name="rootName">
    /// Name of the root node.
    /// The value null, or a text without content are both treated as the same
    /// value.
    /// </param>
    public
    abstract
    byte[]
    SaveToBuffer(
      IDocument serializableData,
      string rootName);

    public
    abstract
    void
    SaveToFile(
      IDocument serializableData,
      string rootName,
      string fileName);

    public
    abstract
    string
    SaveToText(
      IDocument serializableData,
      string rootName);
  # endregion
  }
}
