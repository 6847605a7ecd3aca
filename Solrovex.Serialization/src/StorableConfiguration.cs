using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Serialization {

    /// <summary>
    /// Base class for configuration classes that are persisted to disk as text files.
    /// </summary>
    public abstract class StorableConfiguration: NotifyPropertyChanged, IDocument {

        /// <summary>
        /// Set only by the file-name constructor or by Load; Save rejects an instance without it.
        /// </summary>
        private string FileName;

        /// <summary>
        /// Initializes the instance with the default property values.
        /// </summary>
        public StorableConfiguration() {
        }

        /// <summary>
        /// Initializes the instance.
        /// </summary>
        /// <param name="fileName">The name of the file to use to (de)serialize the configuration.</param>
        /// <exception cref="ValidationException">Thrown in case of invalid data.</exception>
        public StorableConfiguration(string fileName) {

            ValidationUtils.TextHasContent(fileName, nameof(fileName));

            this.FileName = fileName;
        }

        /// <summary>
        /// Loads the configuration from file.
        /// </summary>
        /// <param name="fileName">The name of the file to use to (de)serialize the configuration.
        /// If this file doesn't exist then the default configuration in this instance is used.</param>
        /// <param name="configurationType">The type of the configuration.</param>
        /// <param name="deserializer">Returns the deserializer used.</param>
        /// <returns>Returns the configuration instance with data from the file.</returns>
        /// <exception cref="ValidationException">Thrown in case of invalid configuration data in the file.</exception>
        public static StorableConfiguration Load(string fileName, Type configurationType, out IDeserializer deserializer) {

            ValidationUtils.TextHasContent(fileName, nameof(fileName));
            ValidationUtils.ObjectHasContent(configurationType, nameof(configurationType));

            StorableConfiguration newConfiguration;
            try {
                byte[] buffer = FileUtils.Read(fileName, false);

                // A missing or empty file gives a fresh instance built with its defaults instead
                // of an error.
                if (BufferUtils.HasContent(buffer)) {
                    // The cast yields null if the file holds a document of another type, and
                    // setting FileName below then throws, which becomes the load failure.
                    newConfiguration = SerializationUtils.LoadFromBuffer(buffer, configurationType, out deserializer) as StorableConfiguration;
                }
                else {
                    // The flag allows a non-public parameterless constructor, matching what the
                    // deserializer accepts.
                    newConfiguration = (StorableConfiguration)Activator.CreateInstance(configurationType, true);
                    deserializer     = null;
                }

                newConfiguration.FileName = fileName;
            }
            catch (Exception error) {
                // Abort exceptions are rethrown unchanged so cancellation isn't reported as a bad
                // configuration; every other failure is wrapped with the file name.
                if (ExceptionUtils.IsAbort(error)) {
                    throw ExceptionUtils.PreserveStackTrace(error);
                }
                throw new ValidationException(string.Format("Failed to load the configuration from file \"{0}\".", fileName), error);
            }

            return newConfiguration;
        }

        /// <summary>
        /// Saves the configuration to file.
        /// </summary>
        /// <param name="serializer">The serializer to use when saving the configuration to file.</param>
        /// <exception cref="ValidationException">Thrown in case of invalid data.</exception>
        public void Save(ISerializer serializer) {

            ValidationUtils.ObjectHasContent(serializer, nameof(serializer));
            ValidationUtils.TextHasContent(FileName, nameof(FileName));

            try {
                // The root name is null, so the serializer picks its own name for the root node.
                serializer.SaveToFile(this, null, FileName);
            }
            catch (Exception error) {
                // As in Load, aborts pass through unchanged and all other errors are wrapped with
                // the file name.
                if (ExceptionUtils.IsAbort(error)) {
                    throw ExceptionUtils.PreserveStackTrace(error);
                }
                throw new ValidationException(string.Format("Failed to save the configuration to file \"{0}\".", FileName), error);
            }
        }
    }
}
