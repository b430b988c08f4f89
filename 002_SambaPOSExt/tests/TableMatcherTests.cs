using SambaPOSExt;
using Xunit;

public class TableMatcherTests
{
    [Fact]
    public void Resolve_MatchesOneLiveTableAndRefusesSeveral()
    {
        var live = new System.Collections.Generic.List<string> { "Table 5", "TABLE-5", "Table 6" };
        Assert.Equal(TableMatchKind.Exact, TableMatcher.Resolve("Table 6", live, null).Kind);
        Assert.Equal(TableMatchKind.Ambiguous, TableMatcher.Resolve("table5", live, null).Kind);
        Assert.Equal(TableMatchKind.NotFound, TableMatcher.Resolve("Patio", live, null).Kind);
    }
}
