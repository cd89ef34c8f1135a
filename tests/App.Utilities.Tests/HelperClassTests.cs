/*
 * Tests for the smaller App.Utilities classes. AppConfig reads a key=value file beside the
 * executable, and xcleaner runs a stored callback once its holder is collected. xdic and xdic<T>
 * give defaults for missing keys, xlocker is a lock shared across instances, and xpool hands items
 * back or makes new ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using App.Utilities;
using Xunit;

public class HelperClassTests
{
    [Fact]
    public void config_file_gives_values_and_defaults()
    {
        // AppConfig.Default reads the file named like the executable but with a .cfg extension.
        string file = Path.ChangeExtension(AppHelpers.executable_path, ".cfg");
        // Spaces around "=" are trimmed and blank lines are skipped. A line is split at its first
        // "=" only, so the url keeps its "?a=b".
        File.WriteAllLines(file, new[] { "name = value", "", "port=8080", "url=http://h/?a=b" });
        try
        {
            AppConfig cfg = AppConfig.Default;
            Assert.Equal("value", cfg.GetString("name"));
            Assert.Equal("http://h/?a=b", cfg.GetString("url"));
            // A missing key gives an empty string, or the given default.
            Assert.Equal(string.Empty, cfg.GetString("missing"));
            Assert.Equal("d", cfg.GetString("missing", "d"));
            Assert.Equal(8080, cfg.GetInt32("port"));
            // A value that is not a number gives -1 from GetInt32, while a missing key with a
            // default gives that default.
            Assert.Equal(-1, cfg.GetInt32("name"));
            Assert.Equal(5, cfg.GetInt32("missing", 5));

            // A config file that does not exist gives empty values instead of throwing.
            Assert.Equal(string.Empty, new AppConfig(file + ".none").GetString("name"));
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// memo's result is dropped at once. NoInlining keeps the call in its own frame, so nothing it
    /// made stays reachable from the test method while the collections run.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void memo_and_forget(Action done)
    {
        xcleaner.memo(() => done());
    }

    [Fact]
    public void cleaner_runs_when_collected()
    {
        bool cleaned = false;
        memo_and_forget(() => cleaned = true);
        // There are up to 10 rounds of collection and finalization, stopping as soon as the
        // callback has run. The callback is expected during finalization, which is why each round
        // waits for pending finalizers.
        for (int i = 0; i < 10 && !cleaned; ++i)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        Assert.True(cleaned);
    }

    [Fact]
    public void default_dictionaries_give_empty_values()
    {
        // xdic takes its contents as key, value pairs. A missing key reads as an empty string, and
        // an odd argument count throws ArgumentOutOfRangeException.
        xdic dic = new xdic("a", "1");
        Assert.Equal("1", dic["a"]);
        Assert.Equal(string.Empty, dic["missing"]);
        Assert.Throws<ArgumentOutOfRangeException>(() => new xdic("a"));

        // The generic form gives an empty new List for a missing key, rather than null.
        xdic<List<int>> lists = new xdic<List<int>>();
        Assert.Empty(lists["missing"]);
        lists["x"] = new List<int> { 1 };
        Assert.Single(lists["x"]);
    }

    [Fact]
    public void second_lock_fails_while_the_first_is_held()
    {
        xlocker first = new xlocker();
        xlocker second = new xlocker();
        Assert.True(first.get_lock());
        try
        {
            // The lock is shared by all xlocker instances: a second instance fails while the first
            // holds it. The first cannot take it again either, so a repeat get_lock is refused.
            Assert.False(second.get_lock());
            Assert.False(first.get_lock());
        }
        finally
        {
            first.release_lock();
        }
        Assert.True(second.get_lock());
        second.release_lock();
    }

    [Fact]
    public void pool_gives_pushed_item_else_new()
    {
        xpool<List<int>> pool = new xpool<List<int>>(2);
        // Pop on an empty pool makes a new item. After a Push, the same object comes back, and the
        // next Pop makes a new one again.
        List<int> item = pool.Pop();
        Assert.NotNull(item);
        item.Add(1);
        pool.Push(item);
        Assert.Same(item, pool.Pop());
        Assert.NotSame(item, pool.Pop());
        Assert.Throws<ArgumentNullException>(() => pool.Push(null));
    }
}
