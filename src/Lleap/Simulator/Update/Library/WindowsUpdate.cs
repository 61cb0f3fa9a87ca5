/*
 * Holds Windows Update data. WindowsUpdates lists available items, each with downloads, nested
 * bundles and superseded ids. AvailableWindowsUpdatesSummary condenses such a list into a count
 * and a total size. The remaining classes carry running progress, per-item install outcomes and
 * automatic-update policy values.
 */
using System;
using System.Collections.Generic;
using Lleap.Simulator.Update.Library.Enums;

namespace Lleap.Simulator.Update.Library
{
    public class RunningWindowsUpdatesSummary
    {
        public bool searching { get; set; }
        public bool downloading { get; set; }
        public bool installing { get; set; }
        public bool repairing { get; set; }
        public int progress { get; set; }
        public string current_update_installing { get; set; }
    }

    public class AvailableWindowsUpdatesSummary
    {
        /// <summary>
        /// Leaves the count and size at 0 and date_checked at construction time.
        /// </summary>
        public AvailableWindowsUpdatesSummary()
        {
        }

        /// <summary>
        /// Counts and sums top-level items only; bundles inside an item add nothing. For example,
        /// items of size 100 and 250 give updates_available 2 and download_size 350. A null
        /// available list makes the foreach throw a NullReferenceException.
        /// </summary>
        public AvailableWindowsUpdatesSummary(WindowsUpdates updates)
        {
            date_checked = updates.date_checked;
            error = updates.error;
            foreach (var item in updates.available)
            {
                _updates_available++;
                _download_size += item.size;
            }
        }

        private int _updates_available;
        /// <summary>
        /// Read-only and set only by the constructor, so a deserialized summary keeps 0 for this
        /// value.
        /// </summary>
        public int updates_available
        {
            get { return _updates_available; }
        }

        private long _download_size;
        public long download_size
        {
            get { return _download_size; }
        }

        /// <summary>
        /// Local time from DateTime.Now. The copying constructor overwrites it with the source's
        /// date_checked.
        /// </summary>
        public DateTime date_checked { get; set; } = DateTime.Now;

        public string error { get; set; }

        /// <summary>
        /// Returns true if this item or any bundle at any depth has at least one download. It walks
        /// every bundle, even after a match.
        /// </summary>
        private bool GotDownloads(WindowsUpdateItem item)
        {
            var got_downloads = false;

            got_downloads |= item.downloads.Count > 0;

            foreach (var bundle_item in item.bundles)
            {
                got_downloads |= GotDownloads(bundle_item);
            }

            return got_downloads;
        }
    }

    public class WindowsUpdates
    {
        public DateTime date_checked { get; set; } = DateTime.Now;

        public List<WindowsUpdateItem> available { get; set; } = new List<WindowsUpdateItem>();

        public string error { get; set; }
    }

    public class WindowsUpdateItem
    {
        public bool is_downloaded { get; set; }

        public List<WindowsUpdateItemDownload> downloads { get; set; } = new List<WindowsUpdateItemDownload>();
        public List<WindowsUpdateItem> bundles { get; set; } = new List<WindowsUpdateItem>();

        public List<string> supersedes { get; set; } = new List<string>();

        public string id { get; set; }
        public string title { get; set; }
        public string description { get; set; }

        /// <summary>
        /// Stored as long and summed into the long download_size, so totals above int range still
        /// fit.
        /// </summary>
        public long size { get; set; }
    }

    public class WindowsUpdateItemDownload
    {
        public string url { get; set; }
    }

    public class WindowsUpdateInstallResults
    {
        public List<WindowsUpdateItemInstallResult> items { get; set; } = new List<WindowsUpdateItemInstallResult>();
    }

    public class WindowsUpdateItemInstallResult
    {
        public string title { get; set; }
        public string id { get; set; }
        public bool success { get; set; }
    }

    public class WindowsUpdateStatusDto
    {
        /// <summary>
        /// Both values are nullable, so a setting that was not read stays null instead of taking
        /// the first enum value or false.
        /// </summary>
        public AUOptions? AUOptions { get; set; }
        public bool? NoAutoRebootWithLoggedOnUsers { get; set; }
    }
}
