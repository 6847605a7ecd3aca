using System;
using System.Linq;
using System.Reflection;
using System.Collections;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Serialization {

    /// <summary>
    /// Some serialization-specific utility methods.
    /// </summary>
    public static class SerializationUtils {

        /// <summary>
        /// Builds a name used to serialize a compound node (class or list).
        /// </summary>
        /// <param name="parentName">The (qualified) name of the parent compound node being serialized.</param>
        /// <param name="propName">The name of a property inside the parent's (qualified) name.</param>
        /// <returns>The name requested.</returns>
        /// <exception cref="ValidationException">Thrown in case of invalid data.</exception>
        public static string FormatSerializationName(string parentName, string propName) {

            // Both names must have content, so a root node always carries a non-empty qualified
            // name before inner names are appended.
            ValidationUtils.TextHasContent(parentName, nameof(parentName));
            ValidationUtils.TextHasContent(propName, nameof(propName));

            // Qualified names nest by concatenation, e.g. "Root" and "Child" give "Root.Child",
            // and "Root.Child" with "Leaf" gives "Root.Child.Leaf".
            return parentName + SerializationConsts.FormattedSerializationNameSeparator + propName;
        }

        /// <summary>
        /// Builds a name used to serialize an item inside a serialized list.
        /// </summary>
        /// <param name="parentName">The (qualified) name of the parent compound node being serialized.</param>
        /// <param name="listItemName">The name of the serialized item inside the parent's (qualified) name.</param>
        /// <param name="itemsCounter">The position of the item inside the list (zero-based).</param>
        /// <returns>The name requested.</returns>
        /// <exception cref="ValidationException">Thrown in case of invalid data.</exception>
        public static string FormatSerializationListItemName(string parentName, string listItemName, int itemsCounter) {

            ValidationUtils.TextHasContent(parentName, nameof(parentName));
            ValidationUtils.TextHasContent(listItemName, nameof(listItemName));
            // The position is zero-based, so negative values are rejected; the upper bound is
            // checked here because the written index is one more than it.
            ValidationUtils.Integer(itemsCounter, 0, Int32.MaxValue, nameof(itemsCounter));

            // The written index is one-based: parent "Root", item name "Item" and position 0 give
            // "Root.Item_1". The checked addition throws on overflow instead of wrapping to a
            // negative index, which matters only at Int32.MaxValue.
            return parentName + SerializationConsts.FormattedSerializationNameSeparator + listItemName +
                   SerializationConsts.FormattedSerializationListItemNameSeparator + checked(itemsCounter + 1);
        }

        /// <summary>
        /// Tells if the type behaves as a list (when serializing and deserializing).
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <returns>Returns true if the type is a list.</returns>
        /// <exception cref="ValidationException">Thrown in case of invalid data.</exception>
        public static bool IsList(Type type) {

            ValidationUtils.ObjectHasContent(type, nameof(type));

            // Arrays (and other types with an element type) count as lists without needing an
            // "Add" method.
            if (type.GetElementType() != null) {
                return true;
            }

            // Any other enumerable counts as a list only if items can be added one at a time
            // through an instance "Add" method taking object. An enumerable without one is
            // rejected with an exception rather than treated as a class, because the deserializer
            // would otherwise have no way to fill it.
            if (typeof(IEnumerable).IsAssignableFrom(type)) {
                var methodInfo = type.GetMethod(SerializationConsts.ListAddMethodName,
                                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                                                null, new Type[] { typeof(object) }, null);
                if (methodInfo != null) {
                    return true;
                }
                else {
                    throw new ValidationException(string.Format(
                        "The type \"{0}\" is a list but has no instance \"{1}\" method with a single \"object\" parameter.",
                        type.FullName, SerializationConsts.ListAddMethodName
                    ));
                }
            }
            // Types that are neither arrays nor enumerable fall through here and are handled as
            // classes or scalars by the caller.
            return false;
        }

        /// <summary>
        /// Checks if the type behaves as a class (when serializing and deserializing).
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <returns>Returns true if the type is a class.</returns>
        /// <exception cref="ValidationException">Thrown in case of invalid data.</exception>
        public static bool IsClass(Type type) {

            ValidationUtils.ObjectHasContent(type, nameof(type));

            return type.IsClass;
        }

        /// <summary>
        /// Checks if a given type may be (de)serialized.
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <returns>Gets the empty constructor of the type.</returns>
        /// <exception cref="ValidationException">Thrown if the type can't be (de)serialized.</exception>
        public static ConstructorInfo CheckSerializableClass(Type type) {

            // Non-class types are rejected first, and IsClass also rejects a null type before its
            // FullName is read in the message.
            if (!SerializationUtils.IsClass(type)) {
                throw new ValidationException(string.Format(
                    "The type \"{0}\" to check if it's serializable is not a class.",
                    type.FullName
                ));
            }

            // The constructor may be non-public, so documents can hide their parameterless
            // constructor from callers and still be created by deserialization.
            var constructor = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                                                  null, Type.EmptyTypes, null);
            // The type must be public, concrete, a document, not marked as unserializable, and
            // have a parameterless instance constructor; failing any one of these rejects the
            // whole type.
            if (!type.IsVisible || !type.IsClass || type.IsAbstract            ||
                !typeof(IDocument).IsAssignableFrom(type) ||
                typeof(IUnserializable).IsAssignableFrom(type) || constructor == null) {
                throw new ValidationException(string.Format(
                    "Only non-abstract classes derived from \"{0}\" and not derived from \"{1}\", with an instance constructor with no parameters may be (de)serialized. " +
                    "Type \"{2}\" doesn't meet these requirements.",
                    typeof(IDocument).FullName, typeof(IUnserializable).FullName, type.FullName
                ));
            }

            return constructor;
        }

        /// <summary>
        /// Checks if a property info has a correct serialization attribute.
        /// </summary>
        /// <param name="serializableData">The data to be (de)serialized to check.</param>
        /// <param name="rootSerializableData">The root data to be (de)serialized to check, for cyclic reference detection purposes.</param>
        /// <param name="propInfo">The property info to check.</param>
        /// <param name="isHashSerializer">If the data is being serialized in a hash serializer.</param>
        /// <param name="serializationName">The serialization name of the property.</param>
        /// <param name="listItemName">The serialization name of each item in a list.</param>
        /// <param name="propValue">The concrete value of the property to be (de)serialized.</param>
        /// <returns>Returns true if the property info has a correct serialization attribute.</returns>
        /// <exception cref="ValidationException">Thrown in case of invalid data.</exception>
        public static bool CheckSerializeAttribute(PropertyInfo propInfo, object serializableData, object rootSerializableData,
                                                   bool isHashSerializer, out string serializationName, out string listItemName,
                                                   out object propValue) {

            ValidationUtils.ObjectHasContent(propInfo, nameof(propInfo));
            ValidationUtils.ObjectHasContent(serializableData, nameof(serializableData));
            ValidationUtils.ObjectHasContent(rootSerializableData, nameof(rootSerializableData));

            serializationName = propInfo.Name;
            listItemName      = null;
            propValue         = null;

            // All attributes are read, not only the serialization one, and only an exact
            // SerializeAttribute match counts; a subclass of it is ignored. Only the first match
            // is used.
            var customAttributes = propInfo.GetCustomAttributes(false);
            if (customAttributes != null && customAttributes.Length > 0) {
                bool found              = false;
                object dontSerializeVal = null;

                bool mustBeDeserialized = false;
                foreach (var anAttribute in customAttributes) {

                    if (anAttribute != null && anAttribute.GetType() == typeof(SerializeAttribute)) {

                        SerializeAttribute seriAttribute = (SerializeAttribute)anAttribute;
                        // A hash serializer can skip a property always, or only when the object
                        // being serialized is the root one; reference equality is what identifies
                        // the root.
                        if (isHashSerializer) {
                            if (seriAttribute.HashSerialization == HashSerializations.DoNotSerialize ||
                                seriAttribute.HashSerialization == HashSerializations.DoNotSerializeIfRoot &&
                                serializableData == rootSerializableData) {
                                return false;
                            }
                            // For hashing, a property equal to this value is left out, so default
                            // values don't change the hash.
                            dontSerializeVal = seriAttribute.DontHashSerializeValue;
                        }
                        else {
                            // The must-be-deserialized flag is only honoured by the regular
                            // serializer; the hash serializer never raises the null-value error
                            // below.
                            mustBeDeserialized = seriAttribute.MustBeDeserialized;
                        }

                        // An attribute name without content keeps the property name as the
                        // serialization name.
                        if (TextUtils.HasContent(seriAttribute.SerializationName)) {
                            serializationName = seriAttribute.SerializationName;
                        }
                        listItemName = seriAttribute.ListItemName;
                        found        = true;
                        break;
                    }
                }

                if (!found) {
                    return false;
                }

                // The value is read only after the attribute is found, so unmarked properties are
                // never touched by reflection getters.
                propValue = propInfo.GetValue(serializableData);
                // Null values are never written. That is an error only when the property is
                // required to come back on deserialization, since a missing node could not satisfy
                // it.
                if (propValue == null) {
                    if (mustBeDeserialized) {
                        throw new ValidationException(string.Format(
                            "The property \"{0}\" from class \"{1}\" which is being serialized must be deserialized but is null.",
                            propInfo.Name, serializableData.GetType().FullName
                        ));
                    }
                    return false;
                }

                var derivedType = propValue.GetType();
                // A value whose runtime type differs from the declared property type must be a
                // registered global portable type; otherwise the deserializer could not recreate
                // it from the type name.
                if (derivedType != propInfo.PropertyType && PortableTypes.FindGlobal(derivedType) == null) {
                    throw new ValidationException(string.Format(
                        "The derived type \"{0}\" of the property \"{1}\" which is being serialized was not found in the list of global portable types.",
                        derivedType.FullName, propInfo.Name
                    ));
                }

                // With no skip value the property is always serialized; otherwise it is serialized
                // only when its value differs, compared with the value's own Equals.
                return dontSerializeVal == null || !propValue.Equals(dontSerializeVal);
            }

            return false;
        }

        /// <summary>
        /// Checks if a property info has a correct deserialization attribute.
        /// </summary>
        /// <param name="propInfo">The property info to check.</param>
        /// <param name="mustBeDeserialized">Tells if the data must be present in the serialized data.</param>
        /// <param name="serializationName">The serialization name of the property.</param>
        /// <param name="listItemName">The serialization name of each item in a list.</param>
        /// <param name="enumFallbackValue">A fallback value for enums.</param>
        /// <returns>Returns true if the property info has a correct deserialization attribute.</returns>
        /// <exception cref="ValidationException">Thrown in case of invalid data.</exception>
        public static bool CheckDeserializeAttribute(PropertyInfo propInfo, out bool mustBeDeserialized, out string serializationName, out string listItemName,
                                                     out object enumFallbackValue) {
            mustBeDeserialized = false;
            serializationName  = propInfo.Name;
            listItemName       = null;
            enumFallbackValue  = null;

            // Unlike the serialize check, only SerializeAttribute instances are requested here,
            // but the exact-type test below still skips subclasses.
            var customAttributes = propInfo.GetCustomAttributes(typeof(SerializeAttribute), false);
            if (customAttributes != null && customAttributes.Length > 0) {
                bool found = false;
                foreach (var anAttribute in customAttributes) {

                    if (anAttribute != null && anAttribute.GetType() == typeof(SerializeAttribute)) {
                        SerializeAttribute seriAttribute = (SerializeAttribute)anAttribute;
                        mustBeDeserialized               = seriAttribute.MustBeDeserialized;
                        if (TextUtils.HasContent(seriAttribute.SerializationName)) {
                            serializationName = seriAttribute.SerializationName;
                        }
                        listItemName      = seriAttribute.ListItemName;
                        enumFallbackValue = seriAttribute.EnumFallbackValue;
                        found             = true;
                        break;
                    }
                }

                if (!found) {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Extracts the deserializer to be used.
        /// </summary>
        /// <param name="data">The data for which to extract the deserializer.</param>
        /// <returns>Returns a deserializer to be used.</returns>
        /// <exception cref="ValidationException">Thrown in case of invalid data.</exception>
        public static IDeserializer ExtractDeserializer(object data) {

            // The parser is chosen from the data itself, so the caller never names a format; the
            // result is null if the chosen parser isn't a deserializer.
            var registrableAlgo = RegistrableAlgorithmUtils.GetParser(data, typeof(IDeserializer));

            return registrableAlgo as IDeserializer;
        }

        /// <summary>
        /// Creates a document from a buffer holding serialized data.
        /// </summary>
        /// <param name="buffer">The buffer with the serialized data.</param>
        /// <param name="documentType">The type to which to deserialize the data.</param>
        /// <param name="deserializer">Returns the deserializer used.</param>
        /// <returns>Returns the document.</returns>
        /// <exception cref="ValidationException">Thrown in case of invalid serialized data.</exception>
        public static IDocument LoadFromBuffer(byte[] buffer, Type documentType, out IDeserializer deserializer) {
            // Empty or null input yields a null document and a null deserializer instead of an
            // error.
            if (BufferUtils.NoContent(buffer)) {
                deserializer = null;
                return null;
            }

            deserializer = SerializationUtils.ExtractDeserializer(buffer);
            // If no registered deserializer recognizes the buffer, the extracted value is null and
            // this call throws.
            return deserializer.LoadFromBuffer(buffer, documentType);
        }

        /// <summary>
        /// Creates a document from a file holding serialized data.
        /// </summary>
        /// <param name="fileName">The file with the serialized data.</param>
        /// <param name="documentType">The type to which to deserialize the data.</param>
        /// <param name="deserializer">Returns the deserializer used.</param>
        /// <returns>Returns the document.</returns>
        /// <exception cref="ValidationException">Thrown in case of invalid data.</exception>
        public static IDocument LoadFromFile(string fileName, Type documentType, out IDeserializer deserializer) {
            return LoadFromBuffer(FileUtils.Read(fileName, false), documentType, out deserializer);
        }

        /// <summary>
        /// Creates a document from a text holding serialized data.
        /// </summary>
        /// <param name="data">The data with the serialized document.</param>
        /// <param name="documentType">The type to which to deserialize the data.</param>
        /// <param name="deserializer">Returns the deserializer used.</param>
        /// <returns>Returns the document.</returns>
        /// <exception cref="ValidationException">Thrown in case of invalid serialized data.</exception>
        public static IDocument LoadFromText(string data, Type documentType, out IDeserializer deserializer) {
            if (TextUtils.NoContent(data)) {
                deserializer = null;
                return null;
            }

            // The text is converted to bytes with the kernel's deep text encoding, so the
            // deserializer then sees the same bytes as it would from a file.
            return LoadFromBuffer(KernelUtils.GetDeepTextEncoding().TextToArray(data, false), documentType, out deserializer);
        }

        /// <summary>
        /// Checks if a given type may be signed.
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <exception cref="ValidationException">Thrown if the type can't be signed.</exception>
        public static void ValidateSignableType(Type type) {

            // A null type is accepted as signable, so callers with null values need no special
            // case.
            if (type == null) {
                return;
            }

            if (typeof(IUnsignable).IsAssignableFrom(type)) {
                throw new ValidationException(string.Format("The type \"{0}\" is derived from \"{1}\" and therefore can't be signed.", type.FullName, typeof(IUnsignable)));
            }
        }

        /// <summary>
        /// Checks if the type of a given object may be signed.
        /// </summary>
        /// <param name="value">The object to check.</param>
        /// <exception cref="ValidationException">Thrown if the type can't be signed.</exception>
        public static void ValidateSignableObject(object value) {
            if (value == null) {
                return;
            }
            SerializationUtils.ValidateSignableType(value.GetType());
        }
    }
}
