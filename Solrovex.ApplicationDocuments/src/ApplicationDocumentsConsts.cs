using System;

namespace Solrovex.ApplicationDocuments
{
    /// <summary>
    /// <para>Specifies constants defined for <see cref="ApplicationDocuments"/>.</para>
    /// </summary>
    public static class ApplicationDocumentsConsts
    {
        /// <summary>
        /// <para>Represents the template used to create a string with percentage-based progress  
        /// indication.</para>
        /// </summary>
        public const String AttachedFilesTransferringStateTemplate = "{0:0.000}%";

        /// <summary>
        /// <para>Represents the template used to create a string indicating that the attached files have  
        /// been transferred.</para>
        /// </summary>
        public const String AttachedFilesTransferredStateTemplate = "{0} \u221A";
    }
}
