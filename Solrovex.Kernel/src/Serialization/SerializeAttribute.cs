/*
 * A property attribute holding serialization settings: a name, a list item name, a hash mode, a
 * value to skip hashing, an enum fallback and a must-deserialize flag. Each setting is a plain
 * get/set pair over a backing field, and nothing in this class reads them. The settings can be
 * given as named arguments, or the name can be passed through the constructor.
 */
namespace                Solrovex.Kernel.Serialization
{
    using System;

    //
    // Attributes.
    //

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class SerializeAttribute : Attribute
    {
        private String _SerializationName;
        private String _ListItemName;
        private HashSerializations _HashSerialization;
        /// <summary>
        /// Declared as Object so that any constant type allowed in an attribute argument can be
        /// stored here.
        /// </summary>
        private Object _DontHashSerializeValue;
        private Object _EnumFallbackValue;
        /// <summary>
        /// This is the only setting with a non-default starting value: it stays true unless the
        /// attribute usage says MustBeDeserialized = false.
        /// </summary>
        private Boolean _MustBeDeserialized = true;

        public SerializeAttribute() : base()
        {
        }

        /// <summary>
        /// Shorthand for [Serialize("name")]; it does the same as setting SerializationName as a
        /// named argument.
        /// </summary>
        public SerializeAttribute(string serializationName) : base() { SerializationName = serializationName; }

        public String SerializationName { get { return _SerializationName; } set { _SerializationName = value; } }
        public String ListItemName { get { return _ListItemName; } set { _ListItemName = value; } }
        public HashSerializations HashSerialization { get { return _HashSerialization; } set { _HashSerialization = value; } }
        public Object DontHashSerializeValue { get { return _DontHashSerializeValue; } set { _DontHashSerializeValue = value; } }
        public Boolean MustBeDeserialized { get { return _MustBeDeserialized; } set { _MustBeDeserialized = value; } }
        public Object EnumFallbackValue { get { return _EnumFallbackValue; } set { _EnumFallbackValue = value; } }
    }
}
