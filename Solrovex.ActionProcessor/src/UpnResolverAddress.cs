using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    ///     Contains the address information for an Upn resolver.
    /// </summary>
    public class UpnResolverAddress
        : IDocument
    {
        //
        // Construction
        //

        /// <summary>
        ///     Deserialization constructor.
        /// </summary>
        protected UpnResolverAddress() { }


        /// <summary>
        ///     Creates the object.
        /// </summary>
        /// <param name="name"> The address name. </param>
        /// <param name="url"> The url name. </param>
        /// <param name="processingPort"> The processing port. </param>
        public UpnResolverAddress(string name, string url, ushort processingPort)
        {
            // Each setter validates its value, so a blank name or URL, or a zero port, throws
            // here.
            Name = name;
            Url = url;
            ProcessingPort = processingPort;
        }

        /// <summary>
        ///     Gets the address name.
        /// </summary>
        [Serialize]
        public string Name
        {
            get { return _Name; }
            protected set
            {
                ValidationUtils.TextHasContent(value, nameof(Name));

                _Name = value;
            }
        }
        private string _Name;
        
        /// <summary>
        ///     Gets the URL name.
        /// </summary>
        [Serialize]
        public string Url
        {
            get { return _Url; }
            protected set
            {
                ValidationUtils.TextHasContent(value, nameof(Url));

                _Url = value;
            }
        }
        private string _Url;

        /// <summary>
        ///     Gets the upn resolver processing port.
        /// </summary>
        [Serialize]
        public ushort ProcessingPort
        {
            get { return _ProcessingPort; }
            protected set
            {
                // Port 0 is rejected; the upper bound is the full ushort range, 65535.
                ValidationUtils.Integer(value, 1, ushort.MaxValue, nameof(ProcessingPort));

                _ProcessingPort = value;
            }
        }
        private ushort _ProcessingPort;
    }
}
