namespace NorleVex.Models;

public enum EditMaskTool
{
    /// <summary>
    /// None is the default value, being the first member.
    /// </summary>
    None,
    Rectangle,
    Ellipse,
    Pen
}
