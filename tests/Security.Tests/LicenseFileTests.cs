/*
 * Tests LicenseFile against real files in fresh temporary folders, covering reading, following
 * edits, deletion and restoration on disk, a missing file, and writing. Changes are picked up in
 * the background, so the change test polls with WaitFor rather than asserting at once.
 */
namespace Brimerel.Exactive.Licensing.Tests
{
    using System;
    using System.IO;
    using System.Threading;
    using Xunit;

    public class LicenseFileTests
    {
        /// <summary>
        /// Polls every 50 ms for up to 15 seconds, then asserts once more so that a timeout fails
        /// the test.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!condition() && DateTime.UtcNow < deadline)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void FileIsReadAndFollowsChangesRemovalAndReturn()
        {
            var path = Path.Combine(Behind.TempFolder(), LicenseFile.NewDefaultName);
            File.WriteAllLines(path, new[] { "# header", Behind.Line });
            using (var file = new LicenseFile(path))
            {
                Assert.Single(file.Licenses);
                // The comment line is skipped, so one set is read, and the refused line makes the
                // error name the full path.
                Assert.Equal("Some content of " + Path.GetFullPath(path) + " is invalid.", file.LastReadError);
                Assert.Equal(LicenseSourceType.Harddisk, file.Source.Type);
                var rechecks = 0;
                // The count is raised with Interlocked because the handler may run on another
                // thread than the test.
                file.NeedsRecheck += (sender, e) => Interlocked.Increment(ref rechecks);

                File.WriteAllLines(path, new[] { Behind.Line, Behind.OtherLine });
                WaitFor(() => file.Licenses.Count == 2);
                Assert.True(rechecks > 0);

                File.Delete(path);
                WaitFor(() => file.Licenses.Count == 0);
                // After deletion the sets are dropped and the source reports MediaRemoved.
                Assert.Equal(LicenseCheckResult.MediaRemoved, file.Source.Check(DateTime.Now));
                Assert.Equal("File " + Path.GetFullPath(path) + " does not exist.", file.LastReadError);

                File.WriteAllLines(path, new[] { Behind.Line });
                WaitFor(() => file.Licenses.Count == 1);
                // Restoring the file does not bring the source back to Valid; it reports
                // MediaContentChanged.
                Assert.Equal(LicenseCheckResult.MediaContentChanged, file.Source.Check(DateTime.Now));
            }
        }

        [Fact]
        public void MissingFileGivesReadError()
        {
            var path = Path.Combine(Behind.TempFolder(), "none.txt");
            using (var file = new LicenseFile(path))
            {
                Assert.Empty(file.Licenses);
                // A missing file throws nothing: the list is empty and the error names the path as
                // given.
                Assert.Equal("File " + path + " does not exist.", file.LastReadError);
            }
        }

        [Fact]
        public void WriteRefusesInvalidSetsAndWritesHeaderForEmptyBunch()
        {
            var folder = Behind.TempFolder();
            var invalidPath = Path.Combine(folder, "invalid.txt");
            File.WriteAllLines(invalidPath, new[] { Behind.Line });
            using (var file = new LicenseFile(invalidPath))
            {
                // Write refuses while a refused set is held, records why, and leaves the file
                // unchanged.
                file.Write();
                Assert.Equal("Some content of " + invalidPath + " is invalid which inhibits writing.", file.LastWriteError);
                Assert.Equal(new[] { Behind.Line }, File.ReadAllLines(invalidPath));
            }

            var emptyPath = Path.Combine(folder, "empty.txt");
            using (var file = new LicenseFile(emptyPath))
            {
                // A file with no sets is still written, as two header comments and a blank line.
                file.Write();
                Assert.Null(file.LastWriteError);
                Assert.Equal(new[] { "# This is a Brimerel license file of Exactive instrument models.", "# You must not modify this file.", "" }, File.ReadAllLines(emptyPath));
            }
        }

        [Fact]
        public void WriteKeepsOnlyTheLatestExpiryOfADuplicatedLicense()
        {
            var path = Path.Combine(Behind.TempFolder(), "dup.txt");
            var duplicate = Behind.Line.Replace("c2ln", "ZHVw");
            using (var file = new LicenseFile(path))
            {
                // Both lines carry the same license and differ only in signature; the expiry in
                // twenty days outlasts the one in ten, so only that line is written.
                Assert.True(file.Add(Behind.Give(LicenseSet.CreateFrom(Behind.Line, file.Source), Behind.Regular(), DateTime.Now.AddDays(20))));
                Assert.True(file.Add(Behind.Give(LicenseSet.CreateFrom(duplicate, file.Source), Behind.Regular(), DateTime.Now.AddDays(10))));

                file.Write();

                Assert.Null(file.LastWriteError);
                var written = File.ReadAllText(path);
                Assert.Contains(Behind.Line, written);
                Assert.DoesNotContain(duplicate, written);
            }
        }
    }
}
