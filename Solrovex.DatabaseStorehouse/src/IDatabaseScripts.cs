/*
 * Declares, as read-only string properties, the SQL scripts that a database storehouse
 * implementation must supply, on top of those it inherits from Storehouse.IStorehouseScripts. The
 * interface holds no logic: an implementing class returns the script text, and a caller picks a
 * property by the operation, the lock mode and the paging direction it needs.
 */
namespace Solrovex.DatabaseStorehouse
{
    /// <summary>
    /// Interface providing all the SQL scripts required by database storehouse infrastructure.
    /// </summary>
    public interface IDatabaseScripts : Storehouse.IStorehouseScripts
    {
        #region Storehouse setup related scripts

        string CreateServerStorehouse { get; }
        string CreateStorehouseRealm { get; }
        string StorehouseHasRealm { get; }

        #endregion
        #region Speckle scripts
        /// <summary>
        /// Reads of speckles, keys and sheafs come as separate properties for each lock mode and
        /// for newest or oldest paging, so each combination is its own script string rather than a
        /// parameter.
        /// </summary>
        string CountSpeckles { get; }
        /// <summary>
        /// Adding a speckle has only an exclusive-lock variant, unlike the speckle reads below.
        /// </summary>
        string AddSpeckle_ExclusiveLock { get; }
        string CollectSpeckles { get; }
        string CollectSpeckles_PagedNewest { get; }
        string CollectSpeckles_PagedOldest { get; }
        string CollectFirstSpeckle_SharedLock { get; }
        string CollectFirstSpeckle_UpdateLock { get; }
        string CollectFirstSpeckle_ExclusiveLock { get; }
        string LoadSpeckle_SharedLock { get; }
        string LoadSpeckle_UpdateLock { get; }
        string LoadSpeckle_ExclusiveLock { get; }
        string SpeckleHasDocument { get; }
        #endregion
        #region Key scripts
        string CollectKeys { get; }
        string CollectKeys_PagedNewest { get; }
        string CollectKeys_PagedOldest { get; }
        #endregion
        #region Sheaf scripts

        /// <summary>
        /// Sheaf writes and deletes have no shared-lock variant, and updates come in update-lock
        /// and exclusive-lock forms.
        /// </summary>
        string AddSheaf_ExclusiveLock { get; }
        string UpdateSheaf_UpdateLock { get; }
        string UpdateSheaf_ExclusiveLock { get; }
        string DeleteSheafs_ExclusiveLock { get; }
        string DeleteFirstSheaf_ExclusiveLock { get; }
        string DeleteSheaf_ExclusiveLock { get; }
        string CollectSheafs_SharedLock { get; }
        string CollectSheafs_UpdateLock { get; }
        string CollectSheafs_ExclusiveLock { get; }
        string CollectSheafs_PagedNewest_SharedLock { get; }
        string CollectSheafs_PagedNewest_UpdateLock { get; }
        string CollectSheafs_PagedNewest_ExclusiveLock { get; }
        string CollectSheafs_PagedOldest_SharedLock { get; }
        string CollectSheafs_PagedOldest_UpdateLock { get; }
        string CollectSheafs_PagedOldest_ExclusiveLock { get; }
        string CollectFirstSheaf_SharedLock { get; }
        string CollectFirstSheaf_UpdateLock { get; }
        string CollectFirstSheaf_ExclusiveLock { get; }
        string LoadSheaf_SharedLock { get; }
        string LoadSheaf_UpdateLock { get; }
        string LoadSheaf_ExclusiveLock { get; }
        /// <summary>
        /// Reading a sheaf type has only a shared-lock variant.
        /// </summary>
        string GetSheafType_SharedLock { get; }

        #endregion
    }
}
