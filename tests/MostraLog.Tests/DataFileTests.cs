/*
 * Tests that MostraLogDataSet.DownloadFiles copies logger text files into a per-device folder
 * under a storage root and reports progress. They also check that it refuses files without a
 * status line or whose status line would lead outside the storage, and that it leaves no temporary
 * file behind. A last test checks that a device folder's three-state check box follows its files.
 * Each test instance gets its own temp folder, removed in Dispose, and every file written by Write
 * starts with a marker unique to that instance, which TempFileLeft searches for among the system's
 * .tmp files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cyviria.MostraLog.Model;
using Cyviria.MostraLog.ViewModel;
using Xunit;

namespace MostraLog.Tests
{
    public class DataFileTests : IDisposable
    {
        /// <summary>
        /// Tab-separated device ID and name; the copies are expected in a folder named "16020047
        /// Lab", built from these two values.
        /// </summary>
        const string Status = "Device-ID 16020047\tDevice name Lab";
        /// <summary>
        /// One record in the logger's tab-separated form with comma decimals, repeated by Write to
        /// give files of any size.
        /// </summary>
        const string Data = "11.03.2024\t08:00:00\tC\t44,0\t21,8C\t9,0C\t8,4\t0\t0\t---\t---\t---\t---\t0\t0\t30,0C\t10,0C\t70,0\t30,0";
        /// <summary>
        /// Created as the field initializes, so each test instance starts with a fresh, empty
        /// folder.
        /// </summary>
        readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mlt" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// A new GUID per instance, so a .tmp file containing it can only come from copying this
        /// instance's files.
        /// </summary>
        readonly string marker = Guid.NewGuid().ToString();

        /// <summary>
        /// Recursive, so the store folders made by the downloads go as well.
        /// </summary>
        public void Dispose() => Directory.Delete(root, true);

        /// <summary>
        /// Writes the marker, then firstLine, then records copies of Data, creating parent folders
        /// first; Write("big.txt", Status, 500) gives a 502-line file.
        /// </summary>
        string Write(string relativePath, string firstLine, int records = 1)
        {
            var path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, new[] { marker, firstLine }.Concat(Enumerable.Repeat(Data, records)));
            return path;
        }

        /// <summary>
        /// Scans every *.tmp file in the system temp folder; a file that throws IOException while
        /// being read is counted as not left.
        /// </summary>
        bool TempFileLeft() => Directory.GetFiles(Path.GetTempPath(), "*.tmp").Any(f =>
        {
            try { return File.ReadAllText(f).Contains(marker); }
            catch (IOException) { return false; }
        });

        [Fact]
        public void DownloadFilesCopiesIntoDeviceFolderWithProgress()
        {
            // 500 records make big's copy larger than small's, so sorting the copies by length
            // puts it first.
            var big = Write("big.txt", Status, 500);
            var small = Write("small.txt", Status);
            var progress = new List<double>();
            // The last argument is the cancel check; returning false means the copy is never
            // cancelled.
            MostraLogDataSet.DownloadFiles(new[] { big, small }, Path.Combine(root, "store"), progress.Add, () => false);

            var copies = Directory.GetFiles(Path.Combine(root, "store", "16020047 Lab")).OrderByDescending(f => new FileInfo(f).Length).ToArray();
            Assert.Equal(2, copies.Length);
            // Copy names are the folder name, a date, and a time with dashes, with an optional
            // three-digit fraction of a second.
            Assert.All(copies, f => Assert.Matches(@"^16020047 Lab \d{4}-\d\d-\d\d \d\d-\d\d-\d\d(\.\d{3})?\.txt$", Path.GetFileName(f)));
            Assert.Equal(File.ReadAllLines(big), File.ReadAllLines(copies[0]));
            Assert.Equal(File.ReadAllLines(small), File.ReadAllLines(copies[1]));
            Assert.Contains(progress, p => p > 0 && p < 1);
            // Progress must pass through a value strictly between 0 and 1 and end at exactly 1.
            Assert.Equal(1, progress.Last());
        }

        [Fact]
        public void DownloadFilesStopsAtFileWithoutStatusLineOrOnCancel()
        {
            var store = Path.Combine(root, "store");
            var good = Write("good.txt", Status);
            // Data in place of the status line is what makes this file fail.
            var bad = Write("bad.txt", Data);
            Assert.Throws<InvalidOperationException>(() => MostraLogDataSet.DownloadFiles(new[] { good, bad }, store, p => { }, () => false));
            // good was copied before bad failed, so exactly one copy stays and no temporary file
            // remains.
            Assert.Single(Directory.GetFiles(Path.Combine(store, "16020047 Lab")));
            Assert.False(TempFileLeft());

            // A cancel check returning true aborts the call with the same exception type and adds
            // no second copy.
            Assert.Throws<InvalidOperationException>(() => MostraLogDataSet.DownloadFiles(new[] { good }, store, p => { }, () => true));
            Assert.Single(Directory.GetFiles(Path.Combine(store, "16020047 Lab")));
            Assert.False(TempFileLeft());
        }

        [Fact]
        public void DownloadFilesRefusesStatusLineLeadingOutsideStorage()
        {
            // An ID that is an absolute path under root, a name climbing out with "../", and an ID
            // leading to a sibling "store2" folder.
            var lines = new[] { "Device-ID " + root + "/a\tDevice name x", "Device-ID 1\tDevice name ../../../b", "Device-ID ../store2\tDevice name x" };
            foreach (var line in lines)
            {
                var source = Write("source.txt", line);
                Assert.Throws<InvalidOperationException>(() => MostraLogDataSet.DownloadFiles(new[] { source }, Path.Combine(root, "store"), p => { }, () => false));
                // After each refusal, the only entry anywhere under root is the source file
                // itself, so not even the store folder was made.
                Assert.Equal(new[] { source }, Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void CheckingDeviceFolderChecksSelectableFiles()
        {
            var folder = new DeviceFolderViewModel(Path.Combine(root, "16020047 Lab"));
            var files = new[] { "a", "b", "c" }.Select(n => new DataFileViewModel(Path.Combine(folder.FullPath, n + ".txt"))).ToArray();
            foreach (var file in files)
                folder.Files.Add(file);
            // An unselectable file is skipped when the folder is checked and does not hold the
            // folder in the mixed state.
            files[2].IsSelectable = false;

            folder.IsChecked = true;
            Assert.Equal(new[] { true, true, false }, files.Select(f => f.IsChecked));
            files[1].IsChecked = false;
            // One selectable file unchecked among checked ones puts the folder in the mixed state,
            // null.
            Assert.Null(folder.IsChecked);
            // Setting the folder to null ends as false and unchecks every file, including the
            // unselectable one.
            folder.IsChecked = null;
            Assert.False(folder.IsChecked);
            Assert.All(files, f => Assert.False(f.IsChecked));
            files[2].IsSelectable = true;
            foreach (var file in files)
                file.IsChecked = true;
            Assert.True(folder.IsChecked);
        }
    }
}
