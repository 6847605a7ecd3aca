using System.Text;
using Solrovex.CoreDocuments;
using Solrovex.DatabaseStorehouse;
using Solrovex.Kernel;

namespace Solrovex.SqlDatabase;

/// <summary>
/// Builds SQL fragments that are spliced into the embedded scripts, so the column and parameter
/// names emitted here must match the placeholders those scripts use.
/// </summary>
public class SqlScriptPlaceholders : DatabaseScriptPlaceholders
{
    public override string GetSheafTypeNameChecksumSeek(PortableTypes sheafTypes)
    ///////////////////////////////////////////////////////////////////////////////
    //  This method generates a list of conditions under which sheaves should
    //  be filtered, by sheaf type name checksum. This is used by seek predicates.
    //
    /////////////////////////////////////////////////////////////////////////////////
    {
        // An empty list is rejected here, because the loop would otherwise leave "()" and the seek
        // predicate would not parse.
        ValidationUtils.ListHasContent(sheafTypes, nameof(sheafTypes));

        StringBuilder result = new();
        result.Append('(');

        // The count is read once into index; the loop emits one condition per sheaf type, numbered
        // from zero so each pairs with its own parameter.
        for (int index = sheafTypes.Count, i = 0; i < index; ++i)
        {
            // The first term has no leading OR so the group stays valid SQL; two types give
            // "((SheafTypeNameChecksum = p0) OR (SheafTypeNameChecksum = p1))".
            string format = (i > 0) ? " OR ({0} = {1})" : "({0} = {1})";
            result.AppendFormat(format, "SheafTypeNameChecksum",
                DatabaseParameters.GetSheafTypeNameChecksum(i));
        }

        result.Append(')');
        return result.ToString();
    }

    public override string GetSheafTypeNameSeek(PortableTypes sheafTypes)
    ///////////////////////////////////////////////////////////////////////////////
    //  This method generates a list of conditions under which sheaves should
    //  be filtered, by sheaf type name. This is used by seek predicates.
    //
    /////////////////////////////////////////////////////////////////////////////////
    {
        // Same rule as the checksum seek: at least one type is required or the output would be
        // "AND ()".
        ValidationUtils.ListHasContent(sheafTypes, nameof(sheafTypes));

        StringBuilder result = new();
        // Unlike the checksum seek, this fragment starts with AND, so it must follow an existing
        // condition such as "WHERE 1 = 1".
        result.Append("AND (");

        for (int index = sheafTypes.Count, i = 0; i < index; ++i)
        {
            string format = (i > 0) ? " OR ({0} = {1})" : "({0} = {1})";
            result.AppendFormat(format, "SheafTypeName", DatabaseParameters.GetSheafTypeName(i));
        }

        result.Append(')');
        return result.ToString();
    }

    /// <summary>
    /// The sixteen column and parameter lists below must stay in the same slot order, since INSERT
    /// pairs columns to values by position.
    /// </summary>
    public override string GetSpeckleFilterChecksumColumnList()
    ///////////////////////////////////////////////////////////////////////////////
    //  Returns the list of speckle filter checksum columns to specify on the
    //  INSERT, UPDATE, and SELECT statements that take specific columns.
    //
    /////////////////////////////////////////////////////////////////////////////////
    {
        StringBuilder result = new StringBuilder();

        // Always emits all sixteen filter slots, whether or not a record uses them, so one fixed
        // statement serves every record.
        for (int i = 0; i < 16; ++i)
        {
            // Each entry starts with ", " so the list can follow a fixed leading column; sixteen
            // slots give fifteen commas between entries plus one in front.
            result.AppendFormat(", {0}", DatabaseColumns.GetSpeckleFilterChecksum(i));
        }

        return result.ToString();
    }

    public override string GetSpeckleFilterTypeNameColumnList()
    ///////////////////////////////////////////////////////////////////////////////
    //  Returns the list of speckle filter type name columns to specify on the
    //  INSERT, UPDATE, and SELECT statements that take specific columns.
    //
    /////////////////////////////////////////////////////////////////////////////////
    {
        StringBuilder result = new StringBuilder();

        for (int i = 0; i < 16; ++i)
        {
            result.AppendFormat(", {0}", DatabaseColumns.GetSpeckleFilterTypeName(i));
        }

        return result.ToString();
    }

    public override string GetSpeckleFilterNameColumnList()
    ///////////////////////////////////////////////////////////////////////////////
    //  Returns the list of speckle filter name columns to specify on the
    //  INSERT, UPDATE, and SELECT statements that take specific columns.
    //
    /////////////////////////////////////////////////////////////////////////////////
    {
        StringBuilder result = new StringBuilder();

        for (int i = 0; i < 16; ++i)
        {
            result.AppendFormat(", {0}", DatabaseColumns.GetSpeckleFilterName(i));
        }

        return result.ToString();
    }

    public override string GetSpeckleFilterValueColumnList()
    ///////////////////////////////////////////////////////////////////////////////
    //  Returns the list of speckle filter value columns to specify on the
    //  INSERT, UPDATE, and SELECT statements that take specific columns.
    //
    /////////////////////////////////////////////////////////////////////////////////
    {
        StringBuilder result = new StringBuilder();

        for (int i = 0; i < 16; ++i)
        {
            result.AppendFormat(", {0}", DatabaseColumns.GetSpeckleFilterValue(i));
        }

        return result.ToString();
    }

    /// <summary>
    /// Parameter lists follow the same order as the column lists above, so slot i of one lines up
    /// with slot i of the other.
    /// </summary>
    public override string GetSpeckleFilterChecksumParameterList()
    ///////////////////////////////////////////////////////////////////////////////
    //  Returns the list of speckle filter checksum parameters to specify on the
    //  INSERT, UPDATE, and SELECT statements that take specific parameters.
    //
    /////////////////////////////////////////////////////////////////////////////////
    {
        StringBuilder result = new StringBuilder();

        for (int i = 0; i < 16; ++i)
        {
            result.AppendFormat(", {0}", DatabaseParameters.GetSpeckleFilterChecksum(i));
        }

        return result.ToString();
    }

    public override string GetSpeckleFilterTypeNameParameterList()
    ///////////////////////////////////////////////////////////////////////////////
    //  Returns the list of speckle filter type name parameters to specify on the
    //  INSERT, UPDATE, and SELECT statements that take specific parameters.
    //
    /////////////////////////////////////////////////////////////////////////////////
    {
        StringBuilder result = new StringBuilder();

        for (int i = 0; i < 16; ++i)
        {
            result.AppendFormat(", {0}", DatabaseParameters.GetSpeckleFilterTypeName(i));
        }

        return result.ToString();
    }

    public override string GetSpeckleFilterNameParameterList()
    ///////////////////////////////////////////////////////////////////////////////
    //  Returns the list of speckle filter name parameters to specify on the
    //  INSERT, UPDATE, and SELECT statements that take specific parameters.
    //
    /////////////////////////////////////////////////////////////////////////////////
    {
        StringBuilder result = new StringBuilder();

        for (int i = 0; i < 16; ++i)
        {
            result.AppendFormat(", {0}", DatabaseParameters.GetSpeckleFilterName(i));
        }

        return result.ToString();
    }

    public override string GetSpeckleFilterValueParameterList()
    ///////////////////////////////////////////////////////////////////////////////
    //  Returns the list of speckle filter value parameters to specify on the
    //  INSERT, UPDATE, and SELECT statements that take specific parameters.
    //
    /////////////////////////////////////////////////////////////////////////////////
    {
        StringBuilder result = new StringBuilder();

        for (int i = 0; i < 16; ++i)
        {
            result.AppendFormat(", {0}", DatabaseParameters.GetSpeckleFilterValue(i));
        }

        return result.ToString();
    }

    /// <summary>
    /// Produces "col = param" pairs for UPDATE SET clauses; the leading comma means the pairs must
    /// follow at least one other assignment.
    /// </summary>
    public override string GetSpeckleFilterChecksumColumnParameterList()
    ///////////////////////////////////////////////////////////////////////////////
    //  Returns the list of speckle filter checksum column and parameter pairs to
    //  specify on the INSERT, UPDATE, and SELECT statements that take specific
    //  parameters.
    //
    /////////////////////////////////////////////////////////////////////////////////
    {
        StringBuilder result = new StringBuilder();

        for (int i = 0; i < 16; ++i)
        {
            result.AppendFormat(", {0} = {1}", DatabaseColumns.GetSpeckleFilterChecksum(i),
                DatabaseParameters.GetSpeckleFilterChecksum(i));
        }

        return result.ToString();
    }

    public override string GetSpeckleFilterTypeNameColumnParameterList()
    ///////////////////////////////////////////////////////////////////////////////
    //  Returns the list of speckle filter type name column and parameter pairs to
    //  specify on the INSERT, UPDATE, and SELECT statements that take specific
    //  parameters.
    //
    /////////////////////////////////////////////////////////////////////////////////
    {
        StringBuilder result = new StringBuilder();

        for (int i = 0; i < 16; ++i)
        {
            result.AppendFormat(", {0} = {1}", DatabaseColumns.GetSpeckleFilterTypeName(i),
                DatabaseParameters.GetSpeckleFilterTypeName(i));
        }

        return result.ToString();
    }

    public override string GetSpeckleFilterNameColumnParameterList()
    ///////////////////////////////////////////////////////////////////////////////
    //  Returns the list of speckle filter name column and parameter pairs to
    //  specify on the INSERT, UPDATE, and SELECT statements that take specific
    //  parameters.
    //
    /////////////////////////////////////////////////////////////////////////////////
    {
        StringBuilder result = new StringBuilder();

        for (int i = 0; i < 16; ++i)
        {
            result.AppendFormat(", {0} = {1}", DatabaseColumns.GetSpeckleFilterName(i),
                DatabaseParameters.GetSpeckleFilterName(i));
        }

        return result.ToString();
    }

    public override string GetSpeckleFilterValueColumnParameterList()
    ///////////////////////////////////////////////////////////////////////////////
    //  Returns the list of speckle filter value column and parameter pairs to
    //  specify on the INSERT, UPDATE, and SELECT statements that take specific
    //  parameters.
    //
    /////////////////////////////////////////////////////////////////////////////////
    {
        StringBuilder result = new StringBuilder();

        for (int i = 0; i < 16; ++i)
        {
            result.AppendFormat(", {0} = {1}", DatabaseColumns.GetSpeckleFilterValue(i),
                DatabaseParameters.GetSpeckleFilterValue(i));
        }

        return result.ToString();
    }

    /// <summary>
    /// Returns an empty string for a null or empty collection, so the script keeps its unfiltered
    /// condition.
    /// </summary>
    public override string GetSpeckleFilterChecksumSeek(SpeckleFilters? filters)
    ///////////////////////////////////////////////////////////////////////////////
    //  This method generates a list of conditions under which sheaves should
    //  be filtered, by a filter collection. This is used by seek predicates.
    //
    //  A filter without a value matches rows whose checksum column is null.
    ///////////////////////////////////////////////////////////////////////////////
    {
        if (ListUtils.NoContent(filters))
        {
            return "";
        }

        StringBuilder result = new StringBuilder();

        result.Append("AND (");
        // Tracks the first term so no leading AND is written inside the parenthesis.
        bool first = true;

        foreach (SpeckleFilter filter in filters)
        {
            // Filters combine with AND, unlike sheaf types which combine with OR: every filter
            // must match.
            string separator = first ? "" : " AND ";
            first = false;
            // A null filter value uses IS NULL because "= parameter" never matches null in SQL; in
            // that case no parameter is referenced for this slot.
            string format = filter.Value is not null ? "{0}({1} = {2})" : "{0}({1} IS NULL)";
            // The slot comes from the filter's Identifier.Index, so two filters with the same
            // index produce two conditions on the same column.
            result.AppendFormat(format, separator,
                DatabaseColumns.GetSpeckleFilterChecksum(filter.Identifier.Index),
                DatabaseParameters.GetSpeckleFilterChecksum(filter.Identifier.Index));
        }

        result.Append(')');
        return result.ToString();
    }

    /// <summary>
    /// Same shape as the checksum seek but compares the value columns; both depend on filter values
    /// being bound under the same slot index.
    /// </summary>
    public override string GetSpeckleFilterValueSeek(SpeckleFilters? filters)
    ///////////////////////////////////////////////////////////////////////////////
    //  This method generates a list of conditions under which rows should
    //  be filtered, by a filter collection. This is used by seek predicates.
    //
    //  A filter without a value matches rows whose value column is null.
    ///////////////////////////////////////////////////////////////////////////////
    {
        if (ListUtils.NoContent(filters))
        {
            return "";
        }

        StringBuilder result = new StringBuilder();

        result.Append("AND (");
        bool first = true;

        foreach (SpeckleFilter filter in filters)
        {
            string separator = first ? "" : " AND ";
            first = false;
            string format = filter.Value is not null ? "{0}({1} = {2})" : "{0}({1} IS NULL)";
            result.AppendFormat(format, separator,
                DatabaseColumns.GetSpeckleFilterValue(filter.Identifier.Index),
                DatabaseParameters.GetSpeckleFilterValue(filter.Identifier.Index));
        }

        result.Append(')');
        return result.ToString();
    }

    /// <summary>
    /// Returns only the columns for the requested filter slots, in the collection's order, each
    /// prefixed with ", "; a null or empty collection yields an empty string.
    /// </summary>
    public override string GetSpeckleFilterTypeNameLoad(SpeckleFilterIdentifiers? filterIdentifiers)
    ///////////////////////////////////////////////////////////////////////////////
    //  Returns the list of speckle filter type name columns to specify on the
    //  SELECT statement that takes specific columns.
    //
    ///////////////////////////////////////////////////////////////////////////////
    {
        if (ListUtils.NoContent(filterIdentifiers))
        {
            return "";
        }

        StringBuilder result = new StringBuilder();

        foreach (SpeckleFilterIdentifier identifier in filterIdentifiers)
        {
            result.AppendFormat(", {0}", DatabaseColumns.GetSpeckleFilterTypeName(identifier.Index));
        }

        return result.ToString();
    }

    public override string GetSpeckleFilterNameLoad(SpeckleFilterIdentifiers? filterIdentifiers)
    ///////////////////////////////////////////////////////////////////////////////
    //  Returns the list of speckle filter name columns to specify on the
    //  SELECT statement that takes specific columns.
    //
    ///////////////////////////////////////////////////////////////////////////////
    {
        if (ListUtils.NoContent(filterIdentifiers))
        {
            return "";
        }

        StringBuilder result = new StringBuilder();

        foreach (SpeckleFilterIdentifier identifier in filterIdentifiers)
        {
            result.AppendFormat(", {0}", DatabaseColumns.GetSpeckleFilterName(identifier.Index));
        }

        return result.ToString();
    }

    public override string GetSpeckleFilterValueLoad(SpeckleFilterIdentifiers? filterIdentifiers)
    ///////////////////////////////////////////////////////////////////////////////
    //  Returns the list of speckle filter value columns to specify on the
    //  SELECT statement that takes specific columns.
    //
    ///////////////////////////////////////////////////////////////////////////////
    {
        if (ListUtils.NoContent(filterIdentifiers))
        {
            return "";
        }

        StringBuilder result = new StringBuilder();

        foreach (SpeckleFilterIdentifier identifier in filterIdentifiers)
        {
            result.AppendFormat(", {0}", DatabaseColumns.GetSpeckleFilterValue(identifier.Index));
        }

        return result.ToString();
    }
}
