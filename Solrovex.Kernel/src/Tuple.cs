/*
 * Fixed sequence of values of a few allowed types that can be tested for equality, hashed and
 * ordered position by position. The types are Int32, DateTime, byte array, string, Locator, and
 * any ITextualFormContainer. Byte arrays are compared and hashed by content rather than by
 * reference. Equals and Compare both require the same number of values and the same runtime type
 * at each position, and throw ValidationException instead of returning a result when these differ.
 */
using System;
using System.Collections;
using Solrovex.Kernel.Serialization;
using SD = Solrovex.Kernel.Serialization.SerializeAttribute;

namespace Solrovex.Kernel {
  /*****************************************************************************
   * Class: Tuple
   * Role:
   *   
   * Notes:
   *   
   ****************************************************************************/
  public class Tuple: IDocument, IPortableType {

    // Constructors /////////////////////////////////////////////////////////

    protected Tuple() {
    }
    
    /// <summary>
    /// A null or empty array is rejected; each value must pass ValidateValue.
    /// </summary>
    public Tuple(params object[] values) {
      ValidationUtils.ArrayHasContent(values, "values");

      foreach (object value in values) {
        ValidateValue(value);
        Values.Add(value); // This must occur after validation, since the deserialization process will create the tuple without values before populating it!
      }
    }


    // Properties ///////////////////////////////////////////////////////////

    private ArrayList _Values = new ArrayList();
    [SD]
    public ArrayList Values {
      get {
        return _Values;
      }
      protected set {
        // Rejecting null keeps Values usable by the members that iterate it.
        ValidationUtils.ObjectHasContent(value, "Values");
        _Values = value;
      }
    }

  
    // Methods //////////////////////////////////////////////////////////////

    public static bool operator==(Tuple tuple1, Tuple tuple2) {
      // Comparing as object avoids calling this operator recursively.
      if ((object)tuple1 == (object)tuple2) {
        return true;
      }

      if (((object)tuple1 == null) || ((object)tuple2 == null)) {
        return false;
      }

      return tuple1.Equals(tuple2);
    }


    public static bool operator!=(Tuple tuple1, Tuple tuple2) {
      if ((object)tuple1 == (object)tuple2) {
        return false;
      }

      if (((object)tuple1 == null) || ((object)tuple2 == null)) {
        return true;
      }

      return !(tuple1.Equals(tuple2));
    }


    public override int GetHashCode() {
      int result = 0;

      foreach (object value in Values) {
        byte[] bytes = value as byte[];
        // Per-value hashes are combined with bitwise OR, so value order does not change the hash;
        // for example, 0101 and 0011 give 0111. Byte arrays hash by content to match Equals.
        result = result | (bytes != null ? BufferComparer.Instance.GetHashCode(bytes) : value.GetHashCode());
      }

      return result;
    }


    public bool Equals(Tuple tuple) {
      if (tuple == null) {
        return false;
      }

      // Different value counts throw rather than returning false.
      if (Values.Count != tuple.Values.Count) {
        throw new ValidationException(string.Format("The tuples to check for equality contain a different number of values: {0} and {1}.", Values.Count, tuple.Values.Count));
      }

      int valueCount = Values.Count;
      for (int i = 0; i < valueCount; i++) {
        object value1 = Values[i];
        object value2 = tuple.Values[i];

        Type type1 = value1.GetType();
        Type type2 = value2.GetType();

        if (type1 != type2) {
          throw new ValidationException(string.Format("The types of the compared values of the tuples are different: \"{0}\" and \"{1}\".", type1.FullName, type2.FullName));
        }

        // Byte arrays are compared by content; other values use their own Equals, so strings are
        // compared with case mattering here.
        if (type1 == typeof(byte[]) ? !BufferComparer.Instance.Equals((byte[])value1, (byte[])value2) : !value1.Equals(value2)) {
          return false;
        }
      }
      return true;
    }


    public override bool Equals(object tuple) {
      return Equals(tuple as Tuple);
    }


    /// <summary>
    /// Lexicographic: the first non-zero position decides. For example, (5, "b") against (5, "A")
    /// ties on 5, and "b" is greater than "a" when case is ignored, so the result is positive.
    /// </summary>
    public int Compare(Tuple tuple) {
      ValidationUtils.ObjectHasContent(tuple, "tuple");

      if (Values.Count != tuple.Values.Count) {
        throw new ValidationException(string.Format("The tuples to check for equality contain a different number of values: {0} and {1}.", Values.Count, tuple.Values.Count));
      }

      int valueCount = Values.Count;
      for (int i = 0; i < valueCount; i++) {
        object value1 = Values[i];
        object value2 = tuple.Values[i];

        Type type1 = value1.GetType();
        Type type2 = value2.GetType();

        if (type1 != type2) {
          throw new ValidationException(string.Format("The types of the compared values of the tuples are different: \"{0}\" and \"{1}\".", type1.FullName, type2.FullName));
        }

        int comparison = 0;

        if (type1 == typeof(Int32)) {
          comparison = ((Int32)value1).CompareTo((Int32)value2);

        } else if (type1 == typeof(DateTime)) {
          comparison = DateTime.Compare((DateTime)value1, (DateTime)value2);

        } else if (type1 == typeof(byte[])) {
          comparison = BufferUtils.Compare((byte[])value1, (byte[])value2);

        } else if (type1 == typeof(string)) {
          // Case is ignored here, so Compare can return 0 for tuples that Equals reports as
          // different.
          comparison = string.Compare((string)value1, (string)value2, StringComparison.OrdinalIgnoreCase);

        } else if (type1 == typeof(Locator)) {
          comparison = ((Locator)value1).Compare((Locator)value2);

        } else if (typeof(ITextualFormContainer).IsAssignableFrom(type1)) {
          string text1 = ((ITextualFormContainer)value1).TextualForm;
          string text2 = ((ITextualFormContainer)value2).TextualForm;
          comparison = string.Compare(text1, text2, StringComparison.OrdinalIgnoreCase);

        } else {
          throw new ValidationException(string.Format("The type \"{0}\" of a value of the tuples to compare is invalid.", type1.FullName));
        }

        if (comparison != 0) {
          return comparison;
        }
      }
      return 0;
    }


    /// <summary>
    /// This list of accepted types must match the branches in Compare, or an accepted value would
    /// throw there. Types are matched exactly, apart from ITextualFormContainer, so a class derived
    /// from Locator passes only if it implements that interface.
    /// </summary>
    public void ValidateValue(object value) {
      ValidationUtils.ObjectHasContent(value, "value");

      Type type = value.GetType();

      if ((type != typeof(Int32)) &&
          (type != typeof(DateTime)) &&
          (type != typeof(byte[])) &&
          (type != typeof(string)) &&
          (type != typeof(Locator)) &&
          !typeof(ITextualFormContainer).IsAssignableFrom(type)) {

        throw new ValidationException(string.Format("The type \"{0}\" is not valid for the value of a tuple.", type.FullName));
      }
    }


  }

}
