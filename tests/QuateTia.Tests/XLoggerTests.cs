using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Xunit;

namespace QuateTia.Tests;

/// <summary>
/// Tests of the logger. <see cref="XLogger.Shutdown"/> disables it for the whole process, so it is not called.
/// </summary>
public class XLoggerTests
{
    /// <summary>
    /// Messages at or above the level reach the log file, the others don't
    /// </summary>
    [Fact]
    public void LevelFiltersLogFile()
    {
        XLogger.Init(XLoggerLevel.Info);
        var logger = new XLogger(nameof(XLoggerTests), true);
        // GUIDs keep the checks from matching text that other tests wrote to the same log.
        string kept = Guid.NewGuid().ToString(), dropped = Guid.NewGuid().ToString();

        logger.Info(nameof(this.LevelFiltersLogFile), 1, "kept", kept);
        // Debug is below the Info level set by Init, so this message must not appear.
        logger.Debug(nameof(this.LevelFiltersLogFile), 2, "dropped", dropped);

        Assert.Contains(kept, File.ReadAllText(XLogger.LogFilePath));
        Assert.Contains(kept, XLogger.GetLogContent());
        Assert.DoesNotContain(dropped, XLogger.GetLogContent());
    }

    /// <summary>
    /// A logged exception is raised to the listeners
    /// </summary>
    [Fact]
    public void ExceptionRaisesGotException()
    {
        var ex = new InvalidOperationException("boom");
        bool raised = false;
        // The handler compares with this exact instance, and `|=` keeps a match even if other
        // exceptions are raised afterwards.
        EventHandler<ErrorEventArgs> handler = (_, e) => raised |= e.GetException() == ex;
        XLogger.GotException += handler;
        try
        {
            new XLogger(nameof(XLoggerTests)).Exception(nameof(this.ExceptionRaisesGotException), ex);
        }
        finally
        {
            // The event is static, so the handler is removed even when logging throws, to keep it
            // from outliving the test.
            XLogger.GotException -= handler;
        }

        Assert.True(raised);
    }

    /// <summary>
    /// A process with no entry assembly can still log, before and without <see cref="XLogger.Init"/>
    /// </summary>
    [Fact]
    public void LogsWithoutEntryAssembly()
    {
        /* this process's own logger is set up first, so that the other tests keep their entry assembly */
        RuntimeHelpers.RunClassConstructor(typeof(XLogger).TypeHandle);
        // The entry assembly belongs to the whole process, so it is saved and always restored for
        // the other tests.
        var entry = Assembly.GetEntryAssembly();
        try
        {
            Assembly.SetEntryAssembly(null);
            // A new load context gives a second XLogger with its own static state, so its static
            // constructor runs while the entry assembly is null.
            var type = new AssemblyLoadContext(nameof(this.LogsWithoutEntryAssembly))
                .LoadFromAssemblyPath(typeof(XLogger).Assembly.Location).GetType(typeof(XLogger).FullName!)!;
            var logger = Activator.CreateInstance(type, nameof(XLoggerTests), false);
            // Reflection is needed because the type from the other load context is not the XLogger
            // compiled into this test.
            type.GetMethod(nameof(XLogger.Info), [typeof(string), typeof(int), typeof(object[])])!
                .Invoke(logger, [nameof(this.LogsWithoutEntryAssembly), 1, new object[] { "key", "value" }]);
        }
        finally
        {
            Assembly.SetEntryAssembly(entry);
        }
    }

    /// <summary>
    /// Dumping an object lists its properties and passes over its indexer
    /// </summary>
    [Fact]
    public void ToStringSkipsIndexers()
    {
        // A `List<int>` has an indexer; after one Add its capacity is 4.
        Assert.Equal("{Capacity=4,Count=1}", XLoggerExtensions.ToString(new List<int> { 1 }));
    }
}
