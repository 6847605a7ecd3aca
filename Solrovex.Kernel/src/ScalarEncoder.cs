/*
 * Converts single scalar values (numbers, char, bool, string, byte arrays, Locator, DateTime,
 * TimeSpan and enums) to and from byte buffers and to and from text. ValueToBuffer pairs with
 * ValueFromBuffer, and ValueToText pairs with ValueFromText. Each decoder dispatches on the
 * content type the caller supplies, so the caller must keep that type with the bytes or text. When
 * the declared target type cannot hold the content type, the decoders apply a fixed set of
 * conversions, such as integer to double or text to enum, and throw ValidationException for any
 * other pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Solrovex.Kernel
{
    /// <summary>
    /// Encodes primitive value types into a stream of bytes, and decodes a stream of bytes into primitive value types.
    /// </summary>
    public static class ScalarEncoder
    {
        /// <summary>
        ///     The format string representing "round-trippable", which has no time zone and can be parsed back to the same value.
        /// </summary>
        /// <seealso href="https://docs.microsoft.com/en-us/dotnet/standard/base-types/standard-date-and-time-format-strings"/>
        public const string ScalarEncoderTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK";
        /// <summary>
        /// Writes the day count without padding, then T, then two-digit hours, minutes and seconds,
        /// then seven fractional digits; 1 day 2 h 3 min 4.5 s gives 1T02:03:04.5000000. The format
        /// has no sign, so ValueToText and ValueFromText handle negatives themselves.
        /// </summary>
        public const string ScalarEncoderTimeSpanFormat = "d'T'hh':'mm':'ss'.'fffffff";

        #region Encoding

        /// <summary>
        /// Lists 15 types. Unlike IsScalar, it leaves out Locator and enums. A fresh list is built
        /// on each call, so callers may change it.
        /// </summary>
        public static List<Type> GetBasicScalarTypes()
        {
            return new List<Type>()
                {
                    typeof(byte[]),
                    typeof(string),
                    typeof(char),
                    typeof(sbyte),
                    typeof(byte),
                    typeof(short),
                    typeof(ushort),
                    typeof(int),
                    typeof(uint),
                    typeof(long),
                    typeof(ulong),
                    typeof(double),
                    typeof(DateTime),
                    typeof(TimeSpan),
                    typeof(Boolean),
                };
        }

        /// <summary>
        /// Compares exact types, so int?, float or decimal give false, while every enum type gives
        /// true. A null type fails validation.
        /// </summary>
        public static bool IsScalar(Type type)
        {
            ValidationUtils.ObjectHasContent(type, "type");

            if (type == typeof(byte[])) return true;

            if (type == typeof(Locator)) return true;

            if (type == typeof(string)) return true;
            if (type == typeof(char)) return true;
            if (type == typeof(sbyte)) return true;
            if (type == typeof(byte)) return true;
            if (type == typeof(short)) return true;
            if (type == typeof(ushort)) return true;
            if (type == typeof(int)) return true;
            if (type == typeof(uint)) return true;
            if (type == typeof(long)) return true;
            if (type == typeof(ulong)) return true;
            if (type == typeof(double)) return true;
            if (type == typeof(DateTime)) return true;
            if (type == typeof(TimeSpan)) return true;
            if (type == typeof(Boolean)) return true;

            if (type.IsEnum) return true;

            return false;
        }

        /// <summary>
        /// Tests the runtime type of the value, so a boxed enum or a Locator counts. A null value
        /// is rejected by validation rather than reported as non-scalar.
        /// </summary>
        public static bool IsScalar(object data)
        {
            ValidationUtils.ObjectHasContent(data, "data");

            return IsScalar(data.GetType());
        }

        #endregion // #region Encoding

        #region Serialization

        /// <summary>
        /// Produces the raw bytes of one value by its runtime type. Fixed-width types come from
        /// BitConverter in machine byte order. Strings and enums go through the given TextEncoding,
        /// which must then be non-null, with addPreamble passed on to it.
        /// </summary>
        public static byte[] ValueToBuffer(object data, TextEncoding textEncoding, bool addPreamble)
        {
            ValidationUtils.ObjectHasContent(data, "data");

            Type type = data.GetType();

            // Returns the caller's array itself, not a copy, so later changes to that array show
            // up in the result.
            if (type == typeof(byte[])) { return (byte[]) data; }

            if (type == typeof(Locator)) { return ((Locator)data).Value; }

            if (type == typeof(string)) { ValidationUtils.ObjectHasContent(textEncoding, "textEncoding"); return textEncoding.TextToArray((string)data, addPreamble); }
            // Takes two bytes, the UTF-16 code unit in machine byte order.
            if (type == typeof(char)) { return BitConverter.GetBytes((char)data); }
            // NOTE (BitConverter small endian): SByte not compliant with BitConverter. "The bit representation of a signed byte includes an extra bit representing the sign. Because of this, you cannot use the BitConverter class..."
            if (type == typeof(sbyte)) { return BitConverter.GetBytes((short)(sbyte)data); }
            // NOTE (BitConverter small endian).
            if (type == typeof(byte)) { return BitConverter.GetBytes((short)(byte)data); }
            if (type == typeof(short)) { return BitConverter.GetBytes((short)data); }
            if (type == typeof(ushort)) { return BitConverter.GetBytes((ushort)data); }
            if (type == typeof(int)) { return BitConverter.GetBytes((int)data); }
            if (type == typeof(uint)) { return BitConverter.GetBytes((uint)data); }
            if (type == typeof(long)) { return BitConverter.GetBytes((long)data); }
            if (type == typeof(ulong)) { return BitConverter.GetBytes((ulong)data); }
            if (type == typeof(double)) { return BitConverter.GetBytes((double)data); }
            // ToBinary packs the Kind together with the time into one Int64, so FromBinary in
            // ValueFromBuffer gets the Kind back as well.
            if (type == typeof(DateTime)) { return BitConverter.GetBytes(((DateTime)data).ToBinary()); }
            // Stores the signed tick count in 8 bytes, so negative spans round-trip unchanged.
            if (type == typeof(TimeSpan)) { return BitConverter.GetBytes(((TimeSpan)data).Ticks); }
            // NOTE (BitConverter small endian).
            if (type == typeof(Boolean)) { return BitConverter.GetBytes((bool)data); }

            // Enums are stored as their name text, not their number, so decoding depends on the
            // member names. A value with no named member is written as its number in text, and
            // flag combinations become comma-separated names.
            if (type.IsEnum) { ValidationUtils.ObjectHasContent(textEncoding, "textEncoding"); return textEncoding.TextToArray(((Enum)data).ToString(), addPreamble); }

            // Reached for unsupported types such as float or decimal.
            throw new ValidationException(String.Format("The type \"{0}\" of the scalar to get as buffer is invalid.", type.FullName));
        }

        /// <summary>
        /// Extracts one scalar object from the stream of bytes, starting where the current position is. The value is converted in its original type. The stream position is moved to the buffer after the read buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="contentType">The actual content type of the value contained in the buffer.</param>
        /// <param name="declaredType">The declared type which might be different from the content type, usually an interface or a polymorphic base type.</param>
        /// <param name="enumFallbackValue">The enum fallback value when the value held by the buffer is not defined by the enum declared type.</param>
        /// <returns></returns>
        public static object ValueFromBuffer(byte[] buffer, Type contentType, Type declaredType, object enumFallbackValue)
        {
            // For fixed-width types the buffer must hold at least the type's width from offset 0,
            // for example 8 bytes for long. A shorter buffer makes BitConverter or the buffer[0]
            // read throw, and bytes past that width are ignored.
            ValidationUtils.ObjectHasContent(buffer, "buffer");
            ValidationUtils.ObjectHasContent(contentType, "contentType");
            ValidationUtils.ObjectHasContent(declaredType, "declaredType");

            // Assignability is checked first, so content of the declared type, or any content
            // declared as object, skips the conversions and is decoded by contentType below. Int
            // content with a declared type of object returns a boxed int.
            if (declaredType.IsAssignableFrom(contentType) == false)
            {
                // Text holding an enum name is parsed into the declared enum, ignoring case.
                // Without a fallback, an unknown name makes Enum.Parse throw. With a fallback, any
                // name that Enum.IsDefined does not find returns the fallback.
                if (contentType == typeof(string) && declaredType.IsEnum)
                {
                    string enumAsText = TextEncoding.ArrayToText(buffer);
                    if (enumFallbackValue == null)
                    {
                        return Enum.Parse(declaredType, enumAsText, true);
                    }
                    else if (Enum.IsDefined(declaredType, enumAsText))
                    {
                        return Enum.Parse(declaredType, enumAsText, true);
                    }
                    else
                    {
                        return enumFallbackValue;
                    }
                }
                else if (contentType == typeof(bool) && declaredType.IsEnum)
                {
                    // The bool in the first byte becomes the text True or False and is parsed as a
                    // member name of the declared enum, so the enum must define such a member or
                    // Enum.Parse throws.
                    bool enumAsBoolAsText = BitConverter.ToBoolean(buffer, 0);

                    return Enum.Parse(declaredType, enumAsBoolAsText.ToString(), true);
                }
                else if (contentType == typeof(sbyte) && declaredType == typeof(double))
                {
                    // Integer content bound for a double is read at its own width and then cast.
                    // Int 7, stored as 07 00 00 00 on a little-endian machine, returns 7.0. Long
                    // or ulong values beyond 2^53 may lose precision.
                    return (double)((sbyte)buffer[0]);
                }
                else if (contentType == typeof(byte) && declaredType == typeof(double))
                {
                    return (double)(buffer[0]);
                }
                else if (contentType == typeof(short) && declaredType == typeof(double))
                {
                    return (double)(BitConverter.ToInt16(buffer, 0));
                }
                else if (contentType == typeof(ushort) && declaredType == typeof(double))
                {
                    return (double)(BitConverter.ToUInt16(buffer, 0));
                }
                else if (contentType == typeof(int) && declaredType == typeof(double))
                {
                    return (double)(BitConverter.ToInt32(buffer, 0));
                }
                else if (contentType == typeof(uint) && declaredType == typeof(double))
                {
                    return (double)(BitConverter.ToUInt32(buffer, 0));
                }
                else if (contentType == typeof(long) && declaredType == typeof(double))
                {
                    return (double)(BitConverter.ToInt64(buffer, 0));
                }
                else if (contentType == typeof(ulong) && declaredType == typeof(double))
                {
                    return (double)(BitConverter.ToUInt64(buffer, 0));
                }
                else if (contentType.IsEnum && declaredType == typeof(string))
                {
                    // An enum stored as its name is handed to a string target as that text.
                    return TextEncoding.ArrayToText(buffer);
                }
                else
                {
                    throw new ValidationException(
                        String.Format("The content type \"{0}\" of the binary value is different than the declared type \"{1}\" of the property to which the converted value is to be assigned. This scalar type conversion is not implemented.", contentType.FullName, declaredType.FullName)); // This should not occur unless a property declared as a base class receives content of a non-compliant class.
                }
            }

            // From here the content and declared types agree, so decoding follows contentType
            // alone.
            if (contentType == typeof(byte[])) return buffer;

            // Rebuilds the Locator from the raw bytes, the reverse of ValueToBuffer returning
            // Locator.Value.
            if (contentType == typeof(Locator)) return new Locator(buffer);

            if (contentType == typeof(string)) { return TextEncoding.ArrayToText(buffer); }
            if (contentType == typeof(char)) return BitConverter.ToChar(buffer, 0);
            // NOTE (BitConverter small endian): SByte not compliant with BitConverter. "The bit representation of a signed byte includes an extra bit representing the sign. Because of this, you cannot use the BitConverter class..."
            if (contentType == typeof(sbyte)) return (SByte)buffer[0];
            // Both sbyte above and byte here read only buffer[0], although ValueToBuffer writes
            // them as two-byte shorts. On a little-endian machine the low byte comes first. So
            // sbyte -1, written FF FF, reads back as 0xFF cast to -1, and byte 200, written C8 00,
            // reads back as 200.
            if (contentType == typeof(byte)) return (Byte)buffer[0];
            if (contentType == typeof(short)) return BitConverter.ToInt16(buffer, 0);
            if (contentType == typeof(ushort)) return BitConverter.ToUInt16(buffer, 0);
            if (contentType == typeof(int)) return BitConverter.ToInt32(buffer, 0);
            if (contentType == typeof(uint)) return BitConverter.ToUInt32(buffer, 0);
            if (contentType == typeof(long)) return BitConverter.ToInt64(buffer, 0);
            if (contentType == typeof(ulong)) return BitConverter.ToUInt64(buffer, 0);
            if (contentType == typeof(double)) return BitConverter.ToDouble(buffer, 0);
            if (contentType == typeof(DateTime)) return DateTime.FromBinary(BitConverter.ToInt64(buffer, 0));
            if (contentType == typeof(TimeSpan)) return TimeSpan.FromTicks(BitConverter.ToInt64(buffer, 0));
            // NOTE (BitConverter small endian).
            if (contentType == typeof(Boolean)) return BitConverter.ToBoolean(buffer, 0);

            // Works like the string-to-enum branch above but parses into contentType itself.
            if (contentType.IsEnum)
            {
                string enumAsText = TextEncoding.ArrayToText(buffer);

                if (enumFallbackValue == null)
                {
                    return Enum.Parse(contentType, enumAsText, true);
                }
                else if (Enum.IsDefined(contentType, enumAsText))
                {
                    return Enum.Parse(contentType, enumAsText, true);
                }
                else
                {
                    return enumFallbackValue;
                }
            }

            throw new ValidationException(String.Format("The type \"{0}\" of the scalar to extract from the buffer is invalid.", contentType.FullName));
        }

        /// <summary>
        /// Extracts one scalar object from the stream of bytes, starting where the current position is. The value is converted in its original type. The stream position is moved to the buffer after the read buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public static object ValueFromBuffer(byte[] buffer, Type contentType)
        {
            // Uses the content type as the declared type, so no cross-type conversion applies. No
            // fallback is passed, so an unknown enum name throws.
            return ValueFromBuffer(buffer, contentType, contentType, null);
        }

        /// <summary>
        /// Turns one value into text by its runtime type. Byte arrays and Locators become Base64,
        /// double uses the invariant culture, and integers use their ToString.
        /// </summary>
        public static string ValueToText(object data)
        {
            ValidationUtils.ObjectHasContent(data, "data");

            Type type = data.GetType();

            if (type == typeof(byte[])) { return Convert.ToBase64String((byte[])data); }

            if (type == typeof(Locator)) { return Convert.ToBase64String(((Locator)data).Value); }

            if (type == typeof(string)) { return (string)data; }
            // A char is written as its numeric UTF-16 code, so 'A' gives 65; ValueFromText reads
            // it back with Convert.ToUInt16.
            if (type == typeof(char)) { return ((ushort)((char)data)).ToString(); }
            if (type == typeof(sbyte)) { return data.ToString(); }
            if (type == typeof(byte)) { return data.ToString(); }
            if (type == typeof(short)) { return data.ToString(); }
            if (type == typeof(ushort)) { return data.ToString(); }
            if (type == typeof(int)) { return data.ToString(); }
            if (type == typeof(uint)) { return data.ToString(); }
            if (type == typeof(long)) { return data.ToString(); }
            if (type == typeof(ulong)) { return data.ToString(); }

            // The invariant culture keeps the text parseable by ValueFromText whatever the
            // machine's culture, so 0.5 is written as 0.5 and not 0,5.
            if (type == typeof(double)) { return ((double)data).ToString(CultureInfo.InvariantCulture); }

            // The K specifier writes Z for UTC, the offset for local times and nothing for
            // unspecified ones. ParseExact with RoundtripKind restores the Kind from it.
            if (type == typeof(DateTime)) { return ((DateTime)data).ToString(ScalarEncoderTimeFormat); }
            // Custom TimeSpan formats drop the sign, so a leading minus is added here. Minus 90
            // minutes gives -0T01:30:00.0000000.
            if (type == typeof(TimeSpan)) { TimeSpan timeSpan = (TimeSpan)data; return (timeSpan < TimeSpan.Zero ? "-" : "") + timeSpan.ToString(ScalarEncoderTimeSpanFormat); }
            if (type == typeof(Boolean)) { return data.ToString(); }

            if (type.IsEnum) { return data.ToString(); }

            throw new ValidationException(string.Format("The type \"{0}\" of the scalar to get as text is invalid.", type.FullName));
        }

        /// <summary>
        /// Text counterpart of ValueFromBuffer, with the same conversions when the declared type
        /// cannot hold the content type. A null text is rejected.
        /// </summary>
        public static object ValueFromText(string text, Type contentType, Type declaredType, object enumFallbackValue)
        {
            ValidationUtils.ObjectHasContent(text, "text");
            ValidationUtils.ObjectHasContent(contentType, "contentType");
            ValidationUtils.ObjectHasContent(declaredType, "declaredType");

            if (declaredType.IsAssignableFrom(contentType) == false)
            {
                if (contentType == typeof(string) && declaredType.IsEnum)
                {
                    if (enumFallbackValue == null)
                    {
                        return Enum.Parse(declaredType, text, true);
                    }
                    else if (Enum.IsDefined(declaredType, text))
                    {
                        return Enum.Parse(declaredType, text, true);
                    }
                    else
                    {
                        return enumFallbackValue;
                    }
                }
                else if (contentType == typeof(bool) && declaredType.IsEnum)
                {
                    // Expects True or False, as ValueToText writes for a bool, naming a member of
                    // the declared enum.
                    return Enum.Parse(declaredType, text, true);
                }
                else if (contentType == typeof(sbyte) && declaredType == typeof(double))
                {
                    // Parses within the content type's own range first, so text outside it, such
                    // as 300 for sbyte, throws OverflowException before any widening.
                    return (double)Convert.ToSByte(text);
                }
                else if (contentType == typeof(byte) && declaredType == typeof(double))
                {
                    return (double)Convert.ToByte(text);
                }
                else if (contentType == typeof(short) && declaredType == typeof(double))
                {
                    return (double)Convert.ToInt16(text);
                }
                else if (contentType == typeof(ushort) && declaredType == typeof(double))
                {
                    return (double)Convert.ToUInt16(text);
                }
                else if (contentType == typeof(int) && declaredType == typeof(double))
                {
                    return (double)Convert.ToInt32(text);
                }
                else if (contentType == typeof(uint) && declaredType == typeof(double))
                {
                    return (double)Convert.ToUInt32(text);
                }
                else if (contentType == typeof(long) && declaredType == typeof(double))
                {
                    return (double)Convert.ToInt64(text);
                }
                else if (contentType == typeof(ulong) && declaredType == typeof(double))
                {
                    return (double)Convert.ToUInt64(text);
                }
                else if (contentType.IsEnum && declaredType == typeof(string))
                {
                    return text;
                }
                else
                {
                    throw new ValidationException(
                        String.Format("The content type \"{0}\" of the textual value is different than the declared type \"{1}\" of the property to which the converted value is to be assigned. This scalar type conversion is not implemented.", contentType.FullName, declaredType.FullName)); // This should not occur unless a property declared as a base class receives content of a non-compliant class.
                }
            }

            // Malformed Base64 makes Convert.FromBase64String throw FormatException.
            if (contentType == typeof(byte[])) return Convert.FromBase64String(text);

            if (contentType == typeof(Locator)) return new Locator(Convert.FromBase64String(text));

            if (contentType == typeof(string)) { return text; }
            // Reverses ValueToText's numeric char form: 65 becomes 'A'.
            if (contentType == typeof(char)) return (char)Convert.ToUInt16(text);
            if (contentType == typeof(sbyte)) return Convert.ToSByte(text);
            if (contentType == typeof(byte)) return Convert.ToByte(text);
            if (contentType == typeof(short)) return Convert.ToInt16(text);
            if (contentType == typeof(ushort)) return Convert.ToUInt16(text);
            if (contentType == typeof(int)) return Convert.ToInt32(text);
            if (contentType == typeof(uint)) return Convert.ToUInt32(text);
            if (contentType == typeof(long)) return Convert.ToInt64(text);
            if (contentType == typeof(ulong)) return Convert.ToUInt64(text);

            if (contentType == typeof(double)) return Convert.ToDouble(text, CultureInfo.InvariantCulture);

            // Requires exactly the ScalarEncoderTimeFormat layout; text in any other layout throws
            // FormatException.
            if (contentType == typeof(DateTime)) return DateTime.ParseExact(text, ScalarEncoderTimeFormat, null, System.Globalization.DateTimeStyles.RoundtripKind);

            // The minus is stripped because the format has no sign, and AssumeNegative then
            // negates the parsed span, so -0T01:30:00.0000000 returns minus 90 minutes. This case
            // must come before the unsigned one below.
            if (contentType == typeof(TimeSpan) && text.StartsWith("-", StringComparison.Ordinal)) return TimeSpan.ParseExact(text.Substring(1), ScalarEncoderTimeSpanFormat, null, TimeSpanStyles.AssumeNegative);
            if (contentType == typeof(TimeSpan)) return TimeSpan.ParseExact(text, ScalarEncoderTimeSpanFormat, null);

            // Returns true only when TextUtils.Equals matches the text to True. Any other text,
            // well-formed or not, yields false rather than throwing.
            if (contentType == typeof(Boolean)) return TextUtils.Equals(text, true.ToString());

            if (contentType.IsEnum)
            {
                if (enumFallbackValue == null)
                {
                    return Enum.Parse(contentType, text, true);
                }
                else if (Enum.IsDefined(contentType, text))
                {
                    return Enum.Parse(contentType, text, true);
                }
                else
                {
                    return enumFallbackValue;
                }
            }

            throw new ValidationException(String.Format("The type \"{0}\" of the scalar to extract from the text is invalid.", contentType.FullName));
        }
        #endregion // #region Serialization
    }
}
