/*
 * Writes timestamped debug messages to one plugin log file under App_Data/Logs, and lets callers
 * get its path, read it or delete it. Every instance shares one static lazily resolved path and
 * one static semaphore, so appends, reads and deletion from any instance never overlap. A message
 * is appended only when the instance was built with debug output on. Once the file grows past 10
 * MB it is deleted before the next write, so the log starts over rather than rotating. Exceptions
 * while writing, clearing or reading are swallowed.
 */
namespace MelveVo.Plugin.Misc.FortnoxIntegration.Logger
{
    public class ZENDATRALogger
    {
        /// <summary>
        /// A count of one makes this an async-capable mutex, so WaitAsync callers queue instead of
        /// blocking threads.
        /// </summary>
        private static readonly SemaphoreSlim _fileLock
            = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Checked only before an append, so the file can exceed this by one message; a file past
        /// it is deleted, not trimmed.
        /// </summary>
        private const long MaxLogFileSize = 10 * 1024 * 1024; // 10 MB

        private readonly bool _showDebugInfo;
        private static string? _logFilePath;

        public ZENDATRALogger(bool showDebugInfo = false)
        {
            _showDebugInfo = showDebugInfo;
        }

        /// <summary>
        /// Built on first use and cached for the process, so the engine's file provider must be
        /// resolvable by then. Dots are stripped from the system name, e.g. "My.Plugin" maps
        /// "~/App_Data/Logs/MyPlugin_Log.txt"; an empty result falls back to the fixed name.
        /// </summary>
        private static string LogFilePath
        {
            get
            {
                if (_logFilePath == null)
                {
                    var systemName = PluginLog.SystemName
                        .Replace(".", "");
                    if (systemName.Length == 0)
                    {
                        systemName = "FortnoxPlugin";
                    }
                    _logFilePath = Nop.Core.Infrastructure.EngineContext.Current
                        .Resolve<Nop.Core.Infrastructure.INopFileProvider>()
                        .MapPath($"~/App_Data/Logs/{systemName}_Log.txt");
                }
                return _logFilePath;
            }
        }

        public async Task LogMessageAsync(string message)
        {
            try
            {
                // Returns before taking the lock, so a disabled instance never waits on the file.
                if (!_showDebugInfo)
                {
                    return;
                }

                // "g" is the current culture's short date and time, and the message starts on the
                // line after it.
                message = $"{DateTime.Now.ToString("g")}" +
                          $"{Environment.NewLine}" +
                          $"{message}";

                await _fileLock.WaitAsync();
                try
                {
                    var logFile = new FileInfo(LogFilePath);
                    // Creates the Logs folder when absent and does nothing when it exists, so the
                    // first write can succeed.
                    logFile.Directory.Create();
                    if (logFile.Exists && logFile.Length > MaxLogFileSize)
                    {
                        logFile.Delete();
                    }

                    // Append creates the file when missing, and FileShare.Read lets readers open
                    // it during the write.
                    using (var fs = new FileStream(
                        logFile.FullName,
                        FileMode.Append,
                        FileAccess.Write,
                        FileShare.Read))
                    {
                        using (var sw = new StreamWriter(fs))
                        {
                            await sw.WriteLineAsync(message);
                        }
                    }
                }
                finally
                {
                    // Released in finally, so a failed write cannot leave the lock held and stall
                    // all later logging.
                    _fileLock.Release();
                }
            }
            catch
            {
            }
        }

        public void ClearLogFile()
        {
            // Blocks the calling thread until any pending append or read finishes.
            _fileLock.Wait();
            try
            {
                var logFile = new FileInfo(LogFilePath);
                if (logFile.Exists)
                {
                    logFile.Delete();
                }
            }
            catch
            {
            }
            finally
            {
                _fileLock.Release();
            }
        }

        /// <summary>
        /// Gets the full path to the log file
        /// </summary>
        public string GetLogFilePath()
        {
            return LogFilePath;
        }

        /// <summary>
        /// Reads the entire log file contents asynchronously
        /// </summary>
        public async Task<byte[]> ReadAllBytesAsync()
        {
            await _fileLock.WaitAsync();
            try
            {
                var path = LogFilePath;
                if (!File.Exists(path))
                {
                    // Same null as on a read error, so callers cannot tell a missing file from a
                    // failed read.
                    return null;
                }
                return await File.ReadAllBytesAsync(path);
            }
            catch
            {
                return null;
            }
            finally
            {
                _fileLock.Release();
            }
        }
    }
}
