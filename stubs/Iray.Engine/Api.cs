// Stand-in for the managed part of the render engine module: the engine's cluster manager and MDL
// importer objects.
using System;
using Daldarix.Common.Interfaces.Iray;

/// <summary>
/// Entry point of the engine module for the objects that it hands out.
/// </summary>
public static class Api
{
    /// <summary>A new cluster manager, released by Dispose.</summary>
    public static IClusterManager GetClusterManager() => new ClusterManager();

    /// <summary>A new MDL importer, released by Dispose.</summary>
    public static IMdlImporter GetMdlImporter() => new MdlImporter();

    /// <summary>The engine's cluster manager.</summary>
    public class ClusterManager : IClusterManager, IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose() => IsDisposed = true;
    }

    /// <summary>The engine's MDL importer.</summary>
    public class MdlImporter : IMdlImporter, IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose() => IsDisposed = true;
    }
}
