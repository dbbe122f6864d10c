/*
 * Checks how WatchItem settles its status and watcher by whether its folder exists. A missing
 * folder keeps NoExist and has no watcher, whatever status is set. An existing folder takes
 * IsParent or IsChild as set, and its watcher raises events as IsParent but not as IsChild. The
 * two empty handlers fill the constructor's event parameters.
 */
using System;
using System.IO;
using Xunit;

namespace AlarmDisk.Tests
{
    public class WatchItemTests
    {
        static void Ignore(object sender, FileSystemEventArgs e) { }
        static void IgnoreRename(object sender, RenamedEventArgs e) { }

        [Fact]
        public void MissingFolderIsNoExistWhateverStatusIsAsked()
        {
            // FileSysWatch lists a missing folder as NoExist; it gets no watcher.
            string missing = Path.Combine(Path.GetTempPath(), "AlarmDiskMissing" + Guid.NewGuid().ToString("N"));
            // A new GUID in the folder name keeps the folder from already existing.
            using (WatchItem item = new WatchItem(missing, true, WatchItemStatus.NoExist, Ignore, IgnoreRename))
            {
                Assert.Null(item.Watcher);
                item.Status = WatchItemStatus.IsParent;
                Assert.Equal(WatchItemStatus.NoExist, item.Status);
                item.Status = WatchItemStatus.IsChild;
                Assert.Equal(WatchItemStatus.NoExist, item.Status);
            }
        }

        [Fact]
        public void ExistingFolderKeepsIsParentOrIsChildAndOnlyAParentWatches()
        {
            string folder = Path.Combine(Path.GetTempPath(), "AlarmDiskWatch" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                using (WatchItem item = new WatchItem(folder, true, WatchItemStatus.IsParent, Ignore, IgnoreRename))
                {
                    Assert.Equal(WatchItemStatus.IsParent, item.Status);
                    Assert.True(item.Watcher.EnableRaisingEvents);

                    item.Status = WatchItemStatus.IsChild;
                    Assert.Equal(WatchItemStatus.IsChild, item.Status);
                    Assert.False(item.Watcher.EnableRaisingEvents);
                }
            }
            finally
            {
                // Deleted recursively in finally, so the folder goes even when an assert fails.
                Directory.Delete(folder, true);
            }
        }
    }
}
