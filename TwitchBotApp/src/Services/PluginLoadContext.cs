/*
 * Loads a plugin's assemblies into their own collectible load context. Managed and native
 * dependencies are resolved from the plugin's main assembly location. TwitchBotApp.PluginSdk is
 * left to the default context, so host and plugin share one copy of the SDK types.
 */
using System;
using System.Reflection;
using System.Runtime.Loader;

namespace TwitchBotApp.Services;

internal sealed class PluginLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;

    /// <summary>
    /// A collectible context can be unloaded once nothing references its assemblies.
    /// </summary>
    public PluginLoadContext(string pluginMainAssemblyPath)
        : base(isCollectible: true)
    {
        _resolver = new AssemblyDependencyResolver(pluginMainAssemblyPath);
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // Returning null defers to the default context. A separate copy of the SDK loaded here
        // would define distinct types, and the host's interface casts on plugin objects would
        // fail.
        if (string.Equals(assemblyName.Name, "TwitchBotApp.PluginSdk", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var path = _resolver.ResolveAssemblyToPath(assemblyName);
        // Names the resolver cannot place return null and fall back to the default context.
        return path is null ? null : LoadFromAssemblyPath(path);
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // Zero means the library was not resolved here, so the runtime's default native search is
        // used.
        return path is null ? nint.Zero : LoadUnmanagedDllFromPath(path);
    }
}
