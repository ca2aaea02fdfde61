/*
 * Watches one configuration file and calls a supplied callback when that file's size or last-write
 * time changes. The constructor creates the file's directory if it is missing and starts the
 * watcher at once. While a change is being handled, event raising is paused, so further changes
 * during the wait or the callback are not reported. Dispose stops the watcher and is safe to call
 * more than once.
 */
using System;
using System.IO;
using System.Threading;
using N90.Shared.Services;

namespace N90.Service
{
    public class ConfigurationWatcher : IDisposable
    {
        private readonly FileSystemWatcher _watcher;
        private readonly string _configPath;
        private readonly Action _onConfigChanged;
        private bool _disposed;

        public ConfigurationWatcher(string configPath, Action onConfigChanged)
        {
            _configPath = configPath;
            _onConfigChanged = onConfigChanged;

            // 确保目录存在
            var directory = Path.GetDirectoryName(configPath);
            // configPath needs a directory part, because that directory is both created here and
            // watched below.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The watcher observes the whole directory, and the Filter narrows its events to the
            // configured file name.
            _watcher = new FileSystemWatcher(directory)
            {
                Filter = Path.GetFileName(configPath),
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
                EnableRaisingEvents = true
            };

            _watcher.Changed += OnConfigFileChanged;
            Logger.LogInfo($"Configuration watcher initialized for: {configPath}");
        }

        /// <summary>
        /// Runs on a watcher callback thread, not on the thread that built this object; a failure
        /// in the callback is logged here rather than rethrown.
        /// </summary>
        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                // 防止重复触发
                _watcher.EnableRaisingEvents = false;

                Thread.Sleep(100); // 等待文件完全写入

                Logger.LogInfo($"Configuration file changed: {e.FullPath}");
                _onConfigChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.LogInfo($"Error handling config file change: {ex.Message}");
            }
            finally
            {
                // Re-enabling in finally keeps watching alive even when the callback throws.
                _watcher.EnableRaisingEvents = true;
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _watcher?.Dispose();
                _disposed = true;
                Logger.LogInfo("Configuration watcher disposed");
            }
        }
    }
}
