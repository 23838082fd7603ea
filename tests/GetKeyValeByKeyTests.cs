/*
 * Checks GetKeyValeByKey on one connection string: keys match without regard to case, a value
 * keeps any '=' after the first (Password=a=b gives a=b), and a missing key gives an empty string.
 */
using Xunit;

namespace Tests
{
    public class GetKeyValeByKeyTests
    {
        [Fact]
        public void GivesTheValueOfAKeyInAConnectionString()
        {
            string connstring = "Persist Security Info=False;Data Source=db1;database=ElroNex;User ID=sa;Password=a=b;Packet Size=4096";
            Assert.Equal("sa", DraleDor.DraleDor.GetKeyValeByKey(connstring, "user id"));
            Assert.Equal("ElroNex", DraleDor.DraleDor.GetKeyValeByKey(connstring, "Database"));
            Assert.Equal("a=b", DraleDor.DraleDor.GetKeyValeByKey(connstring, "Password"));
            Assert.Equal("", DraleDor.DraleDor.GetKeyValeByKey(connstring, "Timeout"));
        }
    }
}
