/*
 * Immutable conversion settings, built once per conversion from the window's controls and passed
 * to the converter; text settings default to empty strings, never null.
 */
namespace Md2DocxWpf;

public sealed record ConverterOptions
{
    public string TemplatePath { get; init; } = string.Empty;

    public string HeaderText { get; init; } = string.Empty;

    public bool CoverPage { get; init; }

    public bool CoverToc { get; init; }

    public string CoverVersion { get; init; } = string.Empty;

    public string CoverDate { get; init; } = string.Empty;

    public bool AutoNumber { get; init; }

    public bool BlueHeading { get; init; }

    public bool BoldToAccent { get; init; }

    /// <summary>
    /// Used unless a caller sets another value.
    /// </summary>
    public string AccentHex { get; init; } = "1F4E79";

    public bool UseTemplateStyles { get; init; }
}
