using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace obleTor.Core;

/// <summary>Plugin interface for cloud drive integrations.</summary>
public interface ICloudDriveService
{
    /// <summary>Lists the contents of a folder by its ID.</summary>
    Task<CloudListResult> ListFolderAsync(string folderId);

    /// <summary>Gets the parent folder for a given file/folder ID.</summary>
    Task<CloudParentResult> GetParentAsync(string fileId);

    /// <summary>Resolves an open-in-browser URL for a given cloud entry.</summary>
    Task<string?> ResolveOpenUrlAsync(CloudEntry entry);
}
