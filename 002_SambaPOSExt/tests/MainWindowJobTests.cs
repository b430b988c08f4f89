using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("jobs")]
public class MainWindowJobTests
{
    [Fact]
    public void Start_GetsTheTokenFromThePos()
    {
        using (var jobs = new JobHarness(new JArray()))
        {
            // A setting kept from before "Merge Disabled" existed says merging is on.
            JobHarness.Settings(new Dictionary<string, string> { { "Merge Enabled", "True" } });
            var form = jobs.Open();
            Assert.False(string.IsNullOrEmpty(form.Token));
            Assert.False(jobs.Field<CheckBox>("checkBoxDisableMerge").Checked);
            // The dine-in panel's last row holds two buttons side by side.
            Assert.False(jobs.Field<Button>("retryFailedOrdersButton").Bounds.IntersectsWith(jobs.Field<Button>("orderProblemsButton").Bounds));
        }
    }
}
