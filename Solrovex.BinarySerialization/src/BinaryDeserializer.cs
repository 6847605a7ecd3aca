using System;
using System.Collections.Generic;
using System.Reflection;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.BinarySerialization
{
    /// <summary>
    /// A deserializer of binary serialization nodes.<br />
    /// This class is not thread-safe.
    /// </summary>
    public class BinaryDeserializer : IDeserializer, IParsingAlgorithm
    {
        #region Private fields

        private BinarySerializerReader DocumentReader;

        private int _CandidatePropCount;

        private int _ProcessedPropCount;

        private TextEncoding _TextEncoding;

        #endregion

        #region Constructors

        /// <summary>
        /// Protected constructor used for the deserialization.
        /// </summary>
        protected BinaryDeserializer()
            : base()
        { }

        /// <summary>
        /// Initialize an instance.
        /// </summary>
        /// <param name="textEncoding">The encoding to use for all texts in the document.</param>
        public BinaryDeserializer(TextEncoding textEncoding)
            : this()
        {
            this.TextEncoding = textEncoding;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets the total number of properties that were candidates to be deserialized.
        /// </summary>
        public int CandidatePropCount
        {
            get
            {
                return this._CandidatePropCount;
            }

            protected set
            {
                this._CandidatePropCount = value;
            }
        }

        /// <summary>
        /// Gets the total number of properties that were actually deserialized.
        /// </summary>
        public int ProcessedPropCount
        {
            get
            {
                return this._ProcessedPropCount;
            }

            protected set
            {
                this._ProcessedPropCount = value;
            }
        }

        #endregion

        #region Public serializable properties

        /// <summary>
        /// The encoding to use for all texts in the document.
        /// </summary>
        [Serialize]
        public TextEncoding TextEncoding
        {
            get
            {
                return this._TextEncoding;
            }

            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(this.TextEncoding));
                this._TextEncoding = value;
            }
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// The root must be a class or list node whose type is a global portable type and, when a
        /// document type is given, assignable to it.
        /// </summary>
        private BinarySerializationNode FindRootSerializationNode(Type documentType, out Type contentType)
        {
            // Locate the root serialization node in the document.
            BinarySerializationNode currentNode = this.DocumentReader[BinarySerializationConsts.RootSerializationName];
            if (currentNode == null)
                throw new ValidationException("The root serialization node was not found in the document to deserialize.");
            if (currentNode.NodeKind != SerializationNodeKinds.Class && currentNode.NodeKind != SerializationNodeKinds.List)
                throw new ValidationException("The root serialization node must be a non-null class or list.");

            // Figure out the serialization type of the root serialization node
            contentType = PortableTypes.FindGlobal(currentNode.ValueTypeName);
            if (contentType == null)
                throw new ValidationException(string.Format("The type \"{0}\" of the root serialization node was not found in the list of global portable types.", currentNode.ValueTypeName));

            // If there is a static documemt type expected, assert that the serialization type is derived from the static document type
            if (documentType != null && !documentType.IsAssignableFrom(contentType))
                throw new ValidationException(string.Format("The type \"{0}\" of the root serialization node is not derived from the declared type \"{1}\" of the property.", currentNode.ValueTypeName, documentType.FullName));

            return currentNode;
        }

        private BinarySerializationNode FindSerializationNode(BinarySerializationNode currentNode, string serializationName, Type declaredType, out Type contentType)
        {
            ValidationUtils.ObjectHasContent(currentNode, nameof(currentNode));
            ValidationUtils.TextHasContent(serializationName, nameof(serializationName));
            ValidationUtils.ObjectHasContent(declaredType, nameof(declaredType));

            // Format the full serialization name of the object being searched
            string fullSerializationName = SerializationUtils.FormatSerializationName(currentNode.SerializationName, serializationName);
            // Locate the serialization node
            BinarySerializationNode objectNode = this.DocumentReader[fullSerializationName];
            // A missing node is not an error here; the caller decides from the property's required
            // flag.
            if (objectNode == null)
            {
                // The object is missing in the document, so the serialized content type is the same as the declared type
                contentType = declaredType;
                return null;
            }

            // Figure out the content type of the object
            contentType = PortableTypes.FindGlobal(objectNode.ValueTypeName);
            if (contentType == null)
                throw new ValidationException(string.Format("The type \"{0}\" of the property \"{1}\" of the serialization node \"{2}\" was not found in the list of global portable types.", objectNode.ValueTypeName, serializationName, objectNode.SerializationName));

            // Assert that the type of the object is the same as, or is derived from, the declared type
            if (!ScalarEncoder.IsScalar(contentType) && !declaredType.IsAssignableFrom(contentType))
                throw new ValidationException(string.Format("The type \"{0}\" of the property \"{1}\" of the serialization node \"{2}\" is not derived from the declared type \"{3}\" of the property.", objectNode.ValueTypeName, serializationName, objectNode.SerializationName, declaredType.FullName));
            return objectNode;
        }

        private static object ReadScalar(BinarySerializationNode currentNode, Type contentType, Type declaredType, object enumFallbackValue)
        {
            ValidationUtils.ObjectHasContent(currentNode, "objectNode");
            if (!currentNode.IsScalar || !ScalarEncoder.IsScalar(contentType))
                throw new ValidationException(string.Format("The object to deserialize (\"{0}\") is not a scalar, but a \"{1}\".", currentNode.SerializationName, contentType.FullName));
            // A scalar node with no value bytes is refused rather than read as null.
            if (currentNode.IsNullValue)
                throw new ValidationException(string.Format("The object to deserialize (\"{0}\") has no value.", currentNode.SerializationName));
            return ScalarEncoder.ValueFromBuffer(currentNode.Value, contentType, declaredType, enumFallbackValue);
        }

        private object GetScalar(string serializationName, Type contentType, Type declaredType, object enumFallbackValue)
        {
            ValidationUtils.ObjectHasContent(serializationName, "serializationName");
            if (!ScalarEncoder.IsScalar(contentType))
                throw new ValidationException(string.Format("The object to deserialize (\"{0}\") is not a scalar, but a \"{1}\".", serializationName, contentType.FullName));
            byte[] bytes = this.DocumentReader.GetValue(serializationName, contentType);
            // A missing node yields null instead of throwing, so header checks see null and fail
            // on the name comparison.
            if (bytes == null)
                return null;
            return ScalarEncoder.ValueFromBuffer(bytes, contentType, declaredType, enumFallbackValue);
        }

        private object GetScalar(string serializationName, Type contentType)
        {
            return GetScalar(serializationName, contentType, contentType, null);
        }

        /// <summary>
        /// Matching ignores case, and only direct children pass: for the prefix "$.Items." the node
        /// "$.Items.0" matches while "$.Items.0.Name" does not, because a separator follows the
        /// prefix.
        /// </summary>
        private bool IsItemNameChildOfListNode(string serializationName, string prefixName)
        {
            return
                serializationName.StartsWith(prefixName, StringComparison.OrdinalIgnoreCase)   // The serialization node name is part of the prefix name
                &&
                serializationName.IndexOf(".", prefixName.Length, StringComparison.OrdinalIgnoreCase) < 0;      // There's no separator after the prefix name
        }

        /// <summary>
        /// Every node in the document is scanned, so the cost grows with document size for each
        /// list, and items come back in the reader's enumeration order.
        /// </summary>
        private BinarySerializationNodes GetListItemNodes(BinarySerializationNode listNode)
        {
            ValidationUtils.ObjectHasContent(listNode, "listNode");

            // Fetch the serialization nodes that represent the items of the list
            BinarySerializationNodes itemNodes = new BinarySerializationNodes();
            
            // Find the modes to read previously extracted from the document
            string itemClassPrefixName = listNode.SerializationName + ".";
            foreach (BinarySerializationNode currentNode in this.DocumentReader)                               // Loop all nodes
            {
                // Pick the nodes that belong to the class
                if (this.IsItemNameChildOfListNode(currentNode.SerializationName, prefixName: itemClassPrefixName))
                    itemNodes.Add(currentNode);
            }

            return itemNodes;
        }

        /// <summary>
        /// Arrays are sized up front from the item node count; other lists are built through a
        /// constructor that may be non-public and filled through Add.
        /// </summary>
        private object ProcessList(BinarySerializationNode currentNode, Type listType, object enumFallbackValue)
        {
            ValidationUtils.ObjectHasContent(currentNode, nameof(currentNode));
            ValidationUtils.ObjectHasContent(listType, nameof(listType));

            if (currentNode.NodeKind != SerializationNodeKinds.List)
                throw new ValidationException(string.Format("The type \"{0}\" is a list but the serialization node from which to read its content is not.", listType.FullName));

            // Find the serialization nodes that represent the items of the list
            BinarySerializationNodes itemNodes = this.GetListItemNodes(currentNode);

            // Instantiate the list and look for the method to add items to it
            object targetList;
            int count = itemNodes.Count;
            // The hook is looked up with no parameters on the list type itself, so an array type
            // only finds it if the array type declares one; it runs after creation and before any
            // item is added.
            MethodInfo deserializingMethod = listType.GetMethod("Deserializing", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            Array targetArray = null;
            MethodInfo addMethod = null;
            Type itemDeclaredType = null;  // When not null, it is used to check the assignability of the deserialized item in the list.
            if (listType.IsArray)   // The list to be instantiated is an array
            {
                itemDeclaredType = listType.GetElementType();
                if (itemDeclaredType == null)
                    throw new ValidationException(string.Format("The list of type \"{0}\" doesn't have a type for items.", listType.FullName));
                // The array is created before its rank is tested, so a multi-dimensional array
                // type is rejected only after allocation.
                targetList = Array.CreateInstance(itemDeclaredType, count);
                targetArray = (Array)targetList;
                if (targetArray.Rank != 1)
                    throw new ValidationException(string.Format("Can't deserialize list of type \"{0}\" because it is multi-dimensional ({1}).", listType.FullName, targetArray.Rank));
                if (deserializingMethod != null)
                    deserializingMethod.Invoke(targetList, null);
            }
            else   // It's a list class
            {
                targetList = Activator.CreateInstance(listType, true);   // Non-public constructors are accepted
                if (deserializingMethod != null)
                    deserializingMethod.Invoke(targetList, null);
                addMethod = listType.GetMethod("Add", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(object) }, null);
                // Only lists that report their item type get the declared-type shortcut when
                // resolving item types; for others every item type name is looked up.
                if (typeof(IItemTypeAwareList).IsAssignableFrom(listType))
                {
                    itemDeclaredType = ((IItemTypeAwareList)targetList).ItemDeclaredType;
                    if (itemDeclaredType == null)
                        throw new ValidationException(string.Format("The list of type \"{0}\" doesn't have a type for items.", listType.FullName));
                }
            }

            // Iterate the nodes that represent the items of the list
            int currentIndex = 0;
            foreach (BinarySerializationNode itemNode in itemNodes)
            {
                string itemValueTypeName = itemNode.ValueTypeName;

                Type itemContentType = null;            // The type of the item in the list, derived from the type attribute of the item node in the document to deserialize
                bool isAssignableType = true;           // Whether the type of the item is equal to, or derived from, the type of the item in the list
                if (itemDeclaredType != null)
                {
                    // The variable is true when the item's type name differs from the declared
                    // item type, which forces a lookup among global portable types; when the names
                    // match, the declared type is reused without a lookup.
                    isAssignableType = !TextUtils.Equals(itemDeclaredType.FullName, itemValueTypeName);
                    if (!isAssignableType)
                        itemContentType = itemDeclaredType;
                }
                if (isAssignableType)
                    itemContentType = PortableTypes.FindGlobal(itemValueTypeName);

                // An item whose type name is not a global portable type stops the whole list; it
                // is never skipped.
                if (itemContentType == null)    // Missing item serialization type
                    throw new ValidationException(string.Format("The type attribute \"{0}\" of the list of type \"{1}\" of the item's serialization node \"{2}\" is unknown.", itemValueTypeName, listType.FullName, itemNode.SerializationName));

                // Instantiate a value node
                object valueInstance;
                if (ScalarEncoder.IsScalar(itemContentType))
                    valueInstance = ReadScalar(itemNode, itemContentType, itemDeclaredType, enumFallbackValue);
                else if (SerializationUtils.IsList(itemContentType))
                    throw new ValidationException(string.Format("Can't deserialize nested list of type \"{0}\".", itemContentType.FullName));
                else if (SerializationUtils.IsClass(itemContentType))
                    valueInstance = this.ProcessClass(itemNode, itemContentType);
                else
                    throw new ValidationException(string.Format("List items of type \"{0}\" can't be deserialized.", itemContentType.FullName));

                // Add the deserialized item to the list being created
                if (listType.IsArray)
                {
                    // Null items are not stored, so the array keeps a trailing default slot for
                    // each one and its length still equals the number of item nodes.
                    if (valueInstance != null)
                    {
                        targetArray.SetValue(valueInstance, currentIndex);
                        // The checked increment cannot overflow in practice because the index
                        // never exceeds the node count that sized the array.
                        currentIndex = checked(currentIndex + 1);
                    }
                }
                else
                {
                    // The Add method is looked up with a single object parameter, so a list
                    // exposing only a typed Add leaves addMethod null here.
                    if (valueInstance != null)
                        addMethod.Invoke(targetList, new object[] { valueInstance });
                }
            }

            // The post-hook runs only after every item has been added, so it sees the complete
            // list.
            deserializingMethod = listType.GetMethod("Deserialized", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (deserializingMethod != null)
                deserializingMethod.Invoke(targetList, null);
            return targetList;
        }

        /// <summary>
        /// The pre-hook runs before any property is set and the post-hook after all are set; both
        /// are looked up as parameterless instance methods of any visibility.
        /// </summary>
        private IDocument ProcessClass(BinarySerializationNode currentNode, Type classType)
        {
            ValidationUtils.ObjectHasContent(currentNode, "currentNode");

            // Create the class and iterate the properties
            IDocument result = (IDocument)SerializationUtils.CheckSerializableClass(classType).Invoke(null);

            MethodInfo deserializingMethod = classType.GetMethod("Deserializing", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (deserializingMethod != null)
                deserializingMethod.Invoke(result, null);
            string serializationName, valueTypeName;
            bool required;
            object enumFallbackValue;
            foreach (PropertyInfo propInfo in classType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Only properties with both a getter and a setter are counted as candidates; the
                // processed count also requires the deserialize attribute check to pass.
                if (propInfo.CanRead && propInfo.CanWrite)
                {
                    if (SerializationUtils.CheckDeserializeAttribute(propInfo, out required, out serializationName, out valueTypeName, out enumFallbackValue))
                    {
                        BinarySerializationNode objectNode = this.FindSerializationNode(currentNode, serializationName, propInfo.PropertyType, out Type contentType);
                        if (objectNode != null)
                            this.ProcessObject(objectNode, propInfo, contentType, result, enumFallbackValue);
                        // A missing optional property keeps whatever value the constructor gave it
                        // and is still counted as processed.
                        if (objectNode == null)
                        {
                            if (required)
                                throw new ValidationException(string.Format("The property \"{0}\" from class \"{1}\" must have a value in the document which is being deserialized, but it has none.", propInfo.Name, classType.FullName));
                        }
                        ++this.ProcessedPropCount;
                    }
                    ++this.CandidatePropCount;
                }
            }

            deserializingMethod = classType.GetMethod("Deserialized", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (deserializingMethod != null)
                deserializingMethod.Invoke(result, null);
            return result;
        }

        private void ProcessObject(BinarySerializationNode currentNode, PropertyInfo propInfo, Type contentType, object serializableData, object enumFallbackValue)
        {
            ValidationUtils.ObjectHasContent(currentNode, "currentNode");
            ValidationUtils.ObjectHasContent(propInfo, nameof(propInfo));
            ValidationUtils.ObjectHasContent(contentType, nameof(contentType));
            ValidationUtils.ObjectHasContent(serializableData, nameof(serializableData));

            // Build the instance value
            object propInstance;
            if (ScalarEncoder.IsScalar(contentType))
            {
                // Build the instance value from the scalar value
                propInstance = ReadScalar(currentNode, contentType, propInfo.PropertyType, enumFallbackValue);
                propInfo.SetValue(serializableData, propInstance, null);
                return;
            }
            else if (SerializationUtils.IsList(contentType))
                propInstance = this.ProcessList(currentNode, contentType, enumFallbackValue);
            else if (SerializationUtils.IsClass(contentType))
                propInstance = this.ProcessClass(currentNode, contentType);
            else
                throw new ValidationException(string.Format("Objects of type \"{0}\" can't be deserialized.", contentType.FullName));

            // Beware, forward on exceptions!
            propInfo.SetValue(serializableData, propInstance, null);
        }

        /// <summary>
        /// An empty or null buffer returns null before any header is checked; otherwise the
        /// serializer name must match and the text encoding named in the document replaces the one
        /// given at construction.
        /// </summary>
        private IDocument DeserializeCore(byte[] buffer, Type documentType)
        {
            // Read the document
            if (buffer.NoContent())
                return null;
            // Create a document reader to provide a random access to the document nodes
            this.DocumentReader = new BinarySerializerReader(buffer);

            // Check the serializer type in the root node of the document
            string serializerTypeName = (string)this.GetScalar(BinarySerializationConsts.SerializerTypeNameNodeName, typeof(string));
            if (!TextUtils.Equals(serializerTypeName, typeof(BinarySerializer).FullName))
                throw new ValidationException(string.Format("The extracted serializer type name is \"{0}\" instead of the expected \"{1}\".", serializerTypeName, typeof(BinarySerializer).FullName));

            // Check the text encoding type in the root node of the document
            string encodingName = (string)this.GetScalar(BinarySerializationConsts.TextEncodingNameNodeName, typeof(string));
            this.TextEncoding = (TextEncoding)RegistrableAlgorithms.InstantiateGlobal(encodingName, typeof(TextEncoding));

            // Validate the root node
            Type contentType;
            BinarySerializationNode currentNode = this.FindRootSerializationNode(documentType, out contentType);
            // Counters reset for every document, so they reflect only the latest load.
            this.CandidatePropCount = 0;
            this.ProcessedPropCount = 0;

            // Deserialize the document content
            IDocument document;
            if (SerializationUtils.IsList(contentType))
                document = this.ProcessList(currentNode, contentType, null) as IDocument;
            else
                document = this.ProcessClass(currentNode, contentType);
            return document;
        }
        #endregion

        #region Public static methods

        /// <summary>
        /// A parsing algorithm retrieves serializer information from a given document without really deserializing the document.
        /// </summary>
        /// <param name="buffer">The input data to parse.</param>
        /// <returns>The parsing algorithm used to deserialize the input data.</returns>
        public static BinaryDeserializer GetParsingAlgorithm(byte[] buffer)
        {
            ValidationUtils.ArrayHasContent(buffer, "buffer");
            // Only the first two nodes are read, and any failure yields null instead of an
            // exception, so callers can probe buffers of unknown format.
            BinaryNodeStream stream = new BinaryNodeStream(4, buffer);
            if (!stream.CanReadFirstNode(500))
                return null;    // The input stream doesn't have a first node

            // Read the serializer name from the first node
            BinarySerializationNode node = BinarySerializerReader.ReadNextNode(stream, typeof(string));
            if (node == null || !node.IsScalar)
                return null;
            string serializerTypeName = (string)ScalarEncoder.ValueFromBuffer(node.Value, typeof(string));
            if (serializerTypeName.NoContent())
                return null;
            if (!TextUtils.Equals(serializerTypeName, typeof(BinarySerializer).FullName))
                return null;

            // Read the text encoding name from the second node
            node = BinarySerializerReader.ReadNextNode(stream, typeof(string));
            if (node == null)
                return null;
            string encodingName = (string)ScalarEncoder.ValueFromBuffer(node.Value, typeof(string));
            if (encodingName.NoContent())
                return null;
            TextEncoding textEncoding = RegistrableAlgorithms.InstantiateGlobal(encodingName, typeof(TextEncoding)) as TextEncoding;
            // The serializer name was already checked above, so this test always passes at this
            // point.
            if (TextUtils.Equals(serializerTypeName, typeof(BinarySerializer).FullName))
                return new BinaryDeserializer(textEncoding);
            return null;
        }

        #endregion

        #region ISerializationFactory Members

        /// <summary>
        /// Create a serializer of the same type as this instance. Mainly used for cloning algorithms.
        /// </summary>
        /// <returns>The newly created serializer.</returns>
        public ISerializer GetSerializer()
        {
            return new BinarySerializer(this.TextEncoding);
        }

        /// <summary>
        /// Create a deserializer of the same type as this instance. Mainly used for cloning algorithms.
        /// </summary>
        /// <returns>The newly created deserializer.</returns>
        public IDeserializer GetDeserializer()
        {
            return new BinaryDeserializer(this.TextEncoding);
        }

        /// <summary>
        /// Create a hash serializer of the same type as this instance. Mainly used for cloning algorithms.
        /// </summary>
        /// <returns>The newly created hash serializer.</returns>
        public IHashSerializer GetHashSerializer(bool serializeValueTypeName)
        {
            return new BinaryHashSerializer(this.TextEncoding, serializeValueTypeName);
        }

        /// <summary>
        /// Deep-copy a serializable document.
        /// </summary>
        /// <param name="source">The document to clone.</param>
        /// <returns>A deep copy of <paramref name="source" /> or null if <paramref name="source" /> is null.</returns>
        public IDocument CloneDocument(IDocument source)
        {
            return ((IDocument)((ISerializationFactory)this.GetSerializer()).CloneDocument(source));
        }

        /// <summary>
        /// Check whether two serializable documents are equal using a hash serializer algorithm.
        /// </summary>
        /// <param name="document1">A document to compare.</param>
        /// <param name="document2">A document to compare.</param>
        /// <returns>True if the two document are equal.</returns>
        public bool EqualDocuments(IDocument document1, IDocument document2)
        {
            // Note: Binary hash serializers accumulate the serialized data in a byte array, thus the data are not stored temporarily in a physical file.
            return ((ISerializationFactory)this.GetHashSerializer(true)).EqualDocuments(document1, document2);
        }
        #endregion

        #region Deserializer Members

        /// <summary>
        /// Deserialize a document.
        /// </summary>
        /// <param name="buffer">Buffer to deserialize.</param>
        /// <param name="documentType">Optional runtime type of document to expect in the deserialized content. This type is used to ensure that the type of the root node of the document is compatible.</param>
        /// <returns>The document that has been deserialized or null if the document is empty.</returns>
        public IDocument LoadFromBuffer(byte[] buffer, Type documentType)
        {
            return this.DeserializeCore(buffer, documentType);
        }

        /// <summary>
        /// Deserialize a document.
        /// </summary>
        /// <param name="fileName">File to deserialize.</param>
        /// <param name="documentType">Optional runtime type of document to expect in the deserialized content. This type is used to ensure that the type of the root node of the document is compatible.</param>
        /// <returns>The document that has been deserialized or null if the document is empty.</returns>
        public IDocument LoadFromFile(string fileName, Type documentType)
        {
            ValidationUtils.TextHasContent(fileName, "fileName");
            try
            {
                byte[] buffer = FileUtils.Read(fileName, false);
                return ((IDeserializer)this).LoadFromBuffer(buffer, documentType);
            }
            catch (Exception ex)
            {
                // Abort exceptions are rethrown unchanged; everything else, including header
                // validation errors, is wrapped with the file name.
                if (ex.IsAbort())
                    throw ex.PreserveStackTrace();
                throw new ValidationException(string.Format("Failed to load the document from file \"{0}\".", fileName), ex);
            }
        }
        #endregion
    }
}
