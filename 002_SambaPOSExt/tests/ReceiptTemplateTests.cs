/*
 * Checks two parts of print formatting. ReceiptTemplateStore.TryParse must accept the built-in
 * receipt and kitchen templates and refuse anything outside its known elements, attributes,
 * placeholders and ranges. RequestLabelFormatter turns option labels and values into printed
 * request lines. Template wraps a body in a thermal-template root with optional root attributes,
 * so each refused case changes one thing.
 */
using SambaPOSExt;
using Xunit;

public class ReceiptTemplateTests
{
    private static string Template(string rootAttributes, string body)
    {
        return "<thermal-template" + rootAttributes + ">" + body + "</thermal-template>";
    }

    [Fact]
    public void TryParse_AcceptsTheDefaultTemplates()
    {
        ReceiptTemplateDefinition receipt, kitchen;
        string error;
        // error is passed as the assertion message, so a failure shows the parser's reason.
        Assert.True(ReceiptTemplateStore.TryParse(ReceiptTemplateStore.DefaultTemplate(ThermalTemplateKind.Receipt), out receipt, out error), error);
        Assert.True(ReceiptTemplateStore.TryParse(ReceiptTemplateStore.DefaultTemplate(ThermalTemplateKind.Kitchen), out kitchen, out error), error);
        // The two defaults differ in body size: 11 for the receipt and 12 for the kitchen
        // template.
        Assert.Equal(11, receipt.BodySize);
        Assert.Equal(12, kitchen.BodySize);
    }

    [Theory]
    [InlineData("", "<footer>{{header}}</footer>")]
    [InlineData(" font=\"Arial\"", "<line>{{header}}</line>")]
    [InlineData("", "<line size=\"3\">{{header}}</line>")]
    [InlineData("", "<items><item align=\"left\">{{name}}</item></items>")]
    [InlineData("", "<line>{{price}}</line>")]
    [InlineData("", "<line>{{Header}}</line>")]
    [InlineData("", "<line>{{header}}<b>x</b></line>")]
    [InlineData(" header-size=\"25\"", "<line>{{header}}</line>")]
    [InlineData(" left-margin-mm=\"21\"", "<line>{{header}}</line>")]
    [InlineData(" body-align=\"right\"", "<line>{{header}}</line>")]
    [InlineData("", "<!-- nothing -->")]
    public void TryParse_RefusesWhatItDoesNotKnow(string rootAttributes, string body)
    {
        ReceiptTemplateDefinition definition;
        string error;
        // Each row must fail with a null definition and a non-empty error. The rows cover an
        // unknown element, a font attribute, size 3, an item align, the price placeholder, a
        // wrongly cased placeholder, nested markup, header-size 25, a 21 mm left margin, right
        // body alignment, and a body holding only a comment.
        Assert.False(ReceiptTemplateStore.TryParse(Template(rootAttributes, body), out definition, out error));
        Assert.Null(definition);
        Assert.NotEmpty(error);
    }

    /// <summary>
    /// The keywords are matched regardless of case, as the lowercase spicy level label below shows.
    /// </summary>
    private static readonly string[] Keywords = { "Spicy Level", "No" };

    [Fact]
    public void RequestValue_LabelsTheOptionUnlessTheLabelIsASkipKeyword()
    {
        // Surrounding spaces and the trailing colon are trimmed from the label before it is joined
        // as label, colon, space, value.
        Assert.Equal("Size: Large", RequestLabelFormatter.RequestValue(" Size:", "Large", Keywords));
        Assert.Equal("Hot", RequestLabelFormatter.RequestValue("spicy level", "Hot", Keywords));
        // A keyword also skips a label it starts as a whole word, never a longer word.
        Assert.Equal("Onion", RequestLabelFormatter.RequestValue("No onion -", "Onion", Keywords));
        // Notes is labeled as usual, and an empty label yields the bare value.
        Assert.Equal("Notes: Quiet", RequestLabelFormatter.RequestValue("Notes", "Quiet", Keywords));
        Assert.Equal("Large", RequestLabelFormatter.RequestValue("", "Large", Keywords));
    }

    [Fact]
    public void RequestLineAndLabeled_FormatOrDropEmptyValues()
    {
        // The trailing br tag is removed from the value and the padded quantity becomes x2. A null
        // quantity adds nothing, and a skip-keyword label gives only the value.
        Assert.Equal("- Size: Large x2", RequestLabelFormatter.RequestLine("Size", "Large<br/>", " 2 ", Keywords));
        Assert.Equal("- Hot", RequestLabelFormatter.RequestLine("Spicy Level:", "Hot", null, Keywords));
        // Labeled strips a leading label before re-adding the canonical one. The label may be in
        // any case, have spaces around the colon, or be a given alias such as Remark. A value that
        // is only the label gives an empty string.
        Assert.Equal("Note: hi", RequestLabelFormatter.Labeled("Note", "note : hi"));
        Assert.Equal("Note: hi", RequestLabelFormatter.Labeled("Note", "Remark: hi", "Remark"));
        Assert.Equal(string.Empty, RequestLabelFormatter.Labeled("Note", "Note:"));
    }

    [Fact]
    public void ParseKeywords_SplitsTrimsAndPutsLongestFirst()
    {
        // Semicolons, commas and line breaks split the text, and the colon after Choice of Meat is
        // trimmed. The lowercase repeat is dropped in favour of the first spelling, and the lone
        // dash and empty entries are dropped. The result is ordered longest first, so each keyword
        // precedes any shorter one it begins with.
        Assert.Equal(new[] { "Choice of Meats", "Choice of Meat", "Extra" },
            RequestLabelFormatter.ParseKeywords("Extra;Choice of Meat:\r\nchoice of meat, Choice of Meats\n\n-"));
    }
}
