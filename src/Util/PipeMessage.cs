namespace obleTor.Util;

/// <summary>
/// A request that a second launch sends over the "obleTorIPC" pipe (App.OnStartup writes it):
/// "ITEM:&lt;path&gt;", "CONTAINERHEREITEM:&lt;path&gt;", "CONTAINERHERE", or a folder path to dock.
/// </summary>
public enum PipeRequestKind { DockFolder, ContainerItem, ContainerHereItem, ContainerHere }

public static class PipeMessage
{
    public static (PipeRequestKind Kind, string Argument) Parse(string line)
    {
        if (line.StartsWith("ITEM:", StringComparison.Ordinal))
            return (PipeRequestKind.ContainerItem, line.Substring(5));
        if (line.StartsWith("CONTAINERHEREITEM:", StringComparison.Ordinal))
            return (PipeRequestKind.ContainerHereItem, line.Substring(18));
        if (line == "CONTAINERHERE")
            return (PipeRequestKind.ContainerHere, "");
        return (PipeRequestKind.DockFolder, line);
    }
}
