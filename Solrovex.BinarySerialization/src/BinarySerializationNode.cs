using System;
using System.Collections.Generic;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.BinarySerialization
{
    /// <summary>
    /// A node serialized by a <see cref="BinarySerializer" /> instance.<br />
    /// This type is immutable.
    /// </summary>
    public class BinarySerializationNode : ISerializationNode
    {
        #region Private fields

        private SerializationNodeKinds _NodeKind;

        private string _SerializationName;

        private string _ValueTypeName;

        private byte[] _Value;
        #endregion

        #region Constructors

        /// <summary>
        /// Initialize the instance with the given serialization node kind.
        /// </summary>
        /// <param name="nodeKind">The kind of serialization node.</param>
        protected BinarySerializationNode(SerializationNodeKinds nodeKind)
        {
            this.NodeKind = nodeKind;
        }
        #endregion

        #region ISerializationNode Members

        /// <summary />
        public SerializationNodeKinds NodeKind
        {
            get
            {
                return this._NodeKind;
            }

            protected set
            {
                this._NodeKind = value;
            }
        }

        /// <summary />
        public string SerializationName
        {
            get
            {
                return this._SerializationName;
            }

            protected set
            {
                // Name and type name must have content, so a node never carries an empty key.
                ValidationUtils.TextHasContent(value, "SerializationName");
                this._SerializationName = value;
            }
        }

        /// <summary />
        public string ValueTypeName
        {
            get
            {
                return this._ValueTypeName;
            }

            protected set
            {
                ValidationUtils.TextHasContent(value, "ValueTypeName");
                this._ValueTypeName = value;
            }
        }

        /// <summary />
        public byte[] Value
        {
            get
            {
                return this._Value;
            }

            protected set
            {
                // The value may be null for class and list nodes; only scalar nodes are forced to
                // have a value.
                this._Value = value;
            }
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Returns true if <see cref="NodeKind" /> is <see cref="F:Solrovex.Serialization.SerializationNodeKinds.Scalar" /> .
        /// </summary>
        public bool IsScalar
        {
            get
            {
                return this.NodeKind == SerializationNodeKinds.Scalar;
            }
        }

        /// <summary>
        /// Returns true if <see cref="Value" /> is null.
        /// </summary>
        public bool IsNullValue
        {
            get
            {
                return this.Value == null;
            }
        }
        #endregion

        #region Public static methods

        /// <summary>
        /// Get a serialization node of kind <see cref="F:Solrovex.Serialization.SerializationNodeKinds.Class" /> .
        /// </summary>
        public static BinarySerializationNode GetClassNode(string serializationName, string valueTypeName)
        {
            return new BinarySerializationNode(SerializationNodeKinds.Class)
            {
                SerializationName = serializationName,
                ValueTypeName = valueTypeName,
            };
        }

        /// <summary>
        /// Get a serialization node of kind <see cref="F:Solrovex.Serialization.SerializationNodeKinds.List" /> .
        /// </summary>
        public static BinarySerializationNode GetListNode(string serializationName, string valueTypeName)
        {
            return new BinarySerializationNode(SerializationNodeKinds.List)
            {
                SerializationName = serializationName,
                ValueTypeName = valueTypeName,
            };
        }

        /// <summary>
        /// Get a serialization node of kind <see cref="F:Solrovex.Serialization.SerializationNodeKinds.Scalar" /> .
        /// </summary>
        public static BinarySerializationNode GetScalarNode(string serializationName, string valueTypeName, byte[] value)
        {
            // Scalar nodes always carry a value array, so IsNullValue is false for any node built
            // here.
            ValidationUtils.ObjectHasContent(value, nameof(value));
            return new BinarySerializationNode(SerializationNodeKinds.Scalar)
            {
                SerializationName = serializationName,
                ValueTypeName = valueTypeName,
                Value = value
            };
        }
        #endregion

        #region Public overridden methods

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            return this.SerializationName;
        }
        #endregion
    }
}
