using System;
using System.Threading.Tasks;

namespace NorleVex.Models;

/// <summary>
/// Value type: changing a property on a copy leaves the original unchanged.
/// </summary>
public struct SessionContext
{
    public Func<string, Task<string?>>? TakeScreenShot { get; set; }
    public string? SessionId { get; set; }
}
