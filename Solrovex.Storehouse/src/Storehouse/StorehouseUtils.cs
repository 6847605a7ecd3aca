using System;
using System.Linq;
using System.Reflection;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Kernel;
using Solrovex.Serialization;
using Solrovex.Cloning;

namespace Solrovex.Storehouse
{
    /// <summary>
    /// Static methods
    /// </summary>
    public static partial class StorehouseUtils
    {
        /// <summary>
        /// Returns the storehouse realms of a given <paramref name="storehouseRealmsType"/> as an array 
        /// by getting all of its public, static, constant fields and their values
        /// </summary>
        /// <param name="storehouseRealmsType">The type of the static class that defines the storehouse realms, whose 
        /// fields must be public consts, not readonly</param>
        public static Strings GetStorehouseRealms(Type storehouseRealmsType)
        {
            ValidationUtils.ObjectHasContent(storehouseRealmsType, "storehouseRealmsType");

            // Only classes are accepted, so constants can be read from a static realms class.
            if (!storehouseRealmsType.IsClass)
            {
                throw new ValidationException(
                    string.Format("Storehouse realms can be extracted only from a class, not from \"{0}\".", storehouseRealmsType.FullName));
            }

            Strings storehouseRealms = new Strings();
            FieldInfo[] fields = storehouseRealmsType.GetFields(BindingFlags.Public | BindingFlags.Static);

            if (fields.NoContent())
            {
                return storehouseRealms;
            }

            foreach (FieldInfo field in fields)
            {
                // Only const fields are taken; static readonly fields are skipped because they
                // have no raw constant value.
                if (field.IsLiteral &&
                    !field.IsInitOnly)
                {
                    // A const of another type gives null here and is still added.
                    string storehouseRealm = field.GetRawConstantValue() as string;
                    storehouseRealms.Add(storehouseRealm);
                }
            }

            return storehouseRealms;
        }

        /// <summary>
        /// See <see cref="GetStorehouseRealms(Type)"/>
        /// </summary>
        public static Strings GetStandardStorehouseRealms()
        {
            return GetStorehouseRealms(typeof(StorehouseRealms));
        }

        /// <summary>
        /// Obtains from <see cref="PortableTypes"/> a type with a given <paramref name="providerTypeName"/>
        /// and verifies that it implements <see cref="IStorehouseProvider"/>
        /// </summary>
        /// <param name="providerTypeName">The full name of the storehouse provider type</param>
        public static Type GetStorehouseProviderType(string providerTypeName)
        {
            Type result = PortableTypes.FindGlobal(providerTypeName);

            // An unknown type name gives null and fails here before the interface check.
            ValidationUtils.ObjectHasContent(result, "storehouseProviderType");

            if (!typeof(IStorehouseProvider).IsAssignableFrom(result))
            {
                throw new ValidationException(
                    string.Format("The storehouse provider type \"{0}\" doesn't implement interface \"{1}\".",
                    result.FullName, typeof(IStorehouseProvider).FullName));
            }

            return result;
        }

        /// <summary>
        /// Creates an <see cref="IStorehouseProvider"/> instance of a <paramref name="providerTypeName"/> without checking 
        /// an existing storehouse
        /// </summary>
        /// <param name="providerTypeName">See <see cref="GetStorehouseProviderType(string)"/></param>
        /// <param name="access">The storehouse access information</param>
        /// <param name="fileName">The storehouse file name</param>
        /// <param name="headerUserPassword">The storehouse header's user password</param>
        /// <param name="header">The storehouse header in case it doesn't exist inside the storehouse</param>
        /// <param name="serializer">The serializer to use in the created storehouse</param>
        public static IStorehouseProvider CreateStorehouseProvider(
            string              providerTypeName,
            IStorehouseAccess   access,
            string              fileName,
            string              headerUserPassword,
            StorehouseHeader    header,
            ISerializer         serializer)
        {
            LogManager lstart = LogManager.DebugStartMethod(MethodBase.GetCurrentMethod());

            try
            {
                // The provider is created through the constructor with the parameters access,
                // fileName, headerUserPassword, header and serializer, so each provider type must
                // have such a constructor.
                return Activator.CreateInstance(
                    GetStorehouseProviderType(providerTypeName), access, fileName, headerUserPassword, header, serializer) 
                    as IStorehouseProvider;
            }
            finally
            {
                LogManager.DebugEndMethod(lstart);
            }
        }

        /// <summary>
        /// Creates a new storehouse and opens it using <paramref name="storehouseProvider"/> and verifies some basic requirements
        /// </summary>
        /// <param name="storehouseProvider">An created <see cref="IStorehouseProvider"/></param>
        /// <param name="adminConnectionString">The database administrator connection string or null it 
        /// is not needed or when the storehouse already exists</param>
        /// <param name="entropy">The entropy to save; a clone of it is saved</param>
        /// <param name="configuration">The storehouse configuration to save</param>
        public static void CreateStorehouse(IStorehouseProvider storehouseProvider, string adminConnectionString, StorehouseEntropy entropy, StorehouseConfiguration configuration)
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, "storehouseProvider");
            ValidationUtils.ObjectHasContent(entropy, "entropy");
            ValidationUtils.ObjectHasContent(configuration, "configuration");

            LogManager lstart = LogManager.DebugStartMethod(MethodBase.GetCurrentMethod());

            try
            {
                // The store is created and opened, then the header is saved; StorehouseExists
                // needs the file and the configuration realm to be in place.
                storehouseProvider.CreateStorehouse(adminConnectionString);
                storehouseProvider.OpenStorehouse();
                // A header passed to the provider is written to the file here, so it can later be
                // loaded with the password.
                storehouseProvider.SaveHeader(storehouseProvider.Header, storehouseProvider.HeaderUserPassword);

                if (!storehouseProvider.StorehouseExists)
                {
                    throw new ValidationException("There storehouse is missing or is invalid.",
                        null, null,
                        new ExceptionDetail("Server storehouse name", storehouseProvider.ServerStorehouseName),
                        new ExceptionDetail("File name", storehouseProvider.FileName));
                }

                IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();

                try
                {
                    // A deep clone is stored so the caller's entropy object is not tied to this
                    // store.
                    StorehouseEntropy cloneEntropy = Cloner.Deep<StorehouseEntropy>(entropy);
                    transaction.AddEntropy(cloneEntropy);
                    transaction.AddConfiguration(configuration);
                    transaction.Commit();
                }
                catch (Exception exception)
                {
                    transaction.Rollback();

                    throw exception.PreserveStackTrace();
                }
            }
            finally
            {
                LogManager.DebugEndMethod(lstart);
            }
        }

        /// <summary>
        /// Creates an <see cref="IStorehouseProvider"/> in order to open an existing storehouse with a given <paramref name="providerTypeName"/> 
        /// given a <paramref name="fileName"/>, a <paramref name="headerUserPassword"/>, and a <paramref name="serializer"/>
        /// </summary>
        /// <param name="providerTypeName">See <see cref="GetStorehouseProviderType(string)"/></param>
        /// <param name="access">The storehouse access information</param>
        /// <param name="fileName">The storehouse file name</param>
        /// <param name="headerUserPassword">The storehouse header's user password</param>
        /// <param name="serializer">The serializer to use in the storehouse provider</param>
        public static IStorehouseProvider OpenStorehouse(string providerTypeName, IStorehouseAccess access, string fileName, string headerUserPassword, ISerializer serializer)
        {
            LogManager lstart = LogManager.DebugStartMethod(MethodBase.GetCurrentMethod());

            try
            {
                // The header is null, so it must come from the file; LoadHeader fails at once on a
                // wrong password instead of on first use.
                IStorehouseProvider result = Activator.CreateInstance(
                    GetStorehouseProviderType(providerTypeName), access, fileName, headerUserPassword, null, serializer) 
                    as IStorehouseProvider;

                result.OpenStorehouse();
                result.LoadHeader();
                return result;
            }
            finally
            {
                LogManager.DebugEndMethod(lstart);
            }
        }

        /// <summary>
        /// Updates the <see cref="StorehouseEntropy"/>
        /// </summary>
        public static void UpdateEntropy(IStorehouseProvider storehouseProvider)
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, "storehouseProvider");

            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();

            try
            {
                // An exclusive lock keeps concurrent updaters from losing each other's changes
                // between load and update.
                StorehouseEntropy entropy = transaction.LoadEntropy(SheafLocks.X);
                // The stored entropy is merged into the process pool and then saved back in the
                // same transaction.
                EntropyPool.Merge(entropy.EntropyAlg);
                transaction.UpdateEntropy(entropy);
                transaction.Commit();
            }
            catch (Exception exception)
            {
                transaction.Rollback();

                throw exception.PreserveStackTrace();
            }
        }

        /// <summary>
        /// Loads the <see cref="StorehouseEntropy"/> with <see cref="SheafLocks.None"/>
        /// </summary>
        public static StorehouseEntropy LoadEntropy(IStorehouseProvider storehouseProvider)
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, "storehouseProvider");

            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();

            try
            {
                // No lock is taken because the entropy is only read.
                StorehouseEntropy result = transaction.LoadEntropy(SheafLocks.None);
                transaction.Commit();
                return result;
            }
            catch (Exception exception)
            {
                transaction.Rollback();

                throw exception.PreserveStackTrace();
            }
        }

        /// <summary>
        /// Loads the <see cref="StorehouseConfiguration"/> of a given <typeparamref name="TConfiguration"/> with a given lock <see cref="SheafLocks"/>
        /// </summary>
        /// <typeparam name="TConfiguration">The type of configuration to load</typeparam>
        /// <param name="storehouseProvider">The storehouse provider to use</param>
        /// <param name="sheafLock">The sheaf lock</param>
        public static TConfiguration LoadConfiguration<TConfiguration>(IStorehouseProvider storehouseProvider, SheafLocks sheafLock = SheafLocks.None)
            where TConfiguration : StorehouseConfiguration
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, "storehouseProvider");

            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();

            try
            {
                TConfiguration result = (TConfiguration)transaction.LoadConfiguration(sheafLock);
                transaction.Commit();
                return result;
            }
            catch (Exception exception)
            {
                transaction.Rollback();

                throw exception.PreserveStackTrace();
            }
        }

        /// <summary>
        /// Loads an <see cref="ISheaf"/> of a given <typeparamref name="TSheaf"/> 
        /// with a given <paramref name="instanceLocator"/> and a given <paramref name="storehouseRealm"/> with no lock <see cref="SheafLocks"/>
        /// </summary>
        /// <typeparam name="TSheaf">The type of <see cref="ISheaf"/> to load</typeparam>
        /// <param name="storehouseProvider">The storehouse provider to use</param>
        /// <param name="instanceLocator">The instance locator</param>
        /// <param name="storehouseRealm">The storehouse realm</param>
        public static TSheaf LoadSheaf<TSheaf>(IStorehouseProvider storehouseProvider, Locator instanceLocator, string storehouseRealm) 
            where TSheaf: class, ISheaf
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, "storehouseProvider");
            ValidationUtils.ObjectHasContent(instanceLocator, "instanceLocator");
            ValidationUtils.TextHasContent(storehouseRealm, "storehouseRealm");

            IStorehouseTransaction transaction = storehouseProvider.CreateTransaction();

            try
            {
                TSheaf result = transaction.LoadSheaf(instanceLocator, storehouseRealm, typeof(TSheaf), SheafLocks.None, out _) as TSheaf;

                // A missing record or one of another type both give null and are reported as
                // missing.
                if (result == null)
                {
                    throw new FatalCrossServiceException("The sheaf is missing.", null,
                        new ExceptionDetail("Sheaf type", typeof(TSheaf).FullName),
                        new ExceptionDetail("Sheaf locator", instanceLocator));
                }

                transaction.Commit();
                return result;
            }
            catch (Exception exception)
            {
                transaction.Rollback();

                throw exception.PreserveStackTrace();
            }
        }
    }
}
