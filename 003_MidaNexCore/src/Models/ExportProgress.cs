using System.Collections.Generic;

namespace MidaNex.Core.Models;

public sealed class ExportProgress
{
    public int Percent { get; set; }
    public string? Stage { get; set; }
    public string? Detail { get; set; }
}

public sealed class ExportResult
{
    public bool Success { get; set; }
    public string? ArchivePath { get; set; }
    public string? ErrorSummary { get; set; }
    public List<string> Warnings { get; set; } = new();
}
