using Solrovex.DatabaseStorehouse;
using Solrovex.SqlDatabase.Properties;
using Solrovex.Storehouse;

namespace Solrovex.SqlDatabase;

/// <summary>
/// Each property returns an embedded resource string; derived classes may override any property to
/// supply a different script.
/// </summary>
public abstract class SqlDatabaseScripts : IDatabaseScripts, IStorehouseScripts
//////////////////////////////////////////////////////////////////////////////
//  This class contains all of the SQL used to talk with the storehouse.
//  The scripts are loaded from the assembly resources and are categorized
//  by use here.
//
//////////////////////////////////////////////////////////////////////////////
{
    /// <summary>
    /// The separator used when joining items into a parameter list.
    /// </summary>
    public const string ParameterListSeparator = ",";

    #region Storehouse Scripts

    /// <summary>
    /// These scripts hold {Name} tokens that callers replace with text before running them.
    /// </summary>
    public virtual string CreateServerStorehouse
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to create the storehouse,
        //  using the default realm.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CreateServerStorehouse;
    }

    public virtual string CreateStorehouseRealm
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to create a storehouse
        //  realm.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CreateStorehouseRealm;
    }

    /// <summary>
    /// The existence check used by CreateStorehouseRealm; only whether its scalar result is null
    /// matters there.
    /// </summary>
    public virtual string StorehouseHasRealm
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to see if the storehouse
        //  contains a named realm.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.StorehouseHasRealm;
    }
    #endregion

    #region Speckle Scripts

    /// <summary>
    /// The count script reads WITH (NOLOCK), so its result may include uncommitted rows.
    /// </summary>
    public virtual string CountSpeckles
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to count the speckles
        //  that satisfy the given criteria, with isolation level of dirty read.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CountSpeckles;
    }

    /// <summary>
    /// The property name carries the lock mode the script is meant for; callers choose a script by
    /// that suffix.
    /// </summary>
    public virtual string AddSpeckle_ExclusiveLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to add a speckle to
        //  the collection, using exclusive isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.AddSpeckle_ExclusiveLock;
    }

    public virtual string CollectSpeckles
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect headers,
        //  using dirty read isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectSpeckles;
    }

    public virtual string CollectSpeckles_PagedNewest
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect headers,
        //  using dirty read isolation level with paging.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectSpeckles_PagedNewest;
    }

    public virtual string CollectSpeckles_PagedOldest
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect headers,
        //  using dirty read isolation level with paging.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectSpeckles_PagedOldest;
    }

    public virtual string CollectFirstSpeckle_SharedLock
    ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect the first
        //  header in the collection, using shared read isolation level.
        //
    ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectFirstSpeckle_SharedLock;
    }

    public virtual string CollectFirstSpeckle_UpdateLock
    ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect the first
        //  header in the collection, using update read isolation level.
        //
    ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectFirstSpeckle_UpdateLock;
    }

    public virtual string CollectFirstSpeckle_ExclusiveLock
    ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect the first
        //  header in the collection, using exclusive isolation level.
        //
    ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectFirstSpeckle_ExclusiveLock;
    }

    public virtual string LoadSpeckle_SharedLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to load a speckle,
        //  using shared read isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.LoadSpeckle_SharedLock;
    }

    public virtual string LoadSpeckle_UpdateLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to load a speckle,
        //  using update isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.LoadSpeckle_UpdateLock;
    }

    public virtual string LoadSpeckle_ExclusiveLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to load a speckle,
        //  using exclusive isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.LoadSpeckle_ExclusiveLock;
    }

    /// <summary>
    /// The property name differs from the resource it reads: this returns
    /// Resources.SpeckleHasSheaf.
    /// </summary>
    public virtual string SpeckleHasDocument
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script to see if a speckle with this
        //  key exists.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.SpeckleHasSheaf;
    }
    #endregion

    #region CollectKeys

    public virtual string CollectKeys
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect keys,
        //  using dirty read isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectKeys;
    }

    /// <summary>
    /// Paged key scripts number rows by RoundNumber, WorldIdentifier and SheafIdentifier, which
    /// fixes the order between pages.
    /// </summary>
    public virtual string CollectKeys_PagedNewest
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect keys,
        //  using dirty read isolation level with paging (newest first).
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectKeys_PagedNewest;
    }

    public virtual string CollectKeys_PagedOldest
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect keys,
        //  using dirty read isolation level with paging (oldest first).
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectKeys_PagedOldest;
    }
    #endregion

    #region Sheaf Scripts

    public virtual string AddSheaf_ExclusiveLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to add a sheaf to
        //  the collection, using exclusive isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.AddSheaf_ExclusiveLock;
    }

    public virtual string UpdateSheaf_UpdateLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to update a sheaf in
        //  the collection, using update isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.UpdateSheaf_UpdateLock;
    }

    public virtual string UpdateSheaf_ExclusiveLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to update a sheaf in
        //  the collection, using exclusive isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.UpdateSheaf_ExclusiveLock;
    }

    /// <summary>
    /// The script deletes every row from both the sheaf and speckle containers, with no filter.
    /// </summary>
    public virtual string DeleteSheafs_ExclusiveLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to delete all sheaves
        //  and speckles, using exclusive isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.DeleteSheafs_ExclusiveLock;
    }

    /// <summary>
    /// Unlike DeleteSheaf_ExclusiveLock, this does not take a specific key; it removes whichever
    /// record the script finds first.
    /// </summary>
    public virtual string DeleteFirstSheaf_ExclusiveLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to delete the first sheaf
        //  header found in the collection, using exclusive lock isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.DeleteFirstSheaf_ExclusiveLock;
    }

    public virtual string DeleteSheaf_ExclusiveLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to delete a sheaf header,
        //  using exclusive isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.DeleteSheaf_ExclusiveLock;
    }

    public virtual string CollectSheafs_SharedLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect headers,
        //  using shared isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectSheafs_SharedLock;
    }

    public virtual string CollectSheafs_UpdateLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect headers,
        //  using update isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectSheafs_UpdateLock;
    }

    public virtual string CollectSheafs_ExclusiveLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect headers,
        //  using exclusive isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectSheafs_ExclusiveLock;
    }

    /// <summary>
    /// The paged variants differ only in sort direction and lock mode; keep the Newest and Oldest
    /// pairs in step when editing one.
    /// </summary>
    public virtual string CollectSheafs_PagedNewest_SharedLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect headers,
        //  using shared isolation level with paging.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectSheafs_PagedNewest_SharedLock;
    }

    public virtual string CollectSheafs_PagedNewest_UpdateLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect headers,
        //  using update isolation level with paging.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectSheafs_PagedNewest_UpdateLock;
    }

    public virtual string CollectSheafs_PagedNewest_ExclusiveLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect headers,
        //  using exclusive isolation level with paging.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectSheafs_PagedNewest_ExclusiveLock;
    }

    public virtual string CollectSheafs_PagedOldest_SharedLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect headers,
        //  using shared isolation level with paging.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectSheafs_PagedOldest_SharedLock;
    }

    public virtual string CollectSheafs_PagedOldest_UpdateLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect headers,
        //  using update isolation level with paging.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectSheafs_PagedOldest_UpdateLock;
    }

    public virtual string CollectSheafs_PagedOldest_ExclusiveLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect headers,
        //  using exclusive isolation level with paging.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectSheafs_PagedOldest_ExclusiveLock;
    }

    public virtual string CollectFirstSheaf_SharedLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect the first
        //  header in the collection, using shared read isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectFirstSheaf_SharedLock;
    }

    public virtual string CollectFirstSheaf_UpdateLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect the first
        //  header in the collection, using update read isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectFirstSheaf_UpdateLock;
    }

    public virtual string CollectFirstSheaf_ExclusiveLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to collect the first
        //  header in the collection, using exclusive isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.CollectFirstSheaf_ExclusiveLock;
    }

    public virtual string LoadSheaf_SharedLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to load a sheaf,
        //  using shared read isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.LoadSheaf_SharedLock;
    }

    public virtual string LoadSheaf_UpdateLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to load a sheaf,
        //  using update isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.LoadSheaf_UpdateLock;
    }

    public virtual string LoadSheaf_ExclusiveLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to load a sheaf,
        //  using exclusive isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.LoadSheaf_ExclusiveLock;
    }

    /// <summary>
    /// The script builds its result from {SheafTypeName} text placed inside quotes, so that token
    /// is replaced as text.
    /// </summary>
    public virtual string GetSheafType_SharedLock
        ////////////////////////////////////////////////////////////////////
        //  This property contains the script used to check a single document
        //  type, using shared lock isolation level.
        //
        ////////////////////////////////////////////////////////////////////
    {
        get => Resources.GetSheafType_SharedLock;
    }
    #endregion
}
