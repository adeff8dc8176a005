namespace obleTor;

/// <summary>Where InstanceController.AlignDocks starts packing frames on each monitor.</summary>
public enum AlignAnchor
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    Center,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
}
