using System.Windows.Media;

namespace obleTor.Models;

/// <summary>One file or folder as a frame lists it.</summary>
public class FileItem
{
    public string FullPath { get; set; } = "";
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string DisplaySize { get; set; } = "";
    public string FileType { get; set; } = "";
    public bool IsFolder { get; set; }
    public long ItemSize { get; set; }
    public DateTime DateModified { get; set; }
    public DateTime DateCreated { get; set; }
    public ImageSource? Thumbnail { get; set; }
}
