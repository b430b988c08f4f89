using System.IO;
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
            var form = jobs.Open();
            Assert.False(string.IsNullOrEmpty(form.Token));
        }
    }
}
