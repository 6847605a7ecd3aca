/*
 * Turns XML text written by XmlSerializer back into document objects through reflection.
 * DeserializeCore parses the text, checks the root's serializer and Type attributes, then hands
 * the root element to ProcessClass or ProcessList. ProcessClass walks a class's read/write
 * properties and uses FindSerializationNode to match each one to a child element, which
 * ProcessObject routes to ReadScalar, ProcessList or back to ProcessClass. Types named in Type
 * attributes are resolved through PortableTypes.FindGlobal and checked against the declared type.
 * GetParsingAlgorithm inspects the start of a byte buffer to decide whether this format applies.
 */
using System;
using System.Linq;
using System.Xml;
using System.Reflection;
using System.Collections.Generic;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.XmlSerialization
{
  public class XmlDeserializer: IDeserializer
  {
    /// <summary>
    /// Number of leading bytes GetParsingAlgorithm decodes; the prolog and the root's serializer
    /// attribute must both fall within them.
    /// </summary>
    private const int AnalyzeSize = 300;
    private int _CandidatePropCount;
    private int _ProcessedPropCount;
    private TextEncoding _TextEncoding;

    protected XmlDeserializer()
    {
    }

    public XmlDeserializer(TextEncoding textEncoding)
    {
      TextEncoding = textEncoding;
    }

    /// <summary>
    /// Counts every readable and writable property ProcessClass examined during the last
    /// deserialization, nested classes included, whether or not it is marked for deserialization.
    /// </summary>
    public int CandidatePropCount
    {
      get { return _CandidatePropCount; }
      protected set { _CandidatePropCount = value; }
    }

    /// <summary>
    /// Counts the marked properties handled during the last deserialization, whether their element
    /// was found or not; it never exceeds CandidatePropCount.
    /// </summary>
    public int ProcessedPropCount
    {
      get { return _ProcessedPropCount; }
      protected set { _ProcessedPropCount = value; }
    }

    [Serialize]
    public TextEncoding TextEncoding
    {
      get { return _TextEncoding; }
      // Rejects null through ValidationUtils.ObjectHasContent; the protected constructor leaves
      // the field unset.
      protected set
      {
        ValidationUtils.ObjectHasContent(value, nameof(TextEncoding));
        _TextEncoding = value;
      }
    }

    /// <summary>
    /// Returns the SerializerTypeName attribute value, or null when the attribute is absent or
    /// empty, so callers only test for no content.
    /// </summary>
    private static string GetSerializerTypeNameAttr(XmlAttributeCollection attributes)
    {
      XmlAttribute serializerTypeNameAttribute = attributes[XmlSerializationConsts.SerializerTypeNameAttributeName];
      if (serializerTypeNameAttribute != null && serializerTypeNameAttribute.Value.HasContent())
        return serializerTypeNameAttribute.Value;
      return null;
    }

    /// <summary>
    /// Same as above for the Type attribute; an empty Type attribute counts as missing.
    /// </summary>
    private static string GetContentTypeNameAttr(XmlAttributeCollection attributes)
    {
      XmlAttribute contentTypeNameAttribute = attributes[XmlSerializationConsts.ContentTypeNameAttributeName];
      if (contentTypeNameAttribute != null && contentTypeNameAttribute.Value.HasContent())
        return contentTypeNameAttribute.Value;
      return null;
    }

    /// <summary>
    /// Finds the element named serializationName, scanning forward from node and, if none follows,
    /// wrapping to the parent's first child and scanning up to node. A forward match must carry a
    /// Type attribute, which is resolved and checked against declaredType; a wrap-around match
    /// takes the attribute's type without those checks. nextNode receives the match's next sibling
    /// (null after the last child), or node itself when nothing matches, so ProcessClass keeps a
    /// cursor that reaches in-order elements in one step each.
    /// </summary>
    private static XmlNode FindSerializationNode(XmlNode node, string serializationName, Type declaredType, out Type contentType, out XmlNode nextNode)
    {
      ValidationUtils.ObjectHasContent(node, nameof(node));
      ValidationUtils.TextHasContent(serializationName, nameof(serializationName));
      ValidationUtils.ObjectHasContent(declaredType, nameof(declaredType));

      contentType = declaredType;
      nextNode = node;

      for (XmlNode currentNode = node; currentNode != null; currentNode = currentNode.NextSibling)
      {
        if (TextUtils.Equals(currentNode.LocalName, serializationName))
        {
          string contentTypeName = GetContentTypeNameAttr(currentNode.Attributes);
          if (contentTypeName.HasContent())
          {
            // An exact full-name match keeps the declared type without a global lookup, so the
            // declared type need not be registered globally.
            if (TextUtils.Equals(contentTypeName, declaredType.FullName))
              contentType = declaredType;
            else
            {
              contentType = PortableTypes.FindGlobal(contentTypeName);
              if (contentType == null)
              {
                throw new ValidationException(
                  $"The type attribute \"{contentTypeName}\" of the serialization node \"{currentNode.LocalName}\" of the property \"{serializationName}\" was not found in the list of global serializable types.");
              }
              // Scalar types are exempt from the assignability check; ScalarEncoder later converts
              // them against the declared type.
              if (!ScalarEncoder.IsScalar(contentType) && !declaredType.IsAssignableFrom(contentType))
              {
                throw new ValidationException(
                  $"The type attribute \"{contentTypeName}\" of the property \"{serializationName}\" of the serialization node \"{currentNode.LocalName}\" is not derived from the declared type \"{declaredType.FullName}\" of the property.");
              }
            }
          }
          else
          {
            throw new ValidationException(
              $"The type attribute of the property \"{serializationName}\" of the item's serialization node \"{currentNode.LocalName}\" is missing even though it's content is not missing.");
          }

          nextNode = currentNode.NextSibling;
          return currentNode;
        }
      }

      // Wrap-around pass: with elements A, B, C and properties read as B then A, finding B leaves
      // the cursor on C, so A is found here.
      for (XmlNode currentNode = node.ParentNode.FirstChild; currentNode != null && currentNode != node; currentNode = currentNode.NextSibling)
      {
        if (TextUtils.Equals(currentNode.LocalName, serializationName))
        {
          string contentTypeName = GetContentTypeNameAttr(currentNode.Attributes);
          if (contentTypeName.HasContent())
            contentType = PortableTypes.FindGlobal(contentTypeName);

          nextNode = currentNode.NextSibling;
          return currentNode;
        }
      }

      // Null makes ProcessClass treat the property as absent.
      return null;
    }

    /// <summary>
    /// Accepts text whose start, after leading whitespace, is the XmlSerializerWriter prolog in any
    /// letter case, and which contains the SerializerTypeName attribute naming XmlSerializer in the
    /// exact form WriteAttribute emits, with a leading space and double quotes.
    /// </summary>
    private static bool CheckPrefixForParser(string prefix)
    {
      if (prefix.NoContent())
        return false;

      prefix = prefix.TrimStart();

      if (!prefix.StartsWith(XmlSerializerWriter.PrologTemplate, StringComparison.OrdinalIgnoreCase))
        return false;

      string idAttribute = $" {XmlSerializationConsts.SerializerTypeNameAttributeName}=\"{typeof(XmlSerializer).FullName}\"";
      return TextUtils.Contains(prefix, idAttribute);
    }

    /// <summary>
    /// Decodes one scalar element: a single text child gives its text, no children gives the empty
    /// string, which is what WriteScalar leaves when a value encodes to empty text, and any other
    /// content, such as child elements or a CDATA section, is rejected.
    /// </summary>
    private static object ReadScalar(XmlNode objectNode, Type contentType, Type declaredType, object enumFallbackValue)
    {
      if (!ScalarEncoder.IsScalar(contentType))
      {
        throw new ValidationException(
          $"The object to deserialize (\"{objectNode.Name}\") is not a scalar, but a \"{contentType.FullName}\".");
      }

      if (objectNode.HasChildNodes)
      {
        if (objectNode.ChildNodes.Count == 1 && objectNode.ChildNodes[0].NodeType == XmlNodeType.Text)
        {
          string valueText = objectNode.InnerText;
          return ScalarEncoder.ValueFromText(valueText, contentType, declaredType, enumFallbackValue);
        }

        throw new ValidationException(
          $"Type \"{contentType.FullName}\" being deserialized is not a scalar.");
      }

      return ScalarEncoder.ValueFromText("", contentType, declaredType, enumFallbackValue);
    }

    /// <summary>
    /// Builds an array or list from objectNode's children, one item per child, each child needing
    /// its own Type attribute. Parameterless Deserializing and Deserialized methods found on
    /// listType by name, at any visibility, run before the first item and after the last.
    /// </summary>
    private object ProcessList(XmlNode objectNode, Type listType, object enumFallbackValue)
    {
      ValidationUtils.ObjectHasContent(objectNode, nameof(objectNode));
      ValidationUtils.ObjectHasContent(listType, nameof(listType));

      object listObject;
      XmlNodeList childNodes = null;
      int childCount = 0;
      // An element without children yields an empty collection; for arrays, a zero-length one.
      if (objectNode.HasChildNodes)
      {
        childNodes = objectNode.ChildNodes;
        childCount = objectNode.ChildNodes.Count;
      }

      MethodInfo onDeserializing = listType.GetMethod(
        nameof(IListSerialization.Deserializing),
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
        null, Type.EmptyTypes, null
      );

      Array arrayObj = null;
      MethodInfo addMethod = null;
      Type itemDeclaredType = null;

      if (listType.IsArray)
      {
        itemDeclaredType = listType.GetElementType();
        if (itemDeclaredType == null)
          throw new ValidationException($"The list of type \"{listType.FullName}\" doesn't have a type for items.");
        // The array is sized to the child count before any item is read.
        listObject = Array.CreateInstance(itemDeclaredType, childCount);
        arrayObj = (Array)listObject;
        if (arrayObj.Rank != 1)
          throw new ValidationException($"Can't deserialize list of type \"{listType.FullName}\" because it is multi-dimensional ({arrayObj.Rank}).");

        if (onDeserializing != null)
          onDeserializing.Invoke(listObject, null);
      }
      else
      {
        // Non-public constructors are allowed; the item type is known up front only for
        // IItemTypeAwareList, otherwise each item's type comes from its Type attribute alone.
        listObject = Activator.CreateInstance(listType, true);
        if (onDeserializing != null)
          onDeserializing.Invoke(listObject, null);
        // Looks up an Add overload that takes exactly one object parameter.
        addMethod = listType.GetMethod(nameof(List<object>.Add), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(object) },null);
        if (typeof(IItemTypeAwareList).IsAssignableFrom(listType))
        {
          itemDeclaredType = ((IItemTypeAwareList)listObject).ItemDeclaredType;
          if (itemDeclaredType == null)
            throw new ValidationException($"The list of type \"{listType.FullName}\" doesn't have a type for items.");
        }
      }

      if (childCount > 0)
      {
        int arrayIdx = 0;
        foreach (XmlNode childNode in childNodes)
        {
          string itemTypeName = GetContentTypeNameAttr(childNode.Attributes);
          if (itemTypeName == null)
          {
            throw new ValidationException(
              $"The type attribute of the list of type \"{listType.FullName}\" of the item's serialization node \"{childNode.LocalName}\" is missing.");
          }

          Type itemType = null;
          bool findItemType = true;
          // An attribute naming the declared item type exactly uses it directly; any other name
          // goes through PortableTypes.FindGlobal.
          if (itemDeclaredType != null && itemTypeName.HasContent())
          {
            findItemType = !TextUtils.Equals(itemDeclaredType.FullName, itemTypeName);
            if (!findItemType)
              itemType = itemDeclaredType;
          }
          if (findItemType)
          {
            itemType = itemTypeName.HasContent() ? PortableTypes.FindGlobal(itemTypeName) : null;
          }

          if (itemType == null)
          {
            throw new ValidationException(
              $"The type attribute \"{itemTypeName}\" of the list of type \"{listType.FullName}\" of the item's serialization node \"{childNode.LocalName}\" is unknown.");
          }

          object internalObject;

          // Items may be scalars or classes; an item that is itself a list is rejected.
          if (ScalarEncoder.IsScalar(itemType))
          {
            internalObject = ReadScalar(childNode, itemType, itemDeclaredType, enumFallbackValue);
          }
          else if (SerializationUtils.IsList(itemType))
          {
            throw new ValidationException($"Can't deserialize nested list of type \"{itemType.FullName}\".");
          }
          else if (SerializationUtils.IsClass(itemType))
          {
            internalObject = ProcessClass(childNode, itemType);
          }
          else
          {
            throw new ValidationException($"List items of type \"{itemType.FullName}\" can't be deserialized.");
          }

          // Null items are skipped, and the array index only advances on stored items: with three
          // children where the second decodes to null, slots 0 and 1 are filled and slot 2 keeps
          // its default value.
          if (listType.IsArray)
          {
            if (internalObject != null)
            {
              arrayObj.SetValue(internalObject, arrayIdx);
              checked { arrayIdx++; }
            }
          }
          else
          {
            if (internalObject != null)
              addMethod.Invoke(listObject, new object[] { internalObject });
          }
        }
      }
      
      // The variable is reused for the Deserialized hook, which runs after every item is stored.
      onDeserializing = listType.GetMethod(
        nameof(IListSerialization.Deserialized),
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
        null, Type.EmptyTypes, null
      );
      if (onDeserializing != null)
        onDeserializing.Invoke(listObject, null);

      return listObject;
    }

    /// <summary>
    /// Creates the instance by invoking what SerializationUtils.CheckSerializableClass returns,
    /// runs its Deserializing hook, fills each readable and writable property that
    /// CheckDeserializeAttribute accepts from its matching child element, then runs its
    /// Deserialized hook. childNode is a cursor shared across properties.
    /// </summary>
    private IDocument ProcessClass(XmlNode objectNode, Type classType)
    {
      if (objectNode == null)
      {
        throw new ValidationException(
          $"The serialization node associated to class type \"{classType.FullName}\" is missing.");
      }

      IDocument serializableData = (IDocument)SerializationUtils.CheckSerializableClass(classType).Invoke(null);

      XmlNode childNode = objectNode.FirstChild;

      MethodInfo onDeserializing = classType.GetMethod(
        nameof(IClassSerialization.Deserializing),
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
      );
      if (onDeserializing != null)
        onDeserializing.Invoke(serializableData, null);

      foreach (PropertyInfo propInfo in classType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
      {
        if (propInfo.CanRead && propInfo.CanWrite)
        {
          // name is the element name looked up; required decides whether a missing element throws.
          if (SerializationUtils.CheckDeserializeAttribute(propInfo, out bool required, out string name, out string mustValidate, out object enumFallbackValue))
          {
            Type contentType;
            XmlNode next;
            XmlNode propNode = null;

            if (childNode != null)
            {
              propNode = FindSerializationNode(childNode, name, propInfo.PropertyType, out contentType, out next);
              if (propNode != null)
                ProcessObject(propNode, propInfo, contentType, serializableData, enumFallbackValue);
              // A null next means the match was the last child, so the cursor restarts at the
              // first child; when nothing matched, next is the old cursor and it stays put.
              childNode = next != null ? next : objectNode.FirstChild;
            }

            // An element with no children leaves propNode null for every property, so any required
            // property throws.
            if (propNode == null)
            {
              if (required)
              {
                throw new ValidationException(
                  $"The property \"{propInfo.Name}\" from class \"{classType.FullName}\" must have a value in the document which is being deserialized, but it has none.");
              }
            }

            checked { ProcessedPropCount++; }
          }

          checked { CandidatePropCount++; }
        }
      }

      onDeserializing = classType.GetMethod(
        nameof(IClassSerialization.Deserialized),
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
      );
      if (onDeserializing != null)
        onDeserializing.Invoke(serializableData, null);

      return serializableData;
    }

    /// <summary>
    /// Stores one property's value: scalars are decoded with the property type as declared type,
    /// lists and classes are built recursively, and any other kind throws before the property is
    /// touched.
    /// </summary>
    private void ProcessObject(XmlNode objectNode, PropertyInfo propInfo, Type contentType, object serializableData, object enumFallbackValue)
    {
      ValidationUtils.ObjectHasContent(objectNode, nameof(objectNode));
      ValidationUtils.ObjectHasContent(propInfo, nameof(propInfo));
      ValidationUtils.ObjectHasContent(contentType, nameof(contentType));
      ValidationUtils.ObjectHasContent(serializableData, nameof(serializableData));

      object data;
      if (ScalarEncoder.IsScalar(contentType))
      {
        data = ReadScalar(objectNode, contentType, propInfo.PropertyType, enumFallbackValue);
        propInfo.SetValue(serializableData, data);
        return;
      }

      if (SerializationUtils.IsList(contentType))
      {
        data = ProcessList(objectNode, contentType, enumFallbackValue);
      }
      else if (SerializationUtils.IsClass(contentType))
      {
        data = ProcessClass(objectNode, contentType);
      }
      else
      {
        throw new ValidationException(
          $"Objects of type \"{contentType.FullName}\" can't be deserialized.");
      }

      propInfo.SetValue(serializableData, data);
    }

    /// <summary>
    /// Parses the text, checks that the root was written by XmlSerializer and carries a Type
    /// attribute, resolves the document type, resets both counters and deserializes the root. Empty
    /// text returns null instead of throwing.
    /// </summary>
    private IDocument DeserializeCore(string data, Type documentType)
    {
      if (data.NoContent())
        return null;

      XmlDocument doc = new XmlDocument();
      // The indentation XmlSerializerWriter emits must not become whitespace nodes: ProcessList
      // treats every child as an item and ReadScalar expects a single text child.
      doc.PreserveWhitespace = false;
      doc.Schemas = null;
      // With no resolver, external resources referenced by the XML are not fetched.
      doc.XmlResolver = null;
      doc.LoadXml(data);

      string rootName = doc.DocumentElement.LocalName;

      string serializerTypeName = GetSerializerTypeNameAttr(doc.DocumentElement.Attributes);
      if (serializerTypeName.NoContent() || !TextUtils.Equals(serializerTypeName, typeof(XmlSerializer).FullName))
      {
        throw new ValidationException(
          $"The extracted serializer type name is \"{serializerTypeName}\" instead of the expected \"{typeof(XmlSerializer).FullName}\".");
      }

      string documentTypeName = GetContentTypeNameAttr(doc.DocumentElement.Attributes);
      if (documentTypeName.NoContent())
      {
        throw new ValidationException(
          $"The content type of the root node of the document to deserialize (\"{rootName}\") is missing.");
      }

      Type actualDocumentType = documentType;
      // When no type is requested, or the requested type's full name differs from the attribute,
      // the attribute's type is looked up and must derive from the requested one; requesting a
      // base type therefore returns an instance of the derived type the document names.
      if (documentType == null || !TextUtils.Equals(documentType.FullName, documentTypeName))
      {
        actualDocumentType = PortableTypes.FindGlobal(documentTypeName);
        if (actualDocumentType == null)
        {
          throw new ValidationException(
            $"The type \"{documentTypeName}\" of the root node of the document to deserialize was not found in the list of global portable types.");
        }

        if (documentType != null)
        {
          if (!documentType.IsAssignableFrom(actualDocumentType))
          {
            throw new ValidationException(
              $"The type \"{actualDocumentType.FullName}\" of the root node of the document to deserialize is not derived from the requested type \"{documentType.FullName}\".");
          }
        }
      }

      CandidatePropCount = 0;
      ProcessedPropCount = 0;

      IDocument serializableData;
      if (SerializationUtils.IsList(actualDocumentType))
      {
        // A list root gets no enum fallback, and the result is null when the list type does not
        // implement IDocument.
        serializableData = ProcessList(doc.DocumentElement, actualDocumentType, null) as IDocument;
      }
      else
      {
        serializableData = ProcessClass(doc.DocumentElement, actualDocumentType);
      }

      return serializableData;
    }

    /// <summary>
    /// Decodes at most the first 300 bytes with TextEncoding.TryArrayToText, which also reports the
    /// encoding it settled on; if the prefix passes CheckPrefixForParser, a deserializer bound to
    /// that encoding is returned, otherwise null.
    /// </summary>
    public static XmlDeserializer GetParsingAlgorithm(byte[] buffer)
    {
      ValidationUtils.ArrayHasContent(buffer, nameof(buffer));

      int candidateSize = Math.Min(AnalyzeSize, buffer.Length);
      byte[] chunk = new byte[candidateSize];
      Buffer.BlockCopy(buffer, 0, chunk, 0, candidateSize);
      TextEncoding encoding;
      string prefix = TextEncoding.TryArrayToText(chunk, out encoding);
      if(CheckPrefixForParser(prefix))
          return new XmlDeserializer(encoding);
      return null;
    }

    /// <summary>
    /// The returned serializer shares this instance's encoding, as do the deserializer and hash
    /// serializer below.
    /// </summary>
    public ISerializer GetSerializer()
    {
      return new XmlSerializer(TextEncoding);
    }

    public IDeserializer GetDeserializer()
    {
      return new XmlDeserializer(TextEncoding);
    }

    public IHashSerializer GetHashSerializer(bool serializeValueTypeName)
    {
      return new TextHashSerializer(TextEncoding, serializeValueTypeName);
    }

    public IDocument CloneDocument(IDocument source)
    {
      return GetSerializer().CloneDocument(source);
    }

    public bool EqualDocuments(IDocument document1, IDocument document2)
    {
      // Compares through a hash serializer that includes value type names.
      return GetHashSerializer(true).EqualDocuments(document1, document2);
    }

    public IDocument LoadFromBuffer(byte[] buffer, Type documentType)
    {
      // An empty buffer returns null; otherwise the configured encoding is used, not one sniffed
      // from the data.
      if (buffer.NoContent())
        return null;

      string data = TextEncoding.ArrayToText(buffer);
      return DeserializeCore(data, documentType);
    }

    public IDocument LoadFromFile(string fileName, Type documentType)
    {
      ValidationUtils.TextHasContent(fileName, "fileName");
      try
      {
        byte[] buffer = FileUtils.Read(fileName, false);
        return LoadFromBuffer(buffer, documentType);
      }
      catch (Exception exc)
      {
        if (ExceptionUtils.IsAbort(exc))
          throw ExceptionUtils.PreserveStackTrace(exc);

        throw new ValidationException(
          $"Failed to load the document from file \"{fileName}\".",
          exc
        );
      }
    }
  }
}
