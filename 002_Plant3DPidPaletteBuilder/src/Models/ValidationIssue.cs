namespace Plant3DPidPaletteBuilder.Models;

public enum ValidationSeverity { Info, Warning, Error }

/// <summary>A finding of PaletteValidator or the XTP import; palette and item are blank when they do not apply.</summary>
public sealed record ValidationIssue(ValidationSeverity Severity, string Palette, string Item, string Message)
{
    public string SeverityText => Severity.ToString();
}

/// <summary>How a project style stands against the palette configuration.</summary>
public enum ComparisonState { New, Changed, Unchanged, Missing }

public sealed record SymbolComparison(ComparisonState State, string ClassName, string StyleName, string Message);

/// <summary>The outcome of a portable package build.</summary>
public sealed record BuildResult(string OutputFolder, int PaletteCount, int ItemCount, string ReportPath);
