using System;
using System.IO;
using System.Linq;
using NorvaFen.Infrastructure;
using Xunit;

namespace NorvaFen.Tests
{
    public class MaintenanceTests
    {
        [Fact]
        public void SelfTestPassesEveryCase()
        {
            using var data = new TestData();
            SelfTestReport report = new SelfTestService().Run(Path.Combine(data.Directory, "reports"));
            string failed = string.Join(Environment.NewLine, report.Cases.Where(x => !x.Passed).Select(x => x.Name + " · " + x.Details));
            Assert.True(report.Passed, failed);
            Assert.True(report.Cases.Count >= 17);
        }
    }
}
