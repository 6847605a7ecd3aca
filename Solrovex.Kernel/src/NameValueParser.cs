/*
 * Splits text into a table of lower-cased field names and trimmed values, then serves typed reads
 * with defaults. Parsing happens once, in the constructor. ParseFields cuts the text into fields
 * and ParseField stores each one. Either can stop the whole parse early, keeping only the fields
 * read so far. Readers look names up without regard to case; integer and boolean reads validate
 * only fields that exist and throw ValidationException on bad content.
 */
using System;
using System.Collections.Generic;

namespace Solrovex.Kernel {

  /*****************************************************************************
   * Class: NameValueParser
   * Role:
   *   Class that can parse a text string into name/value fields.
   *   
   * Notes:
   *   Each field is written as name=value; fields are separated by ';' or by
   *   a new line. Names are case-insensitive.
   *   
   ****************************************************************************/
  public class NameValueParser {
    public const int NameSizeMax = 50;
    public const string NameValueSeparator = "=";
    /// <summary>
    /// With CRLF line ends, the '\r' stays at the end of each field and is later removed by Trim.
    /// </summary>
    public static readonly char[] FieldsSeparators = new char[] {';', '\n'};
    public static readonly List<string> BooleanTrueValues = new List<string>() {"true", "yes", "on"};
    public static readonly List<string> BooleanFalseValues = new List<string>() {"false", "no", "off"};


    // Constructors /////////////////////////////////////////////////////////

    public NameValueParser(string textualFields, string fieldNameWhichEndsParsing) {
      ParseFields(textualFields, fieldNameWhichEndsParsing);
    }


    // Fields ///////////////////////////////////////////////////////////////

    private NameValueFields Fields = new NameValueFields();


    // Methods //////////////////////////////////////////////////////////////

    private void ParseFields(string textualFields, string fieldNameWhichEndsParsing) {
      if (TextUtils.NoContent(textualFields)) {
        return;
      }

      bool valid = true;
      int textPos = 0;
      int textLength = textualFields.Length;
      // Example: "port=80; debug=yes\nend=1; x=2" with end name "end" stores port and debug, stops
      // at end, and never reads x.
      while (valid && (textPos >= 0) && (textPos < textLength)) {
        // Find the first eligible name/value pair
        int findPos = textualFields.IndexOf(NameValueSeparator, textPos);
        // Stops when no '=' remains, or when the next '=' is more than NameSizeMax characters past
        // the field start.
        if ((findPos < 0) || ((findPos - textPos) > NameSizeMax)) {
          valid = false;
          break;
        }

        // Searched from the field start, so a ';' inside a value ends the field there, and the
        // rest is parsed as the next field.
        int findEndPos = textualFields.IndexOfAny(FieldsSeparators, textPos);
        if (findEndPos < 0) {
          findEndPos = textLength;
        }

        string textualField = textualFields.Substring(textPos, findEndPos - textPos);

        // A false result ends the loop.
        valid = ParseField(textualField, fieldNameWhichEndsParsing);

        textPos = findEndPos + 1;
      }
    }


    private bool ParseField(string textualField, string fieldNameWhichEndsParsing) {
      if (TextUtils.NoContent(textualField)) {
        return true;
      }

      int separatorFindPos = textualField.IndexOf(NameValueSeparator);
      // A field with no '=', such as plain text between separators, returns false and stops the
      // whole parse.
      if ((separatorFindPos < 0) || (separatorFindPos > NameSizeMax)) {
        return false;
      }

      string name = textualField.Substring(0, separatorFindPos).Trim().ToLowerInvariant();

      // Empty or repeated names are skipped and parsing continues, so the first occurrence of a
      // name wins.
      if (TextUtils.NoContent(name) || Fields.ContainsKey(name)) {
        return true;
      }

      // The end marker is compared with the lower-cased name and stops parsing before it is
      // stored.
      if (TextUtils.Equals(name, fieldNameWhichEndsParsing)) {
        return false;
      }

      // The value starts after the first '=', so "k=a=b" stores the value "a=b".
      string value = textualField.Substring(separatorFindPos + NameValueSeparator.Length).Trim();
      
      Fields.Add(new NameValueField(name, value), true);
      return true;
    }


    // This method doesn't validate the field, since it will be validated when trying to read its value
    public bool HasField(string fieldName) {
      ValidationUtils.TextHasContent(fieldName, "fieldName");

      // The field table returns null for an absent name.
      bool hasField = Fields[fieldName.ToLowerInvariant()] != null;
      return hasField;
    }


    // This method doesn't validate the field, since it will be validated when trying to read its value
    public string GetTextValue(string fieldName, string valueDef) {
      ValidationUtils.TextHasContent(fieldName, "fieldName");

      NameValueField field = Fields[fieldName.ToLowerInvariant()];

      if (field == null) {
        return valueDef;
      }

      return field.Value;
    }


    /// <summary>
    /// An absent field returns valueDef without a range check; a present one must parse as an
    /// integer and lie within the inclusive bounds.
    /// </summary>
    public int GetIntegerValue(string fieldName, int valueMin, int valueMax, int valueDef) {
      if (!HasField(fieldName)) {
        return valueDef;
      }

      string textValue = GetTextValue(fieldName, null);

      int value;
      if (!Int32.TryParse(textValue, out value)) {
        throw new ValidationException(string.Format("The field \"{0}\" has a value \"{1}\" which doesn't contain a valid integer.", fieldName, textValue));
      }

      if ((value < valueMin) || (value > valueMax)) {
        throw new ValidationException(string.Format("The field \"{0}\" has an integer value \"{1}\" which is outside the required bounds [{2}...{3}].", fieldName, textValue, valueMin, valueMax));
      }

      return value;
    }


    public bool GetBooleanValue(string fieldName, bool valueDef) {
      if (!HasField(fieldName)) {
        return valueDef;
      }

      string textValue = GetTextValue(fieldName, null);
      
      // Matched without regard to case against the two word lists; any other text, including an
      // empty value, throws.
      textValue = textValue.ToLowerInvariant();

      if (BooleanTrueValues.Contains(textValue)) {
        return true;
      }

      if (BooleanFalseValues.Contains(textValue)) {
        return false;
      }

      throw new ValidationException(string.Format("The field \"{0}\" has a value \"{1}\" which doesn't contain a valid boolean.", fieldName, textValue));
    }


  }

}
