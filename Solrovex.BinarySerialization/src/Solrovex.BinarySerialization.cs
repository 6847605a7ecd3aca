// Solrovex.BinarySerialization.cs

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.BinarySerialization
  {
  #region  BinarySerializerBase Class

  public abstract class BinarySerializerBase : ISerializer
   {

   #region Fields

   /// <summary>
   /// Writer chosen by CreateOutputWriter at the start of each WriteOutput call; every node that
   /// ProcessObject, ProcessList and ProcessClass produce goes through it, so it must be set before
   /// any of them run.
   /// </summary>
   protected IBinarySerializerWriter   SerializerWriter;
   /// <summary>
   /// Top-level object of the current WriteOutput call; it is passed to
   /// SerializationUtils.CheckSerializeAttribute for every property so that nested properties can
   /// be judged against the root as well as their own owner.
   /// </summary>
   private   object                    RootSerializableData;

   #endregion

   #region Constructors

   /// <summary>
   /// Leaves TextEncoding unassigned, so the setter's content check does not run on this path.
   /// </summary>
   protected BinarySerializerBase()
    {

    }

   protected BinarySerializerBase(
      TextEncoding textEncoding)
    {
    TextEncoding = textEncoding;
    }

   #endregion
   #region Properties

   /// <summary>
   /// Number of properties that were both readable and writable during the last WriteOutput call,
   /// counted over every nested class; reset to zero at the start of each call.
   /// </summary>
   public int
         CandidatePropCount
     { get; protected set; } = 0;

   /// <summary>
   /// Of the candidate properties, how many passed CheckSerializeAttribute and were handed to
   /// ProcessObject; always less than or equal to CandidatePropCount.
   /// </summary>
   public int
         ProcessedPropCount
     { get; protected set; } = 0;

   [Serialize]
   public TextEncoding
         TextEncoding
    {
    get
      { return _TextEncoding; }
    // Rejects a value without content through ValidationUtils.ObjectHasContent before storing it.
    protected set
      {

      ValidationUtils.ObjectHasContent(
         value,
         "TextEncoding");
      
      _TextEncoding = value;
      }      
    }
 TextEncoding _TextEncoding;

 #endregion
   #region Methods

   /// <summary>
   /// Emits one node per non-null element of a list, naming each from the list's serialization
   /// name, listItemName and a running index, and recursing into class elements through
   /// ProcessClass; the caller must already have written the list's own type node.
   /// </summary>
   private void
   ProcessList(
      string serializationName,
      object listObject,
      string listItemName)
    {
    ValidationUtils.TextHasContent(
       serializationName,
       "serializationName");

    ValidationUtils.ObjectHasContent(
       listObject,
       "listObject");

    // An empty or missing item name falls back to "Item", which is what the root list gets because
    // WriteOutput passes null.
    if (TextUtils.NoContent(listItemName))
        listItemName = "Item";

    Type
      listObjectType = listObject.GetType();

    // Double check, hopefully already done by the caller.

    if (listObjectType.IsArray)
      {
      Array
        listObjectArray = (Array)listObject;

      // Only single-dimension arrays are accepted; for example an int[,] has Rank 2 and is
      // rejected here before any element is visited.
      if (listObjectArray.Rank != 1)
         throw new ValidationException(
            String.Format(
               "Can't serialize list \"{0}\" because it is multi-dimensional ({1}).",
                  serializationName,
                     listObjectArray.Rank));
      }

    // Optional hook: a parameterless instance method named Serializing, public or not, is invoked
    // on the list before its items are read, so the list can prepare its content.
    MethodInfo 
      methodInfo = listObjectType.GetMethod(
          "Serializing",
             BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                null,
                   Type.EmptyTypes,
                      null);

    if (methodInfo != null)
       methodInfo.Invoke(
          listObject,
          null);

    // If the type of list is based on IEnumerable<T>, both supports ICollection
    // and IEnumerable.
    // Arrays support only IEnumerable.

    IEnumerable
      listObjectCollection = (IEnumerable)listObject;

    Type
      declaredItemType = null;

    // Arrays take their element type; lists implementing IItemTypeAwareList report their own
    // declared item type; any other list leaves it null, and then every item's type must be found
    // by PortableTypes.FindGlobal.
    if (listObjectType.IsArray)
      declaredItemType = listObjectType.GetElementType();
    else
    if (typeof(IItemTypeAwareList).IsAssignableFrom(listObjectType))
      declaredItemType = ((IItemTypeAwareList)listObjectCollection).ItemDeclaredType;

    // Arrays and item-type-aware lists must supply an item type; only plain enumerables may go
    // without one.
    if (declaredItemType == null &&
          (listObjectType.IsArray ||
             typeof(IItemTypeAwareList).IsAssignableFrom(listObjectType)))
       throw new ValidationException(
          String.Format(
             "The list of type \"{0}\" doesn't have a type for items.",
                listObjectType.FullName));

    // Counts only items that are actually written, so for a list holding a, null, b the two
    // written items get indexes 0 and 1.
    int
      itemIndex = 0;

    foreach (object
        listObjectItem in listObjectCollection)
      {
      // Null entries produce no node and do not advance itemIndex.
      if (listObjectItem == null)
         continue;

      Type
        itemType = listObjectItem.GetType();

      if (itemType == null)
         throw new ValidationException(
            String.Format(
               "The list item type for list \"{0}\" is missing.",
                  serializationName)); // errSerializeListItemNull

      bool
        matches = true;

      // An item whose runtime type equals the declared item type skips the global lookup; a
      // derived or unrelated type must be registered in PortableTypes to be written.
      if (declaredItemType != null)
         matches = itemType != declaredItemType;

      if (matches &&
            (PortableTypes.FindGlobal(itemType) == null))
         throw new ValidationException(
            String.Format(
                 "The list item with the content type \"{0}\", from the list property \"{1}\", can't be serialized because the type was not declared as serializable.",
                    itemType.FullName,
                       serializationName)); // errSerializeNonSerializableListItem

      string
        itemSerializationName = SerializationUtils.FormatSerializationListItemName(
           serializationName,
           listItemName,
           itemIndex);

      // Scalars become one data node; class items get a class type node followed by their
      // properties; a list inside a list is refused, as is any type that is none of these.
      if (ScalarEncoder.IsScalar(itemType))
        SerializerWriter.AddScalar(
           itemSerializationName,
           listObjectItem);

      else
      if (SerializationUtils.IsList(itemType))
        throw new ValidationException(
           String.Format(
              "Can't serialize nested list \"{0}\".",
                 serializationName)); // errSerializeNestedList

      else
      if (SerializationUtils.IsClass(itemType))
        {
        // The runtime type name is recorded per item, which lets items of different classes share
        // one list.
        SerializerWriter.AddClassTypeName(
           itemSerializationName,
           itemType);

        ProcessClass(
           itemSerializationName,
           listObjectItem);
        }

      else
        throw new ValidationException(
           String.Format(
              "List items of type \"{0}\" can't be serialized.",
                 itemType.FullName)); // errSerializeListItems

      itemIndex++;
      }

    // Optional hook: a parameterless Serialized method, public or not, runs after all items have
    // been written.
    methodInfo = listObjectType.GetMethod(
          "Serialized",
             BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                null,
                   Type.EmptyTypes,
                      null);

    if (methodInfo != null)
       methodInfo.Invoke(
          listObjectCollection,
          null);
    }

   /// <summary>
   /// Writes every readable and writable property of a class instance that CheckSerializeAttribute
   /// accepts, each under a name built from the parent name, by handing the value to ProcessObject;
   /// the caller must already have written the class type node.
   /// </summary>
   private void
   ProcessClass(
      string serializationName,
      object serializableData)
    {
    ValidationUtils.TextHasContent(
       serializationName,
       "serializationName");

    ValidationUtils.ObjectHasContent(
       serializableData,
       "serializableData");

    Type
      serializableDataType = serializableData.GetType();

    // Fails for classes that SerializationUtils does not accept as serializable, before any hook
    // or property is touched.
    SerializationUtils.CheckSerializableClass(
       serializableDataType);

    // Same optional Serializing hook as for lists, invoked on the instance before its properties
    // are read.
    MethodInfo
      methodInfo = serializableDataType.GetMethod(
            "Serializing",
               BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                  null,
                     Type.EmptyTypes,
                        null);

    if (methodInfo != null)
       methodInfo.Invoke(
          serializableData,
          null);

    // Public and non-public instance properties are both scanned; attribute checks decide which of
    // them are written.
    PropertyInfo[]
      declaredProps = serializableDataType.GetProperties(
          BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

    foreach (PropertyInfo
      prop in declaredProps)
      {
      Object
        value;

      string
        propName,
        propListItemName;

      // Properties with only a getter or only a setter are skipped and not counted as candidates.
      if (!(prop.CanRead && prop.CanWrite))
        continue;

      CandidatePropCount++;

      // Supplies the serialized name, the list item name and the value to write; a false result
      // skips the property after it has been counted as a candidate.
      if (!SerializationUtils.CheckSerializeAttribute(
             prop,
             serializableData,
             RootSerializableData,
             IsHashSerializer,
             out
                propName,
             out
                propListItemName,
             out
                value))
        continue;

      string
        propSerializationName = SerializationUtils.FormatSerializationName(
           serializationName,
           propName);

      // ProcessObject returns without a node when the value is null, yet the property is still
      // counted as processed.
      ProcessObject(
         propSerializationName,
         value,
         propListItemName);

      ProcessedPropCount++;
      }

    // Optional Serialized hook, run once all properties of this instance are done.
    methodInfo = serializableDataType.GetMethod(
          "Serialized",
             BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                null,
                   Type.EmptyTypes,
                      null);

    if (methodInfo != null)
       methodInfo.Invoke(
          serializableData,
          null);
    }

   /// <summary>
   /// Dispatches one value by its runtime type: a null value writes nothing, scalars become data
   /// nodes, lists get a list type node then ProcessList, classes get a class type node then
   /// ProcessClass, and any other type raises a ValidationException.
   /// </summary>
   private void
   ProcessObject(
      string serializationName,
      object objectToProcess,
      string listItemName)
    {
    ValidationUtils.TextHasContent(
       serializationName,
       "serializationName");

    if (objectToProcess == null)
        return;
    
    Type
      objectType = objectToProcess.GetType();

    if (ScalarEncoder.IsScalar(objectType))
      SerializerWriter.AddScalar(
         serializationName,
         objectToProcess);

    else
    if (SerializationUtils.IsList(objectType))
      {
      // The type node goes in before the items so that readers meet the list type ahead of its
      // elements.
      SerializerWriter.AddListTypeName(
         serializationName,
         objectType);

      ProcessList(
        serializationName,
        objectToProcess,
        listItemName);
      }

    else
    if (SerializationUtils.IsClass(objectType))
      {
      SerializerWriter.AddClassTypeName(
         serializationName,
         objectType);

      ProcessClass(
        serializationName,
        objectToProcess);
      }

    else
        throw new ValidationException(
           String.Format(
              "Objects of type \"{0}\" can't be serialized.",
                 objectType.FullName)); // errSerializeObject
    }

   /// <summary>
   /// Runs a whole serialization: creates the writer for the output, records two header scalars,
   /// walks the root object under the name "$", and finally asks the writer to emit what it
   /// collected.
   /// </summary>
   protected void
   WriteOutput(
      object
         serializableData,
      object
         output)
    {
    ValidationUtils.ObjectHasContent(
       serializableData,
       "serializableData");

    ValidationUtils.ObjectHasContent(
       output,
       "output");

    Type
      serializableDataType = serializableData.GetType();

    // Scalars and non-class roots are refused, so a bare number or string can't be a document.
    if (ScalarEncoder.IsScalar(serializableDataType) ||
            !SerializationUtils.IsClass(serializableDataType))
       throw new ValidationException(
          String.Format(
             "The specified object of type \"{0}\" is not a class type.",
                serializableDataType.FullName));

    // Must come before the check below, because the subclass assigns SerializerWriter inside this
    // call.
    CreateOutputWriter(
       output);

    ValidationUtils.ObjectHasContent(
       SerializerWriter,
       "SerializerWriter");

    // Counters and root are reset here because one serializer instance can run WriteOutput more
    // than once.
    CandidatePropCount  = 0;
    ProcessedPropCount  = 0;
    RootSerializableData = serializableData;

    // These header nodes carry the serializer's own type name and the encoding's algorithm name;
    // the writer looks them up by these exact keys and writes them before all other nodes.
    SerializerWriter.AddScalar(
       "$SerializerTypeName",
          GetType().FullName);
    
    SerializerWriter.AddScalar(
       "$TextEncodingName",
          RegistrableAlgorithmUtils.GetAlgorithmName(
             TextEncoding));

    // A root that is also a list is written through ProcessList with the default item name; any
    // other root class goes through ProcessClass.
    if (SerializationUtils.IsList(serializableDataType))
      {
      SerializerWriter.AddListTypeName(
         "$",
         serializableDataType);

      ProcessList(
         "$",
         serializableData,
         null);
      }

    else
      {
      SerializerWriter.AddClassTypeName(
         "$",
         serializableDataType);

      ProcessClass(
         "$",
         serializableData);
      }

    // Nodes are only collected in memory until this call writes them to the output stream.
    SerializerWriter.WriteOutput();
    }

   #endregion

   #region ISerializer Implementation

   /// <summary>
   /// Passed to CheckSerializeAttribute for every property, so hash and non-hash serializers can
   /// choose different properties.
   /// </summary>
   public abstract bool
   IsHashSerializer
     { get; }

   /// <summary>
   /// Must assign SerializerWriter for the given output; WriteOutput fails with a validation error
   /// if it stays unset.
   /// </summary>
   protected abstract void
   CreateOutputWriter(
      object output);

   public abstract ISerializer
   GetSerializer();

   public abstract IDeserializer
   GetDeserializer();

   public abstract IHashSerializer
   GetHashSerializer(
      bool
         serializeValueTypeName);

   public abstract IDocument
   CloneDocument(
      IDocument
         source);

   public abstract bool
   EqualDocuments(
      IDocument
         document1,
      IDocument
         document2);

   public abstract byte[]
   SaveToBuffer(
      IDocument
         serializableData,
      string
         rootName);

   public abstract void
   SaveToFile(
      IDocument
         serializableData,
      string
         rootName,
      string
         fileName);

   #endregion
   }

  #endregion
  #region  BinarySerializerReader Class

  /// <summary>
  /// Node table read from a byte buffer, keyed by serialization name so that values can be fetched
  /// by name after loading.
  /// </summary>
  public class BinarySerializerReader : BinarySerializationNodes
    {

    #region Constructors

    /// <summary>
    /// All nodes are parsed eagerly, so a malformed buffer fails during construction.
    /// </summary>
    public BinarySerializerReader(
      byte[] buffer)
    {
    LoadNodes(
       buffer);
    }

    #endregion
    #region Methods

    private void
    LoadNodes(
       byte[]
          buffer)
    {
    var
      bns = new BinaryNodeStream(
            0,
            buffer);

    BinarySerializationNode
      node;

    // Reads until the stream reports no further node; each node is added under its serialization
    // name.
    while (null != (node = ReadNextNode(bns)))
      Add(node);
    }

   /// <summary>
   /// Reads one node in the order the writer uses: a kind byte, the serialization name, the value
   /// type name, a value buffer only for scalar data, then the end-of-node marker; returns null
   /// when the stream has no next node.
   /// </summary>
   public static BinarySerializationNode
   ReadNextNode(
      BinaryNodeStream
         bns,
      Type
         valueType = null)
    {

    ValidationUtils.ObjectHasContent(
       bns,
       "bns");

    BinarySerializationNode
      node = null;

    if (!bns.HasNextNode())
        return null;

    var
      nodeKind = (SerializationNodeKinds)bns.ReadValue(
            typeof(byte));

    var
      serializationName = (string)bns.ReadValue(
            typeof(string));

    var
      valueTypeName = (string)bns.ReadValue(
            typeof(string));

    // When a value type is requested, the stored type name must match its FullName, otherwise
    // reading stops with a ValidationException.
    if (valueType != null &&
          !TextUtils.Equals(
             valueTypeName,
                valueType.FullName))
       throw new ValidationException(
          String.Format(
             "The read value type is \"{0}\" instead of \"{1}\".",
                valueTypeName,
             valueType.FullName));

    // Class and list nodes hold only their type name; only scalar nodes read a value buffer.
    if (nodeKind == SerializationNodeKinds.Class)
       node = BinarySerializationNode.GetClassNode(
          serializationName,
          valueTypeName);

    else
    if (nodeKind == SerializationNodeKinds.List)
        node = BinarySerializationNode.GetListNode(
           serializationName,
           valueTypeName);

    else
    if (nodeKind == SerializationNodeKinds.ScalarData)
      {
      var
        buffer = bns.ReadBuffer();

      node = BinarySerializationNode.GetScalarNode(
         serializationName,
         valueTypeName,
         buffer);
      }

    else
       throw ValidationUtils.Unhandled(
          nodeKind,
          "nodeKind");

    // Each node must end with the exact EndOfNodeMarker bytes, which catches a stream that has
    // drifted out of alignment.
    if (!BufferUtils.Equals(
          (byte[])bns.ReadValue(typeof(byte[])),
          BinarySerializationConsts.EndOfNodeMarker))
       throw new ValidationException(
          "The end of node marker read by the binary deserializer is invalid.");

    return node;
    }

   /// <summary>
   /// Returns the encoded bytes of a named node after checking that its stored type name equals the
   /// requested type's FullName; decoding the bytes is left to the caller.
   /// </summary>
   public byte[]
   GetValue(
      string
         serializationName,
      Type
         valueType)
    {
    // Lookup goes through the collection's case-insensitive comparer, so names differing only in
    // case find the same node.
    var
      node = Items[
         serializationName];

    // A name that was never read raises a ValidationException naming it instead of returning null.
    if (node == null)
       throw new ValidationException(
          String.Format(
             "A binary serializer reader node named \"{0}\" was not found.",
                serializationName));

    if (!TextUtils.Equals(
          node.ValueTypeName,
             valueType.FullName))
       throw new ValidationException(
          String.Format(
             "A binary serializer reader node named \"{0}\" was found with the \"{1}\" type instead of the requested \"{2}\".",
                serializationName,
                   node.ValueTypeName,
                      valueType.FullName));

    return node.Value;
    }

    #endregion
    }

  #endregion
  #region  BinarySerializationNodes Class

  /// <summary>
  /// Sorted list of nodes keyed case-insensitively by serialization name; the reader and the writer
  /// both build on it.
  /// </summary>
  public class BinarySerializationNodes : KernelSortedList<string, BinarySerializationNode>
    {

    #region Constructors

    public BinarySerializationNodes() : base(StringInsensitiveComparer.Instance)
    {
    }

    #endregion
    #region Methods

   /// <summary>
   /// The key of each node is its serialization name, so Add files a node under that name.
   /// </summary>
   public override string
   GetKey(
      BinarySerializationNode
         node)
    {
    ValidationUtils.ObjectHasContent(
       node,
       "node");

    return node.SerializationName;
    }

    #endregion
    }

  #endregion
  #region  BinarySerializer Class

  /// <summary>
  /// Binary serializer that writes into a BinaryNodeStream and hands out matching deserializer and
  /// hash serializer objects that use the same TextEncoding.
  /// </summary>
  public class BinarySerializer : BinarySerializerBase
   {

   #region Constructors

   protected BinarySerializer()
    {

    }

   public BinarySerializer(
      TextEncoding textEncoding)
                             : base(textEncoding)
    {
    }

   #endregion
   #region Properties

   /// <summary>
   /// Tells CheckSerializeAttribute that this serializer writes documents rather than hashes.
   /// </summary>
   public override bool
   IsHashSerializer
     { get { return false; } }

   #endregion
   #region Methods

   /// <summary>
   /// Only a BinaryNodeStream is accepted as output; any other object fails the type check before a
   /// writer is created.
   /// </summary>
   protected override void
   CreateOutputWriter(
      object output)
    {
    ValidationUtils.ObjectType<
       BinaryNodeStream>(
          output,
          "output");

    SerializerWriter = new BinarySerializerWriter(
          (BinaryNodeStream)output,
          TextEncoding);
    }

   public override ISerializer
   GetSerializer()
    {
    // A new instance is returned each time, so separate callers don't share counters or writer
    // state.
    return new BinarySerializer(TextEncoding);
    }

   public override IDeserializer
   GetDeserializer()
    {
    return new BinaryDeserializer(TextEncoding);
    }

   public override IHashSerializer
   GetHashSerializer(
      bool
         serializeValueTypeName)
    {
    return new BinaryHashSerializer(
       TextEncoding,
       serializeValueTypeName);
    }

   /// <summary>
   /// Copies a document by serializing it to bytes and loading them back as the source's runtime
   /// type; a null source gives null.
   /// </summary>
   public override IDocument
   CloneDocument(
      IDocument
         source)
    {
    if (source == null)
        return null;
    
    Type
      sourceType = source.GetType();
    
    var
      buffer = SaveToBuffer(
         source,
         null);

    return GetDeserializer().LoadFromBuffer(
       buffer,
       sourceType);
    }

   /// <summary>
   /// Compares through a hash serializer created with type names included, so documents of
   /// different types don't count as equal.
   /// </summary>
   public override bool
   EqualDocuments(
      IDocument
         document1,
      IDocument
         document2)
    {
    return GetHashSerializer(true).EqualDocuments(
       document1,
       document2);
    }

    // ISerializer Implementation

   public override byte[]
   SaveToBuffer(
      IDocument
         serializableData,
      string
         rootName)
    {
    // A fresh stream with the serializer's encoding is used per call; its whole content becomes
    // the returned array.
    var
      bnsSource = new BinaryNodeStream(
            0,
            TextEncoding);

    WriteOutput(
       serializableData,
       bnsSource);

    return bnsSource.ToArray();
    }

   /// <summary>
   /// Serializes into memory first, then saves the bytes, so the file is only written once
   /// serialization has succeeded.
   /// </summary>
   public override void
   SaveToFile(
      IDocument
         serializableData,
      string
         rootName,
      string
         fileName)
    {
    ValidationUtils.TextHasContent(
       fileName,
       "fileName");

    try
      {
      var
        buffer = SaveToBuffer(
           serializableData,
           rootName);

      FileUtils.Save(
         fileName,
         buffer);
      }

    catch (Exception
       x)
      {
      // Abort exceptions are rethrown with their stack trace kept; every other failure is wrapped
      // in a ValidationException that names the file.
      if (ExceptionUtils.IsAbort(x))
         throw ExceptionUtils.PreserveStackTrace(
            x);

      throw new ValidationException(
         String.Format(
            "Failed to save the document to file \"{0}\".",
               fileName),
         x);
      }
    }

   #endregion
   }

  #endregion
  #region  BinarySerializerWriter class

  /// <summary>
  /// Writer contract that adds node-level access on top of ISerializerWriter.
  /// </summary>
  public interface IBinarySerializerWriter : ISerializerWriter
    {

    string GetKey(
      BinarySerializationNode value);

    void Add(
      BinarySerializationNode node);
    }

  //========================================================================================

  public class BinarySerializerWriter : BinarySerializationNodes,
                                        IBinarySerializerWriter
    {

    #region Fields

    /// <summary>
    /// Target stream; nothing reaches it until WriteOutput is called.
    /// </summary>
    BinaryNodeStream  OutputAccumulator;
    /// <summary>
    /// Encoding passed to ScalarEncoder when scalar values are turned into bytes.
    /// </summary>
    TextEncoding      TextEncoding;

    #endregion
    #region Constructors

    /// <summary>
    /// Both the stream and the encoding must have content; the constructor checks them before
    /// storing.
    /// </summary>
    public BinarySerializerWriter(
      BinaryNodeStream  accumulator,
      TextEncoding      textEncoding)
    {
    ValidationUtils.ObjectHasContent(
       accumulator,
       "accumulator");

    ValidationUtils.ObjectHasContent(
       textEncoding,
       "textEncoding");

    OutputAccumulator = accumulator;
    TextEncoding      = textEncoding;
    }

    #endregion
    #region Methods

   /// <summary>
   /// Writes one node in the layout ReadNextNode expects; class and list nodes carry no value
   /// bytes.
   /// </summary>
   private void
   WriteNodeOutput(
      BinarySerializationNode node)
    {
    ValidationUtils.ObjectHasContent(
       node,
       "node");

        // Node structure:

        // 1) nodeKind
        // 2) serializationName
        // 3) valueTypeName
        // 4) Value
        // 5) Marker

    OutputAccumulator.WriteValue(
       (byte)(int)node.NodeKind);

    OutputAccumulator.WriteValue(
       node.SerializationName);

    OutputAccumulator.WriteValue(
       node.ValueTypeName);

    // Only scalar nodes carry value bytes; class and list nodes go straight to the marker.
    if (node.IsScalar)
        OutputAccumulator.WriteValue(
           node.Value);

    // End node marker.

    OutputAccumulator.WriteValue(
       BinarySerializationConsts.EndOfNodeMarker);
    }

    #endregion
    #region IBinarySerializerWriter Implementation

   /// <summary>
   /// Explicit interface member that adds the node to this collection under its serialization name.
   /// </summary>
   void
   IBinarySerializerWriter.Add(
      BinarySerializationNode
         node)
    {
    Add(node);
    }

    #endregion
    #region ISerializerWriter Implementation

   /// <summary>
   /// Records a class node holding only the type's full name; the properties of the instance follow
   /// as separate nodes.
   /// </summary>
   public void
   AddClassTypeName(
      string
         serializationName,
      Type
         type)
    {
    ValidationUtils.ObjectHasContent(
       type,
       "type");

    var
      node = BinarySerializationNode.GetClassNode(
         serializationName,
         type.FullName);

    Add(
       node);
    }

   public void
   AddListTypeName(
      string
         serializationName,
      Type
         type)
    {
    ValidationUtils.ObjectHasContent(
       type,
       "type");

    var
      node = BinarySerializationNode.GetListNode(
         serializationName,
         type.FullName);

    Add(
       node);
    }

   /// <summary>
   /// Null values are rejected, so ProcessObject's null check is what keeps null properties out of
   /// the output; the stored type name is the runtime type's, not the declared one.
   /// </summary>
   public void
   AddScalar(
      string
         serializationName,
      object
         value)
    {
    ValidationUtils.ObjectHasContent(
       value,
       "value"); // --- errSerializeNullValue

    string
      valueTypeName = value.GetType().FullName;

    var
      buffer = ScalarEncoder.ValueToBuffer(
            value,
            TextEncoding,
                true);

    var
      node = BinarySerializationNode.GetScalarNode(
         serializationName,
         valueTypeName,
         buffer);

    Add(
       node);
    }

   /// <summary>
   /// Writes the two header nodes first, then every other collected node in this collection's
   /// enumeration order; both header nodes must have been added, which WriteOutput in the
   /// serializer base does before walking the root.
   /// </summary>
   public void
   WriteOutput()
    {
        // First, write the serializer and encoding, then everything else.

    var
      serializerType = this["$SerializerTypeName"];

    // A missing header node raises an error instead of writing a stream without it.
    ValidationUtils.ObjectHasContent(
       serializerType,
       "serializerTypeNameNode");

    WriteNodeOutput(
       serializerType);

    var
      serializerEncoding = this["$TextEncodingName"];

    ValidationUtils.ObjectHasContent(
       serializerEncoding,
       "textEncodingNameNode");

    WriteNodeOutput(
       serializerEncoding);

        // Serialization must start right after these two strings.

    foreach (BinarySerializationNode
      node in this)
      {
      // Header nodes are skipped here so that each is written only once.
      if (node != serializerType &&
            node != serializerEncoding)
        WriteNodeOutput(
           node);
      }
    }

    #endregion
    }

  #endregion
  }
