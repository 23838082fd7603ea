/*
 * Checks CreateAppPool against a fresh temporary metabase: a missing pool is created as an
 * IIsApplicationPool key under W3SVC/AppPools, and a second call whose name differs only in case
 * returns that key rather than adding one.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class CreateAppPoolTests
    {
        [Fact]
        public void CreatesAMissingPoolAndReturnsAnExistingOneWhateverTheCase()
        {
            string metabase = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("IIS_METABASE", metabase);

            Assert.Equal("IIsApplicationPool", DraleDor.DraleDor.CreateAppPool("ElroNexPool").SchemaClassName);
            Assert.Equal("ElroNexPool", DraleDor.DraleDor.CreateAppPool("elronexpool").Name);
            Assert.Single(Directory.GetDirectories(Path.Combine(metabase, "W3SVC", "AppPools")));
        }
    }
}
