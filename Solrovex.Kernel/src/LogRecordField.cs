/*
 * Holds one named value of a log record, together with whether it is shown to the user and its
 * priority. Value accepts any object, and no property is validated. All four properties are set by
 * the public constructor, with setters open only to derived types. None of them carries the
 * serialization attribute.
 */
using Solrovex.Kernel.Serialization;
using SD = Solrovex.Kernel.Serialization.SerializeAttribute;

namespace Solrovex.Kernel {
  /*****************************************************************************
   * Class: LogRecordField
   * Role:
   *   
   * Notes:
   *   
   ****************************************************************************/
  public class LogRecordField {

    // Constructors /////////////////////////////////////////////////////////

    protected LogRecordField() {}


    /// <summary>
    /// Stores the arguments as given; a null name or value is accepted.
    /// </summary>
    public LogRecordField(string name, object value, bool showToUser, LogRecordFieldPriorities priority) {
      Name = name;
      Value = value;
      ShowToUser = showToUser;
      Priority = priority;
    }


    // Properties ///////////////////////////////////////////////////////////

    private string _Name;
    public string Name {
      get {
        return _Name;
      }
      protected set {
        _Name = value;
      }
    }


    private object _Value;
    public object Value {
      get {
        return _Value;
      }
      protected set {
        _Value = value;
      }
    }


    private bool _ShowToUser;
    public bool ShowToUser {
      get {
        return _ShowToUser;
      }
      protected set {
        _ShowToUser = value;
      }
    }


    private LogRecordFieldPriorities _Priority;
    public LogRecordFieldPriorities Priority {
      get {
        return _Priority;
      }
      protected set {
        _Priority = value;
      }
    }


  }

}
