namespace Solrovex.ActionClient
{
    using System.Reflection;
    using Solrovex.Kernel;
    using Solrovex.Kernel.Cloning;
    using Solrovex.Kernel.Serialization;

    /// <summary>Details about a method on an <see cref="IActionClient">action client</see> which processes an <see cref="ActionProcessor.ActionResponse">action response</see>.</summary>
    public class ProcessResponseMethodInfo : IUnclonable, IUnserializable
    {
        /// <summary>
        /// These fields stay null only when the protected constructor is used; the public
        /// constructor routes every value through the validating setters.
        /// </summary>
        private string _ResponseTypeName = null!;
        private string _ClientTypeName = null!;
        /// <summary>
        /// Marked unclonable so cloning does not try to copy the reflected method.
        /// </summary>
        [Unclonable]
        private MethodInfo _MethodInfo = null!;

        /// <summary>Initializes a new instance of the <see cref="ProcessResponseMethodInfo"/> class.</summary> 
        protected ProcessResponseMethodInfo() { }

        /// <summary>Initializes a new instance of the <see cref="ProcessResponseMethodInfo"/> class.</summary> 
        public ProcessResponseMethodInfo(string responseTypeName, string clientTypeName, MethodInfo methodInfo)
        {
            // Each assignment goes through its setter, so an empty type name or a null method info
            // throws during construction.
            ResponseTypeName = responseTypeName;
            ClientTypeName = clientTypeName;
            MethodInfo = methodInfo;
        }

        /// <summary>Gets the fully-qualified portable type name of the <see cref="ActionProcessor.ActionResponse">action response</see> for which <see cref="MethodInfo"/> handles.</summary> 
        public string ResponseTypeName
        {
            get => _ResponseTypeName;

            protected set
            {
                // Rejects null or empty names, since the name is used as the lookup key in
                // ProcessResponseMethodInfos.
                ValidationUtils.TextHasContent(value, "ResponseTypeName");
                _ResponseTypeName = value;
            }
        }

        /// <summary>Gets the fully-qualified portable type name of the <see cref="IActionClient">action client</see> for which <see cref="MethodInfo"/> applies.</summary> 
        public string ClientTypeName
        {
            get => _ClientTypeName;

            protected set
            {
                ValidationUtils.TextHasContent(value, "ClientTypeName");
                _ClientTypeName = value;
            }
        }

        /// <summary>Gets the <see cref="MethodInfo"/> in question.</summary> 
        public MethodInfo MethodInfo
        {
            get => _MethodInfo;

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "MethodInfo");
                _MethodInfo = value;
            }
        }
    }
}
