// Stand-in for the hosting panel's SDK (Hostpanel.Sdk), which no registry serves: only the members the PayU plugin calls.
namespace Hostpanel.Sdk.Plugins.Store;

using System.Collections.Concurrent;

/// <summary>The host's key-value store for a plugin.</summary>
public interface IPluginStore
{
    Task<string?> GetAsync(string key, CancellationToken ct);

    Task SetAsync(string key, string value, CancellationToken ct);
}

/// <summary>A store whose entries can expire.</summary>
public interface IPluginStoreAdvanced : IPluginStore
{
    Task SetAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct);
}

public static class PluginStoreLimits
{
    /// <summary>The longest an entry may be kept.</summary>
    public static readonly TimeSpan MaxTimeToLive = TimeSpan.FromDays(365);
}

/// <summary>The host's in-memory store; an entry past its time to live reads as absent.</summary>
public sealed class InMemoryPluginStore(TimeProvider timeProvider) : IPluginStoreAdvanced
{
    private readonly ConcurrentDictionary<string, (string Value, DateTimeOffset Expires)> _entries = new();

    public Task<string?> GetAsync(string key, CancellationToken ct) =>
        Task.FromResult(_entries.TryGetValue(key, out var entry) && entry.Expires > timeProvider.GetUtcNow()
            ? entry.Value
            : null);

    public Task SetAsync(string key, string value, CancellationToken ct) =>
        SetAsync(key, value, PluginStoreLimits.MaxTimeToLive, ct);

    public Task SetAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(timeToLive, PluginStoreLimits.MaxTimeToLive);
        _entries[key] = (value, timeProvider.GetUtcNow() + timeToLive);
        return Task.CompletedTask;
    }
}
