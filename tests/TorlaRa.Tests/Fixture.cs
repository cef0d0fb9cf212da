using TorlaRa.Core;

namespace TorlaRa.Tests;

internal static class Fixture
{
    /// <summary>
    /// Each call creates a new uniquely named temporary folder. Nothing here deletes it.
    /// </summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("torlara-").FullName;

    public static Store NewStore() => new(Path.Combine(NewFolder(), "torlara.sqlite"));

    /// <summary>A store with one client (USD 100/h) and one project that inherits its rate.</summary>
    public static (Store Store, long Client, long Project) WithProject()
    {
        var store = NewStore();
        var client = store.SaveClient(0, "Northwind", "usd", 100);
        return (store, client, store.SaveProject(0, client, "Website", null));
    }

    /// <summary>
    /// Builds an on-the-hour instant in March 2026 at UTC. Day 31 is valid.
    /// </summary>
    public static DateTimeOffset Utc(int day, int hour) => new(2026, 3, day, hour, 0, 0, TimeSpan.Zero);
}
