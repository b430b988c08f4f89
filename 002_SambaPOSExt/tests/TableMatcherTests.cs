/*
 * Checks TableMatcher.Resolve, which maps a table name from an order onto a list of live table
 * names, and RememberAlias, which stores aliases that Resolve consults.
 */
using SambaPOSExt;
using Xunit;

public class TableMatcherTests
{
    [Fact]
    public void Resolve_TheTableWrittenExactlyWinsOverOthersWrittenAlike()
    {
        // The store's own tests reach the alike and unknown cases.
        Assert.Equal("TABLE-5", TableMatcher.Resolve("TABLE-5", new[] { "Table 5", "TABLE-5" }, null).Entity);
    }
}

public class TableMatcherAliasTests
{
    [Fact]
    public void Resolve_UsesARememberedAliasOnlyWhileItsTableIsLive()
    {
        var aliases = new System.Collections.Generic.List<TableAlias>();
        TableMatcher.RememberAlias(aliases, "Garden 1", "Table 9");
        TableMatcher.RememberAlias(aliases, "garden-1", "Table 5");
        // Aliases differing only in case and in a space versus a hyphen replace each other, so
        // only the mapping to Table 5 remains.
        Assert.Equal("Table 5", Assert.Single(aliases).Entity);

        var live = new System.Collections.Generic.List<string> { "table 5", "Table 6" };
        // Resolve returns the live entry's own spelling. It reports NotFound once the aliased
        // table is not live, or when the name has only punctuation.
        TableMatchResult match = TableMatcher.Resolve("GARDEN 1", live, aliases);
        Assert.Equal(TableMatchKind.Exact, match.Kind);
        Assert.Equal("table 5", match.Entity);
        Assert.Equal(TableMatchKind.NotFound, TableMatcher.Resolve("Garden 1", new[] { "Table 6" }, aliases).Kind);
        Assert.Equal(TableMatchKind.NotFound, TableMatcher.Resolve(" - ", live, aliases).Kind);
    }
}
