/*
 * A hardcoded LicenseBox skips blank and comment lines, keeps a refused line as an Invalid set,
 * and reports it through LastReadError.
 */
namespace Brimerel.Exactive.Licensing.Tests
{
    using Xunit;

    public class HardcodedTests
    {
        [Fact]
        public void ListSkipsCommentsAndKeepsRefusedLinesAsInvalid()
        {
            using (var box = new LicenseBox(new[] { "", "  # a comment", Behind.Line }))
            {
                var set = Assert.Single(box.Licenses);
                Assert.Equal(LicenseTargetType.Invalid, set.TargetType);
                Assert.Equal(LicenseSourceType.Hardcoded, set.SourceType);
                Assert.Equal("License set contains invalid licenses.", box.LastReadError);

                // Adding a comment returns true and adding a refused line returns false, yet
                // together they raise the count from one to two.
                Assert.True(box.Add("# nothing to add"));
                Assert.False(box.Add(Behind.OtherLine));
                Assert.Equal(2, box.Licenses.Count);
            }
        }
    }
}
