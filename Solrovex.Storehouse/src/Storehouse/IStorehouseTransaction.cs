/*
 * Declares the calls made within one storehouse transaction: committing or rolling back, reading
 * and writing the entropy and configuration records, and adding, counting, collecting, loading and
 * deleting sheafs and their speckles within a named realm. Most lookups take a realm string
 * together with either a Locator key or a set of PortableTypes plus SpeckleFilters. The collecting
 * methods take the list to fill and return an IKernelObservableList, and the sheaf readers hand an
 * IDeserializer back through an out parameter.
 */
using Solrovex.CoreDocuments;
using System;
using Solrovex.Serialization;
using Solrovex.Cloning;
using Solrovex.Kernel;

namespace Solrovex.Storehouse
{
    public interface IStorehouseTransaction
    {
        IStorehouseProvider Provider { get; }

        bool IsOpen { get; }

        void Commit();

        void Rollback();

        void AddEntropy(StorehouseEntropy entropy);

        void UpdateEntropy(StorehouseEntropy entropy);

        /// <summary>
        /// LoadEntropy and LoadConfiguration take a SheafLocks value, which the Add and Update
        /// calls for these records do not.
        /// </summary>
        StorehouseEntropy LoadEntropy(SheafLocks sheafLock);

        void AddConfiguration(StorehouseConfiguration configuration);

        void UpdateConfiguration(StorehouseConfiguration configuration);

        StorehouseConfiguration LoadConfiguration(SheafLocks sheafLock);

        void AddSpeckle(Locator storehouseKey, string storehouseRealm, Type sheafType);

        int CountSpeckles(PortableTypes sheafTypes, SpeckleFilters seekFilters, string storehouseRealm);

        /// <summary>
        /// Besides the list to fill, this takes paging, the type to use for each collected speckle,
        /// and which filter identifiers to load.
        /// </summary>
        IKernelObservableList CollectSpeckles(PortableTypes sheafTypes, SpeckleFilters seekFilters, string storehouseRealm, CollectPaging paging, IKernelObservableList collectedSpeckles, Type collectedSpeckleType, SpeckleFilterIdentifiers loadFilterIdentifiers);

        /// <summary>
        /// The optional arguments default to SheafLocks.None, a null type and null filter
        /// identifiers, and LoadSpeckle below uses the same defaults.
        /// </summary>
        Speckle CollectFirstSpeckle(PortableTypes sheafTypes, SpeckleFilters seekFilters, string storehouseRealm, SheafLocks speckleLock = SheafLocks.None, Type collectedSpeckleType = null, SpeckleFilterIdentifiers loadFilterIdentifiers = null);

        Speckle LoadSpeckle(Locator storehouseKey, string storehouseRealm, SheafLocks speckleLock = SheafLocks.None, Type loadedSpeckleType = null, SpeckleFilterIdentifiers loadFilterIdentifiers = null);

        bool SpeckleHasSheaf(Locator storehouseKey, string storehouseRealm);

        IKernelObservableList CollectKeys(PortableTypes sheafTypes, SpeckleFilters seekFilters, string storehouseRealm, CollectPaging paging, IKernelObservableList collectedKeys, Type collectedKeyType);



        /// <summary>
        /// One overload takes a salt and an encryption key and the other takes neither, and
        /// UpdateSheaf follows the same split.
        /// </summary>
        void AddSheaf(ISheaf sheaf, string storehouseRealm, byte[] salt, byte[] encryptionKey);

        void AddSheaf(ISheaf sheaf, string storehouseRealm);

        void UpdateSheaf(ISheaf sheaf, string storehouseRealm, byte[] salt, byte[] encryptionKey);

        void UpdateSheaf(ISheaf sheaf, string storehouseRealm);

        int DeleteSheafs(PortableTypes sheafTypes, SpeckleFilters seekFilters, string storehouseRealm);

        void DeleteFirstSheaf(PortableTypes sheafTypes, SpeckleFilters seekFilters, string storehouseRealm);

        void DeleteSheaf(Locator storehouseKey, string storehouseRealm);

        IKernelObservableList CollectSheafs(PortableTypes sheafTypes, SpeckleFilters seekFilters, string storehouseRealm, CollectPaging paging, SheafLocks sheafLock, IKernelObservableList collectedSheafs, out IDeserializer deserializer);

        ISheaf CollectFirstSheaf(PortableTypes sheafTypes, SpeckleFilters seekFilters, string storehouseRealm, SheafLocks sheafLock, out IDeserializer deserializer);

        /// <summary>
        /// Unlike the overload below, which takes one Type, this one takes a set of PortableTypes
        /// and an encryption key.
        /// </summary>
        ISheaf LoadSheaf(Locator storehouseKey, string storehouseRealm, PortableTypes sheafTypes, byte[] encryptionKey, SheafLocks sheafLock, out IDeserializer deserializer);

        ISheaf LoadSheaf(Locator storehouseKey, string storehouseRealm, Type sheafType, SheafLocks sheafLock, out IDeserializer deserializer);

        SheafExistenceModes SheafExists(ISheaf sheaf, string storehouseRealm);

        Type GetSheafType(Locator storehouseKey, string storehouseRealm);
    }

    /// <summary>
    /// The aliases share underlying values with the three modes, so Equal == IsIdentical is true,
    /// and Enum.ToString on a shared value may return any name that carries it.
    /// </summary>
    public enum SheafExistenceModes
    {
        DoesntExist,
        IsIdentical,
        IsDifferent,

        // The names callers use for the modes above.
        None = DoesntExist,
        Bad = IsIdentical,
        Equal = IsIdentical,
        ExistsSame = IsIdentical,
        ExistingEqual = IsIdentical,
        Different = IsDifferent,
        ExistsDifferent = IsDifferent,
        ExistingDifferent = IsDifferent
    }
}
