using System;
using System.IO;
using System.Threading.Tasks;
using MiriTor.Core;
using Velopack;
using Velopack.Sources;

namespace MiriTor
{
    /// <summary>
    /// Checks for a new release of the viewer while it is running, downloads it in the background,
    /// and installs it when the user closes the app (or right away on request).
    /// </summary>
    internal sealed class Updater
    {
        public const string DefaultFeed = "https://updates.example/visio-viewer";

        readonly UpdateManager _mgr;
        UpdateInfo _ready;

        public Updater()
        {
            // The environment variable can point at a different feed; a rooted path is read as a
            // local folder, anything else as a web address.
            string feed = Environment.GetEnvironmentVariable("MIRITOR_FEED");
            if (string.IsNullOrEmpty(feed)) feed = DefaultFeed;
            IUpdateSource src = Path.IsPathRooted(feed)
                ? new SimpleFileSource(new DirectoryInfo(feed))
                : new SimpleWebSource(feed);
            _mgr = new UpdateManager(src);
        }

        /// <summary>True only for an installed copy – a dev run or a portable exe has no release feed to ask.</summary>
        public bool IsInstalled { get { try { return _mgr.IsInstalled; } catch { return false; } } }

        /// <summary>
        /// Asks the feed for a newer version and downloads it if there is one. Returns the
        /// version number, or null when there is nothing new or the check failed.
        /// </summary>
        public async Task<string> CheckAndDownloadAsync()
        {
            // An uninstalled copy has no release feed to check, so it returns early without
            // trying.
            if (!IsInstalled) { Log.D("update", "not an installed copy: no update check"); return null; }
            try
            {
                // ConfigureAwait(false) lets the work continue off the UI thread; callers must
                // marshal back before touching controls.
                UpdateInfo info = await _mgr.CheckForUpdatesAsync().ConfigureAwait(false);
                if (info == null) { Log.I("update", "up to date (" + _mgr.CurrentVersion + ")"); return null; }
                string v = info.TargetFullRelease.Version.ToString();
                Log.I("update", "downloading " + v);
                await _mgr.DownloadUpdatesAsync(info).ConfigureAwait(false);
                // Set only after the download finishes, so Ready never reports a half-downloaded
                // release.
                _ready = info;
                return v;
            }
            catch (Exception ex) { Log.W("update", "update check failed: " + ex.Message); return null; }
        }

        public bool Ready => _ready != null;

        /// <summary>Restart into the new version right away.</summary>
        public void ApplyAndRestart()
        {
            if (_ready == null) return;
            UpdateInfo info = _ready;
            // Cleared first so a second call, or the exit path, does not try to apply the same
            // release again.
            _ready = null;
            Log.I("update", "restarting into " + info.TargetFullRelease.Version);
            _mgr.ApplyUpdatesAndRestart(info.TargetFullRelease);
        }

        /// <summary>Install after the app has closed: a small helper waits and then starts the new version.</summary>
        public void ApplyOnExit()
        {
            if (_ready == null) return;
            try
            {
                Log.I("update", "installing " + _ready.TargetFullRelease.Version + " after exit");
                // The helper waits for this process to end before installing; the flags come after
                // the release to install.
                _mgr.WaitExitThenApplyUpdates(_ready.TargetFullRelease, true, false);
            }
            catch (Exception ex) { Log.W("update", "update on exit failed: " + ex.Message); }
        }
    }
}
