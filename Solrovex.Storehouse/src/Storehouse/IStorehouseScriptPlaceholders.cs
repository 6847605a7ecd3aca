using Solrovex.CoreDocuments;
using Solrovex.Kernel;

namespace Solrovex.Storehouse
{
    /// <summary>
    /// Builds the texts that replace the placeholders of a provider's scripts: the seeks by sheaf type
    /// and by speckle filter, and the lists of the speckle filter columns and parameters.
    /// </summary>
    public interface IStorehouseScriptPlaceholders
    {
        string GetSheafTypeNameChecksumSeek(PortableTypes sheafTypes);
        string GetSheafTypeNameSeek(PortableTypes sheafTypes);
        string GetSpeckleFilterChecksumColumnList();
        string GetSpeckleFilterTypeNameColumnList();
        string GetSpeckleFilterNameColumnList();
        string GetSpeckleFilterValueColumnList();
        string GetSpeckleFilterChecksumParameterList();
        string GetSpeckleFilterTypeNameParameterList();
        string GetSpeckleFilterNameParameterList();
        string GetSpeckleFilterValueParameterList();
        string GetSpeckleFilterChecksumColumnParameterList();
        string GetSpeckleFilterTypeNameColumnParameterList();
        string GetSpeckleFilterNameColumnParameterList();
        string GetSpeckleFilterValueColumnParameterList();
        string GetSpeckleFilterChecksumSeek(SpeckleFilters filters);
        string GetSpeckleFilterValueSeek(SpeckleFilters filters);
        string GetSpeckleFilterTypeNameLoad(SpeckleFilterIdentifiers filterIdentifiers);
        string GetSpeckleFilterNameLoad(SpeckleFilterIdentifiers filterIdentifiers);
        string GetSpeckleFilterValueLoad(SpeckleFilterIdentifiers filterIdentifiers);
    }
}
