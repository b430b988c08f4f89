/*
 * Tests SyncSafety, static helpers that guard order syncing: processed and pending-retry files, a
 * needs-attention list with categories, a lock file owned by a token, product-name matching with
 * saved mappings, id normalising and GraphQL text building. Each test gets a fresh temp folder and
 * passes file paths in. ProductMappingsPath is static, so the constructor points it into that
 * folder before every test.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using SambaPOSExt;
using Xunit;

public class SyncSafetyTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "syncsafety-" + Guid.NewGuid().ToString("N"));

    public SyncSafetyTests()
    {
        Directory.CreateDirectory(folder);
        // Being static, the path outlives the instance. Setting it here keeps each test's saved
        // mappings in its own folder.
        SyncSafety.ProductMappingsPath = In("product-mappings.json");
    }

    public void Dispose() { Directory.Delete(folder, true); }

    private string In(string file) { return Path.Combine(folder, file); }

    [Fact]
    public void TryMarkProcessed_AddsTheIdOnceAndDropsItsRetryCount()
    {
        SyncSafety.RecordAttempt(In("pending.json"), In("needs-attention.txt"), "A1");
        Assert.True(SyncSafety.TryMarkProcessed(In("processed.json"), In("pending.json"), "A1"));
        // Marking the same id twice still succeeds but writes the id only once, one id per line,
        // and removes it from the pending file.
        Assert.True(SyncSafety.TryMarkProcessed(In("processed.json"), In("pending.json"), "A1"));
        Assert.Equal(new[] { "A1" }, File.ReadAllLines(In("processed.json")));
        Assert.DoesNotContain("A1", File.ReadAllText(In("pending.json")));
    }

    [Fact]
    public void NeedsAttention_KeepsTheCategoryUntilCleared()
    {
        string state = In("needs-attention.txt");
        SyncSafety.MarkNeedsAttention(In("pending.json"), state, "A1", "menu-match-ambiguous");
        Assert.True(SyncSafety.IsNeedsAttention(state, "A1"));
        Assert.False(SyncSafety.IsNeedsAttention(state, "A2"));
        Assert.Equal("menu-match-ambiguous", SyncSafety.NeedsAttentionCategory(state, "A1"));
        Assert.True(SyncSafety.ClearNeedsAttention(state, "A1"));
        // Clearing an id that is no longer listed returns false, and its category reads as the
        // empty string.
        Assert.False(SyncSafety.ClearNeedsAttention(state, "A1"));
        Assert.Equal("", SyncSafety.NeedsAttentionCategory(state, "A1"));
    }

    [Fact]
    public void RecordAttempt_HoldsTheOrderAtTheRetryLimitAndCountsAgainAfterClear()
    {
        string pending = In("pending.json"), state = In("needs-attention.txt");
        // The first RetryLimit minus one attempts return false and leave the order unflagged.
        for (int i = 1; i < SyncSafety.RetryLimit; i++) Assert.False(SyncSafety.RecordAttempt(pending, state, "A1"));
        Assert.False(SyncSafety.IsNeedsAttention(state, "A1"));
        // The attempt that reaches the limit returns true and files the order under retry-limit.
        Assert.True(SyncSafety.RecordAttempt(pending, state, "A1"));
        Assert.Equal("retry-limit", SyncSafety.NeedsAttentionCategory(state, "A1"));
        SyncSafety.ClearNeedsAttention(state, "A1");
        // Clearing resets the count, so the next attempt starts again below the limit.
        Assert.False(SyncSafety.RecordAttempt(pending, state, "A1"));
    }

    [Fact]
    public void Lock_IsOwnedByItsTokenAndClearedOnlyWhenStale()
    {
        string path = In("locked.json");
        string token, second;
        Assert.True(SyncSafety.TryAcquireLock(path, "order", out token));
        // A second acquire fails while the lock file exists, whatever purpose is given.
        Assert.False(SyncSafety.TryAcquireLock(path, "merge", out second));
        SyncSafety.ReleaseLock(path, "someone-else");
        SyncSafety.ReleaseLock(path, null);
        // Release with a wrong or null token leaves the file in place.
        Assert.True(File.Exists(path));
        Assert.False(SyncSafety.ClearStaleLock(path, DateTime.Now));
        // ClearStaleLock refuses at the current time and clears once the given time is
        // StaleLockAge later.
        Assert.True(SyncSafety.ClearStaleLock(path, DateTime.Now + SyncSafety.StaleLockAge));
        Assert.True(SyncSafety.TryAcquireLock(path, "sync", out token));
        SyncSafety.ReleaseLock(path, token);
        // Release with the owning token deletes the file.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void ResolveProductName_UsesOneMatchAndLeavesSeveralToTheOperatorMapping()
    {
        var products = JArray.Parse("[{name:'Pad Thai',groupCode:'Online'},{name:'PAD THAI',groupCode:'Kitchen'},{name:'Green Curry'},{name:'Tom Yum (L)'}]");
        bool exact, manual;
        // Extra spaces and case are ignored, and a single match sets exact.
        Assert.Equal("Green Curry", SyncSafety.ResolveProductName(products, " green  curry", "Online", out exact, out manual));
        Assert.True(exact);
        // The two Pad Thai products differ only in case. An exact spelling wins over the group, a
        // lowercase name picks the product in the given groupCode, and with neither match the
        // result is empty with manual set.
        Assert.Equal("Pad Thai", SyncSafety.ResolveProductName(products, "Pad Thai", "Kitchen", out exact, out manual));
        Assert.Equal("PAD THAI", SyncSafety.ResolveProductName(products, "pad thai", "Kitchen", out exact, out manual));
        Assert.Equal("", SyncSafety.ResolveProductName(products, "pad thai", "Other", out exact, out manual));
        Assert.True(manual);
        // A name with no product of that name comes back as given with both flags false, unlike
        // the ambiguous case, which returns empty.
        Assert.Equal("Tom Yum", SyncSafety.ResolveProductName(products, "Tom Yum", "Online", out exact, out manual));
        Assert.False(exact || manual);

        Assert.True(SyncSafety.RememberProductMapping("Pad  thai", "Tom Yum (L)"));
        // The saved key ignores spacing and case, so the ambiguous pad thai now resolves to the
        // mapped product.
        Assert.Equal("Tom Yum (L)", SyncSafety.ResolveProductName(products, "pad thai", "Other", out exact, out manual));
        string mapped;
        // With an empty product list, the saved mapping is not used.
        Assert.False(SyncSafety.TryResolveSavedProductMapping(new JArray(), "pad thai", out mapped));
        // Removal also ignores case, leaving no mappings at all.
        Assert.True(SyncSafety.RemoveProductMapping("PAD THAI"));
        Assert.Empty(SyncSafety.ProductMappingsForDiagnostics());
    }

    [Fact]
    public void Ids_AcceptOnlyPositiveIntegersAndScalarIds()
    {
        string id;
        // Whitespace and leading zeros are dropped. Zero, negatives, decimals and trailing letters
        // are refused.
        Assert.True(SyncSafety.TryNormalizePositiveIntegerId(" 0042 ", out id));
        Assert.Equal("42", id);
        foreach (string bad in new[] { null, "0", "-3", "4.0", "12a" }) Assert.False(SyncSafety.TryNormalizePositiveIntegerId(bad, out id));
        // TicketId reads a scalar id as text and gives empty for an object id, and HasId is false
        // for null.
        Assert.Equal("17", SyncSafety.TicketId(JObject.Parse("{id:17}")));
        Assert.Equal("", SyncSafety.TicketId(JObject.Parse("{id:{}}")));
        Assert.False(SyncSafety.HasId(null));
    }

    [Fact]
    public void GraphQlText_IsEscapedAndCarriesTheDineInCalculations()
    {
        // Quote, backslash, CR, LF and tab get short escapes, and other control characters get a
        // backslash-u escape.
        Assert.Equal("a\\\"b\\\\c\\r\\n\\t\\u0001", SyncSafety.EscapeGraphQlString("a\"b\\c\r\n\t\u0001"));
        Assert.Equal("", SyncSafety.EscapeGraphQlString(null));
        // With the first flag true, only a Tip is produced, with the amount as written. With it
        // false, Tip 0 is followed by a Service Charge that keeps 3.10's two decimals.
        Assert.Equal("[{name:\"Tip\", amount: 2.5}]", SyncSafety.DineInCalculations(true, 2.5m, 3m));
        Assert.Equal("[{name:\"Tip\", amount: 0},{name:\"Service Charge\", amount: 3.10}]", SyncSafety.DineInCalculations(false, 0m, 3.10m));
        // The closed-work-period message inside a longer error text is recognised.
        Assert.True(SyncSafety.IsClosedWorkPeriodRejection("Error | Work Period Closed. Changes not saved."));
    }
}
