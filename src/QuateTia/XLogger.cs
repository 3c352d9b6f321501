/*
 * Buffers formatted log lines in a static in-memory list shared by every XLogger in the process
 * and appends them to a log file. Each instance carries a class name and an optional level that
 * falls back to GlobalLogLevel, and Log turns each call into one pipe-separated line. Lines are
 * written when the cache reaches 200 entries, when the instance flushes on every message, or when
 * a five-second timer fires. Every file operation runs under a named mutex through FileLock. Init
 * picks the file location and rotates files, per-key levels can come from logconfig.csv, and
 * Shutdown makes later logging do nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Timers;

namespace QuateTia
{
    public class XLogger
    {
        #region Private Consts

        /// <summary>
        /// Size in bytes, 1 MiB, above which LogRotateUnsafe moves the current file aside.
        /// </summary>
        private const int MaxLogFileSize = 1048576;
        private const int MaxLogCacheSize = 200;
        /// <summary>
        /// Seconds the timer waits before flushing the cache.
        /// </summary>
        private const int MaxLogCacheTime = 5;
        /// <summary>
        /// Number of files kept: the log file plus suffixes .1 and .2.
        /// </summary>
        private const int MaxFileToKeep = 3;

        private const string LogConfigFileName = "logconfig.csv";

        #endregion
        #region Private Static Readonly

        private static readonly string AppName;
        private static readonly int ProcessId;

        /// <summary>
        /// Named mutex, so the lock is shared with other processes opening the same name, not only
        /// with other threads.
        /// </summary>
        private static readonly Mutex LoggerMutex;

        /// <summary>
        /// Read once in the static constructor; null when no config file was found, which makes
        /// every config lookup return null.
        /// </summary>
        private static readonly string[] ConfigLines;

        private static readonly System.Timers.Timer FlushTimer;

        #endregion
        #region Private Static Fields

        /// <summary>
        /// Shared by all instances; replaced with a new list if Clear throws.
        /// </summary>
        private static List<string> logCache;
        private static int numFlushes;
        /// <summary>
        /// Set by Shutdown; after that Log returns at once and InitPrivate throws, which Init
        /// swallows.
        /// </summary>
        private static bool disposed;

        #endregion

        #region Public Static Constructor

        static XLogger()
        {
            var assembly = Assembly.GetEntryAssembly();
            AppName = assembly?.GetName().Name;

            try { ProcessId = Environment.ProcessId; }
            catch { }

            // false means the creating thread does not own the mutex; FileLock takes it for each
            // operation.
            LoggerMutex = new Mutex(false, "QuateTia.XLogger");

            ConfigLines = LoadConfig();

            logCache = new List<string>(MaxLogCacheSize);
            // Elapsed runs Flush on a timer thread. AutoReset stays at its default, so the timer
            // keeps firing every 5 seconds until FlushUnsafe stops it.
            FlushTimer = new System.Timers.Timer(MaxLogCacheTime * 1000);
            FlushTimer.Elapsed += (_, __) => Flush();
        }

        [DefaultValue(typeof(XLoggerLevel), "Info")]
        public static XLoggerLevel GlobalLogLevel { get; set; } = XLoggerLevel.Info;

        #endregion
        #region Private Readonly Members

        private readonly string className;
        private readonly bool flushOnEveryMessages;

        #endregion
        #region Public Static Event

        public static event EventHandler<ErrorEventArgs> GotException;

        #endregion

        #region Public Constructor

        public XLogger(string className, bool flushOnEveryMessages = false)
        {
            this.className = className;
            this.flushOnEveryMessages = flushOnEveryMessages;

            // Null when no config line matches the class name, so LogLevel falls back to
            // GlobalLogLevel.
            LocalLogLevel = GetLogLevelFromConfig(className);
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Null until Init sets it; while null, flushes clear the cache without writing and
        /// GetLogContent returns null.
        /// </summary>
        public static string LogFilePath { get; private set; }

        [DefaultValue(false)]
        public static bool OutputToConsole { get; set; }

        [DefaultValue(true)]
        public bool Enabled { get; set; } = true;

        [DefaultValue(null)]
        public XLoggerLevel? LocalLogLevel { get; set; }
        public XLoggerLevel LogLevel => LocalLogLevel ?? GlobalLogLevel;

        #endregion
        #region Public Statics Methods

        /// <summary>
        /// Lines logged before this call sit in the cache, and a flush while LogFilePath is still
        /// null drops them.
        /// </summary>
        public static void Init(XLoggerLevel logLevel = XLoggerLevel.Info, bool newSession = true,
            bool forcePortableMode = false, bool forceNewFile = false)
        {
            try { InitPrivate(logLevel, newSession, forcePortableMode, forceNewFile); }
            catch { /* if logger cannot log, fail silently */ }
        }
        public static void Shutdown()
        {
            try { ShutdownPrivate(); }
            catch { /* if logger cannot log, fail silently */ }
        }

        public static string[] GetAllLogFilesPaths()
        {
            // Lists only existing files, newest first: the log file, then .1, then .2.
            var paths = new List<string>(MaxFileToKeep);
            for (var i = 0; i < MaxFileToKeep; i++)
            {
                var p = GetLogFilePathFromSeqNumber(i);
                if (File.Exists(p)) paths.Add(p);
            }
            return paths.ToArray();
        }
        public static void DeleteLogFiles() => FileLock(DeleteAllLogFilesUnsafe);

        /// <summary>
        /// The size check runs only when canRotateFile is true; with force, the cache is written
        /// even if the mutex is not obtained within 100 ms.
        /// </summary>
        public static void Flush(bool canRotateFile = true, bool force = false)
            => FileLock(() =>
            {
                if (canRotateFile) ControlFileSizeUnsafe();
                FlushUnsafe();
            }, force);

        public static string GetLogContent(int limit = 160)
        {
            var logPath = LogFilePath;
            if (logPath == null) return null;

            string res = null;
            // Runs under the mutex; if it is not obtained within 100 ms, nothing is read and null
            // is returned.
            FileLock(() =>
            {
                /* flush before reading in current file */
                FlushUnsafe();

                try
                {
                    if (!File.Exists(logPath)) return;
                    // With lines A, B, C and limit 2, Reverse and Take give C, B. The aggregate
                    // builds NewLine+B+NewLine+C, which puts the lines back in file order, and the
                    // trims remove the leading line break.
                    res = File.ReadAllLines(logPath)
                        .Reverse()
                        .Take(limit)
                        .Aggregate(string.Empty, (a, b) => Environment.NewLine + b + a)
                        .Trim('\n')
                        .Trim('\r')
                        .Trim('\n');
                }
                catch (Exception) { /* if cannot */ }
            });
            return res;
        }

        #endregion
        #region Public Methods

        public void StartMethod(string methodName, params object[] parameters) => StartMethod(XLoggerLevel.Info, methodName, parameters);
        /// <summary>
        /// Logs method entry with step 0 at the given level; any value other than the four named
        /// levels is logged as Verbose.
        /// </summary>
        public void StartMethod(XLoggerLevel traceLevel, string methodName, params object[] parameters)
        {
            switch (traceLevel)
            {
                case XLoggerLevel.Error:
                    Error(methodName, 0, parameters);
                    break;
                case XLoggerLevel.Warning:
                    Warn(methodName, 0, parameters);
                    break;
                case XLoggerLevel.Info:
                    Info(methodName, 0, parameters);
                    break;
                case XLoggerLevel.Debug:
                    Debug(methodName, 0, parameters);
                    break;
                default:
                    Verbose(methodName, 0, parameters);
                    break;
            }
        }
        public void Exception(string methodName, Exception ex) => Exception(XLoggerLevel.Error, methodName, ex);
        /// <summary>
        /// Logs with step -1 and the exception under the key Exception, raises GotException, then
        /// writes the cache at once without a size check.
        /// </summary>
        public void Exception(XLoggerLevel traceLevel, string methodName, Exception ex)
        {
            switch (traceLevel)
            {
                case XLoggerLevel.Error:
                    Error(methodName, -1, "Exception", ex);
                    break;
                case XLoggerLevel.Warning:
                    Warn(methodName, -1, "Exception", ex);
                    break;
                case XLoggerLevel.Info:
                    Info(methodName, -1, "Exception", ex);
                    break;
                case XLoggerLevel.Debug:
                    Debug(methodName, -1, "Exception", ex);
                    break;
                default:
                    Verbose(methodName, -1, "Exception", ex);
                    break;
            }

            GotException?.Invoke(this, new ErrorEventArgs(ex));

            Flush(false);
        }

        public void Error(string methodName, int step, params object[] values)
        {
            // Error ignores LogLevel and depends only on Enabled.
            if (Enabled) Log("ERR", methodName, step, values);
        }
        public void Error(string methodName, string text, params object[] values)
        {
            // Prepending gives values ["", text, ...], so the text shows as an empty key, e.g.
            // "|=hello". The extra values must still come in pairs, or the odd total hits the NOT
            // TUPLE marker.
            Error(methodName, -1, values.Prepend(text).Prepend(
                string.Empty).ToArray());
        }

        public void Warn(string methodName, int step, params object[] values)
        {
            // Compared with >=, so Warning lines pass when the effective level is Warning or any
            // level ordered after it.
            if (LogLevel >= XLoggerLevel.Warning && Enabled) Log("WAR", methodName, step, values);
        }
        public void Warn(string methodName, string text, params object[] values)
        {
            Warn(methodName, -1, values.Prepend(text).Prepend(
                string.Empty).ToArray());
        }

        public void Info(string methodName, int step, params object[] values)
        {
            if (LogLevel >= XLoggerLevel.Info && Enabled) Log("INF", methodName, step, values);
        }
        public void Info(string methodName, string text, params object[] values)
        {
            Info(methodName, -1, values.Prepend(text).Prepend(
                string.Empty).ToArray());
        }

        public void Debug(string methodName, int step, params object[] values)
        {
            if (LogLevel >= XLoggerLevel.Debug && Enabled) Log("DEB", methodName, step, values);
        }
        public void Debug(string methodName, string text, params object[] values)
        {
            Debug(methodName, -1, values.Prepend(text).Prepend(
                string.Empty).ToArray());
        }

        public void Verbose(string methodName, int step, params object[] values)
        {
            if (LogLevel >= XLoggerLevel.Verbose && Enabled) Log("VER", methodName, step, values);
        }
        public void Verbose(string methodName, string text, params object[] values)
        {
            Verbose(methodName, -1, values.Prepend(text).Prepend(
                string.Empty).ToArray());
        }

        #endregion

        #region Private Static Methods

        private static string GetProductName(Assembly assembly)
        {
            var attributes = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            return attributes.Length == 0
                ? assembly.GetName().Name
                : ((AssemblyProductAttribute)attributes[0]).Product;
        }

        private static void FileLock(Action action, bool force = false)
        {
            try
            {
                if (LoggerMutex.WaitOne(100))
                {
                    try { action(); }
                    finally { LoggerMutex.ReleaseMutex(); }
                }
                else if (force) action();
            }
            catch (Exception) { /* inner catch */}
        }

        private static bool IsExeStoredOnUsbKey()
        {
            try
            {
                // The root is trimmed of its trailing backslash; any failure, such as a missing
                // entry assembly, counts as not removable.
                var driveInfo = new DriveInfo(Path.GetPathRoot(Assembly.GetEntryAssembly().Location).TrimEnd('\\'));
                return driveInfo.DriveType == DriveType.Removable;
            }
            catch { return false; }
        }

        private static bool FolderIsReadOnly(string folder)
        {
            try
            {
                var path = Path.Combine(folder, "94672.tmp");
                // Writability probe: creating and deleting a file; any failure counts as
                // read-only.
                File.Create(path).Dispose();
                File.Delete(path);
                return false;
            }
            catch { return true; }
        }

        private static void InitPrivate(XLoggerLevel logLevel = XLoggerLevel.Info, bool newSession = true,
            bool forcePortableMode = false, bool forceNewFile = false)
        {
            if (disposed) throw new ObjectDisposedException(nameof(XLogger));
            if (AppName == null) return;

            // A config line keyed by the app name overrides the logLevel argument.
            GlobalLogLevel = GetLogLevelFromConfig(AppName) ?? logLevel;

            var assembly = Assembly.GetEntryAssembly();
            if (assembly == null) return;

            var appPath = Path.GetDirectoryName(assembly.Location);
            var logfileName = GetProductName(assembly) + ".log";
            // The file goes next to the executable when forced, or when the executable is on a
            // removable drive and its folder is writable; otherwise it goes to the temp folder.
            if (forcePortableMode || (IsExeStoredOnUsbKey() && !FolderIsReadOnly(appPath)))
            {
                LogFilePath = Path.Combine(appPath, logfileName);
            }
            else
            {
                try { LogFilePath = Path.Combine(Path.GetTempPath(), logfileName); }
                catch { /* in case of Android, Path.GetTempPath() is not accessible */ }
            }

            // forceNewFile shifts the current file to .1 even when it is under the size limit.
            RotateLogFiles(forceNewFile);

            // This logger flushes each message, so the session banner reaches the file at once.
            var logger = new XLogger(nameof(XLogger), true);

            var version = assembly.GetName().Version;
            if (newSession) logger.Info(nameof(Init), $"******************** {AppName} v{version} ********************");
            logger.StartMethod(XLoggerLevel.Info, nameof(Init), "AppVersion", version, "GlobalLogLevel",
                GlobalLogLevel, "SessionId", Process.GetCurrentProcess().SessionId);
        }
        private static void ShutdownPrivate()
        {
            try
            {
                var logger = new XLogger(nameof(XLogger), true);
                logger.StartMethod(XLoggerLevel.Warning, nameof(Shutdown));
            }
            catch { /* never fails */ }

            // Set before the final flush so anything logged afterward is dropped.
            disposed = true;

            // Forced, so the remaining cache is written even if the mutex is not obtained within
            // 100 ms.
            try { Flush(false, true); }
            catch { /* never fails */ }

            try { FlushTimer.Dispose(); }
            catch { /* never fails */ }

            try { LoggerMutex.Dispose(); }
            catch { /* never fails */ }
        }

        #endregion

        #region Private Static Config-File Methods

        /// <summary>
        /// Looks in the executable's folder first, then under ApplicationData in Quatetia and the
        /// product name; the first file found is used.
        /// </summary>
        private static string[] LoadConfig()
        {
            try
            {
                var assembly = Assembly.GetEntryAssembly();
                var appDir = Path.GetDirectoryName(assembly.Location);
                string[] lines;

                /* try to load config file in appDir first */
                lines = LoadConfigPrivate(appDir);
                if (lines != null) return lines;

                /* otherwise, try to load config file in %AppData% */
                lines = LoadConfigPrivate(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Quatetia",
                    GetProductName(assembly)));
                if (lines != null) return lines;

                /* no config file found */
                return null;
            }
            catch (Exception) { return null; }
        }
        private static string[] LoadConfigPrivate(string folder)
        {
            try
            {
                if (!Directory.Exists(folder)) return null;

                var path = Path.Combine(folder, LogConfigFileName);
                if (!File.Exists(path)) return null;

                return File.ReadAllLines(path);
            }
            catch (Exception) { return null; }
        }
        private static XLoggerLevel? GetLogLevelFromConfig(string key)
        {
            try
            {
                if (ConfigLines == null || key == null) return null;

                // Case-insensitive prefix match, first match wins: key "Pipe" matches both
                // "PipeServer;Debug" and "Pipe;Debug".
                var line = ConfigLines.FirstOrDefault(l => l.ToLower().StartsWith(key.ToLower()));
                if (string.IsNullOrWhiteSpace(line)) return null;

                var parts = line.Split(';');
                // Needs exactly one ';', as in "MyClass;Debug", and the second part must parse as
                // an XLoggerLevel.
                if (parts.Length != 2) return null;
                if (!Enum.TryParse<XLoggerLevel>(parts[1], out var level)) return null;

                return level;
            }
            catch (Exception) { return null; }
        }

        #endregion

        #region Private Static Flush, Control size and rotation Methods

        private static void FlushUnsafe()
        {
            /* stop timer */
            lock (FlushTimer) { FlushTimer.Stop(); }

            // The timer was stopped first, so a size-triggered or explicit flush also ends the
            // pending timed flush until the next Log restarts it.
            lock (logCache)
            {
                if (LogFilePath != null)
                {
                    try { File.AppendAllLines(LogFilePath, logCache); }
                    catch (Exception) { }
                }
                // The cache is cleared whether or not the write succeeded, so lines that failed to
                // write are lost.
                try { logCache.Clear(); }
                catch { logCache = new List<string>(MaxLogCacheSize); }
            }
        }

        private static void DeleteAllLogFilesUnsafe()
        {
            try
            {
                for (var i = 0; i < MaxFileToKeep; i++)
                {
                    var oldPath = GetLogFilePathFromSeqNumber(i);
                    if (File.Exists(oldPath)) File.Delete(oldPath);
                }
            }
            catch (Exception) { }
        }

        private static void ControlFileSizeUnsafe()
        {
            // Post-increment: counts 0 through 40 fail, so the size check runs on every 42nd call,
            // and the counter then restarts at 0.
            if (numFlushes++ > 40 && LogFilePath != null)
            {
                numFlushes = 0;
                LogRotateUnsafe();
            }
        }

        private static void RotateLogFiles(bool force = false) => FileLock(() => LogRotateUnsafe(force));

        private static void LogRotateUnsafe(bool force = false)
        {
            var fileInfo = new FileInfo(LogFilePath);
            if (!fileInfo.Exists) return;
            // Without force, a file of exactly 1048576 bytes is kept, and 1048577 bytes triggers
            // rotation.
            if (!force && fileInfo.Length <= MaxLogFileSize) return;

            try
            {
                /* delete the oldest log file */
                var path = GetLogFilePathFromSeqNumber(MaxFileToKeep - 1);
                // Shifts from the oldest down: with 3 kept, .2 is deleted, .1 moves to .2 and the
                // log file moves to .1, so the next write creates a new log file.
                if (File.Exists(path)) File.Delete(path);

                for (var i = MaxFileToKeep - 2; i >= 0; i--)
                {
                    path = GetLogFilePathFromSeqNumber(i);
                    var newPath = GetLogFilePathFromSeqNumber(i + 1);
                    if (File.Exists(path))
                    {
                        if (File.Exists(newPath)) File.Delete(newPath);
                        File.Move(path, newPath);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sequence 0 is the base path; 1 gives "&lt;path&gt;.1".
        /// </summary>
        private static string GetLogFilePathFromSeqNumber(int seqNumber)
            => (seqNumber > 0 ? $"{LogFilePath}.{seqNumber}" : LogFilePath);
        #endregion
        #region Private logger method
        private void Log(string level, string methodName, int step, params object[] values)
        {
            if (disposed) return;

            // Uses the thread's name when set, otherwise its managed id.
            var threadName = Thread.CurrentThread.Name ?? Environment.CurrentManagedThreadId.ToString();

            // Fields: round-trip ISO 8601 timestamp, process id, level tag, thread, class, method
            // and step, then key=value pairs.
            var text = $"{DateTime.Now:O}|{ProcessId}|{level}|{threadName}|{className}|{methodName}|{step}";
            if (values == null)
            {
                // A null values array replaces the whole line with an empty string.
                text = string.Empty;
            }
            else if (values.Length == 2)
            {
                text = text + $"|{values[0]}={values[1]}";
            }
            else if (values.Length == 4)
            {
                text = text + $"|{values[0]}={values[1]}|{values[2]}={values[3]}";
            }
            else if (values.Length == 6)
            {
                text = text + $"|{values[0]}={values[1]}|{values[2]}={values[3]}|{values[4]}={values[5]}";
            }
            else if (values.Length % 2 != 0)
            {
                // An odd count cannot be paired, so the values are replaced by a marker.
                text = text + "|LOGGER ERROR NOT TUPLE";
            }
            else
            {
                var sb = new StringBuilder();
                for (var i = 0; i < values.Length; i += 2)
                {
                    // Eight or more values: e.g. 8 values give four "k=v|" pieces, and the last
                    // '|' is trimmed.
                    sb.Append($"{values[i]}={values[i + 1]}|");
                }
                text = text + "|" + sb.ToString().TrimEnd('|');
            }

            // Keeps each entry on one file line: CR is removed and LF becomes '-'.
            text = text.Replace("\r", string.Empty).Replace('\n','-');

            /* add text to cache */
            int cacheCount;
            // Locked because Log runs on any thread and the timer flushes on its own thread.
            lock (logCache)
            {
                logCache.Add(text);
                cacheCount = logCache.Count;
            }

            // Flush goes through FileLock without force, so if the mutex stays busy for 100 ms the
            // lines remain cached for a later flush.
            if (flushOnEveryMessages || cacheCount >= MaxLogCacheSize) Flush();
            else lock (FlushTimer) { FlushTimer.Start(); }

            if (OutputToConsole) Trace.WriteLine(text);
        }
        #endregion
    }

    public static class XLoggerExtensions
    {
        /// <summary>
        /// Joins items with commas, writing null items as empty text; returns null for a null
        /// array.
        /// </summary>
        public static string ToStringLogger(this object[] source)
            => source?.Aggregate(string.Empty, (a, b) => a + ((b != null) ? b.ToString() : null) + ",").TrimEnd(',');
        /// <summary>
        /// Lists non-indexed public properties as Name=value, skipping nulls, defaults and empty
        /// strings, with byte arrays shown by their length. Returns null when nothing is left,
        /// otherwise wraps the list in braces, e.g. "{Name=x,Data=16}".
        /// </summary>
        public static string ToString(object obj)
        {
            var propertyNameValuePairsString = obj.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0)
                .Aggregate(string.Empty, (agg, propertyInfo) =>
                {
                    var value = propertyInfo.GetValue(obj, BindingFlags.Instance, null, null, null);
                    if (value == null) return agg;

                    var defaultValue = GetDefaultValueForProperty(propertyInfo);
                    // Boxed Equals: an int 0 matches the 0 from Activator, and a bool true matches
                    // [DefaultValue(true)].
                    if (value.Equals(defaultValue)) return agg;

                    if (value is byte[] bytes)
                    {
                        return $"{agg}{propertyInfo.Name}={bytes.Length},";
                    }

                    var strValue = value.ToString();
                    return string.IsNullOrEmpty(strValue) ? agg : (agg + propertyInfo.Name + "=" + strValue + ",");
                })
                .TrimEnd(',');

            if (string.IsNullOrWhiteSpace(propertyNameValuePairsString)) return null;
            return "{" + propertyNameValuePairsString + "}";
        }
        public static object GetDefaultValueForProperty(PropertyInfo property)
        {
            /* does it have a default value attribute? */
            var att = Attribute.GetCustomAttribute(property, typeof(DefaultValueAttribute)) as DefaultValueAttribute;
            if (att != null) return att.Value;

            /* return the default value if exists */
            var type = property.PropertyType;
            // Reference types default to null; value types get a new zeroed instance, such as 0 or
            // false.
            return !type.IsValueType ? null : Activator.CreateInstance(type);
        }
    }
}
