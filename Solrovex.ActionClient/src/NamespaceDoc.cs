namespace Solrovex.ActionClient
{
    /// <summary>Contains the action client types, which update action requests and process action responses, together with their contexts, recipient access states and UPN resolution locking.</summary> 
    internal class NamespaceDoc { }
}
