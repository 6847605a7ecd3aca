/*
 * Appends indented XML text to a caller's StringBuilder: the prolog on construction, then one
 * tab-indented line per start tag, end tag or scalar element. Each start must be paired with an
 * EndNode of the same name, and an element with attributes is opened with StartNodeWithAttr, given
 * attributes with WriteAttribute, and closed with CloseStartNodeWithAttr before any child.
 */
using System;
using System.Text;
using Solrovex.Kernel;

namespace Solrovex.XmlSerialization
{
  public class XmlSerializerWriter: IXmlSerializerWriter
  {
    private StringBuilder OutputBuilder;
    private int _IndentLevel;

    public const char LevelIndentChar = '\t';
    public const string LineSeparatorText = "\n";
    public const string PrologTemplate = "<?xml version=\"1.0\"?>";

    public XmlSerializerWriter(StringBuilder builder)
    {
      ValidationUtils.ObjectHasContent(builder, nameof(builder));
      OutputBuilder = builder;
      StartDocument();
    }

    /// <summary>
    /// ValidationUtils.Integer rejects a negative level, so an EndNode without a matching start
    /// fails instead of writing.
    /// </summary>
    private int IndentLevel
    {
      get { return _IndentLevel; }
      set
      {
        ValidationUtils.Integer(value, 0, Int32.MaxValue, nameof(IndentLevel));
        _IndentLevel = value;
      }
    }

    /// <summary>
    /// Level 2 gives a newline followed by two tabs; every tag, including the first after the
    /// prolog, starts on its own line.
    /// </summary>
    private string GetLineBeginning()
    {
      return "\n" + new string(LevelIndentChar, IndentLevel);
    }

    private void StartDocument()
    {
      IndentLevel = 0;
      OutputBuilder.AppendFormat(PrologTemplate);
    }

    public void EndDocument()
    {
      // Empty.
    }

    public void StartNodeNoAttr(string nodeName)
    {
      OutputBuilder.Append(GetLineBeginning());
      OutputBuilder.Append("<" + nodeName + ">");

      checked { IndentLevel++; }
    }

    public void StartNodeWithAttr(string nodeName)
    {
      OutputBuilder.Append(GetLineBeginning());
      OutputBuilder.Append("<" + nodeName);

      checked { IndentLevel++; }
    }

    public void CloseStartNodeWithAttr()
    {
      OutputBuilder.Append(">");
    }

    public void EndNode(string nodeName)
    {
      // Decrementing before writing puts the closing tag at its opening tag's indentation.
      checked { IndentLevel--; }

      OutputBuilder.Append(GetLineBeginning());
      OutputBuilder.Append("</" + nodeName + ">");
    }

    /// <summary>
    /// Writes a whole element on one line without changing the indent; empty value text leaves no
    /// text node, which ReadScalar reads back as empty.
    /// </summary>
    public void WriteScalar(string nodeName, string contentTypeName, object value)
    {
      string valueText = ScalarEncoder.ValueToText(value);

      OutputBuilder.Append(GetLineBeginning());
      OutputBuilder.Append("<" + nodeName + " " + XmlSerializationConsts.ContentTypeNameAttributeName + "=\"" + contentTypeName + "\"" + ">");
      OutputBuilder.Append(valueText.EscapeXml());
      OutputBuilder.Append("</" + nodeName + ">");
    }

    public void WriteAttribute(string attrName, string value)
    {
      OutputBuilder.Append(" " + attrName + "=\"" + value.EscapeXml() + "\"");
    }
  }
}
