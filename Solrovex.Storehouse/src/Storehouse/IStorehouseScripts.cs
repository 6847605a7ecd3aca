namespace Solrovex.Storehouse
{
    /// <summary>
    /// The scripts a storehouse provider runs against its storage; a kind of storage declares them
    /// (see the database storehouse's IDatabaseScripts).
    /// </summary>
    public interface IStorehouseScripts
    {
    }
}
