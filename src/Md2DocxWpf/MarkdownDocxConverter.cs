/*
 * Converts a Markdown file into a DOCX package, built either from scratch or on top of a copied
 * reference template. Convert reads all lines, prepares the output package and its styles, keeps
 * the section layout, then walks the lines with a dispatch loop. The loop hands each block kind
 * (fence, table, rule, heading, quote, image, list, paragraph) to a builder that appends to the
 * body and returns the next line index. Builders share a StyleMap resolved from the styles part
 * plus the options record, and all inline text passes through BuildInlineElements and
 * CreateRunProperties. Heading counters and the drawing id counter live on the instance.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace Md2DocxWpf;

public sealed class MarkdownDocxConverter
{
    /// <summary>
    /// Matches an ATX heading that starts in column 0: one to six hashes, whitespace, then text.
    /// "## Intro" gives group 1 "##" and group 2 "Intro". "####### x" fails, because the six hashes
    /// must be followed by whitespace, so that line falls through to a body paragraph.
    /// </summary>
    private static readonly Regex HeadingRegex = new("^(#{1,6})\\s+(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Captures the source number and the item text of an ordered item, allowing leading
    /// indentation; "  3. Milk" yields "3" and "Milk".
    /// </summary>
    private static readonly Regex OrderedListRegex = new("^\\s*(\\d+)\\.\\s+(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Bullet item starting with "-" or "*" followed by whitespace; "***" has no whitespace after
    /// its first star, so it never matches here and stays a horizontal rule.
    /// </summary>
    private static readonly Regex UnorderedListRegex = new("^\\s*[-*]\\s+(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the alt text and group 2 is everything up to the first closing parenthesis, taken
    /// as the image path.
    /// </summary>
    private static readonly Regex ImageRegex = new("!\\[([^\\]]*)\\]\\(([^)]+)\\)", RegexOptions.Compiled);
    /// <summary>
    /// Alternatives are tried left to right at each position, so "***x***" is caught as bold-italic
    /// (group 2) before "**" (group 3) or "*" (group 4) can claim it. Group 5 is inline code, and
    /// groups 6 and 7 are link text and target. Lazy quantifiers stop at the nearest closing
    /// marker, so "**a** and **b**" gives two separate bold matches.
    /// </summary>
    private static readonly Regex InlineRegex = new(
        "(\\*\\*\\*(.+?)\\*\\*\\*|\\*\\*(.+?)\\*\\*|\\*(.+?)\\*|`(.+?)`|\\[(.+?)\\]\\((.+?)\\))",
        RegexOptions.Compiled);

    /// <summary>
    /// One counter per heading level, with index 0 unused so level numbers index directly.
    /// BuildHeadingPrefix updates them, and they persist on the instance across Convert calls.
    /// </summary>
    private readonly int[] _headingCounters = new int[7];
    /// <summary>
    /// Next id for inline pictures, incremented once per embedded image so each drawing gets a
    /// distinct id; it also persists across Convert calls on the same instance.
    /// </summary>
    private uint _drawingObjectId = 1U;

    /// <summary>
    /// Order matters here. Styles must exist before the style map is built, and the map decides
    /// UseTemplateStyles for every later run. The section properties are captured before the body
    /// is cleared and re-appended after all content.
    /// </summary>
    public void Convert(string markdownPath, string docxPath, ConverterOptions options, Action<string>? log = null)
    {
        if (!File.Exists(markdownPath))
        {
            throw new FileNotFoundException("Markdown 文件不存在", markdownPath);
        }

        // The whole file is read up front because block builders look ahead and return the index
        // of the first line they did not consume.
        var markdown = File.ReadAllLines(markdownPath);
        // Relative image paths are resolved against this folder.
        var markdownDirectory = Path.GetDirectoryName(markdownPath) ?? Directory.GetCurrentDirectory();

        using var wordDocument = CreateOutputDocument(docxPath, options, log);
        var mainPart = EnsureMainDocumentPart(wordDocument);
        // A fresh package, or a template without a styles part, gets the built-in Normal and
        // Heading1–6 styles; a template's own styles are left untouched.
        if (mainPart.StyleDefinitionsPart is null)
        {
            AddStyles(mainPart);
        }

        var hasTemplate = !string.IsNullOrWhiteSpace(options.TemplatePath);
        // With a template, ids are looked up by style name, so templates with localized style
        // names still map correctly.
        var styleMap = CreateStyleMap(mainPart, hasTemplate);
        EnsureTableTextStyle(mainPart, styleMap);
        // `with` makes a copy, so the caller's record is unchanged. CreateRunProperties sees only
        // options, and uses this flag to omit fonts and sizes that the template's styles supply.
        options = options with { UseTemplateStyles = styleMap.FromTemplate };

        // The returned section properties are detached from the tree; header and footer references
        // are attached to this copy, which is appended back after all content.
        var sectionProperties = ClearBodyAndGetSectionProperties(mainPart);
        // Every output gets a page-number footer, which replaces any default footer reference
        // inherited from the template.
        AddFooterPageNumber(mainPart, sectionProperties);
        if (!string.IsNullOrWhiteSpace(options.HeaderText))
        {
            AddHeader(mainPart, sectionProperties, options.HeaderText.Trim());
        }
        // The body was just emptied, so content starts fresh; the null fallbacks mirror
        // EnsureMainDocumentPart.
        var body = (mainPart.Document ??= new Document(new Body())).Body ?? (mainPart.Document.Body = new Body());

        // Remembers which line became the cover title, so the main loop skips it instead of
        // rendering it a second time.
        int? skipCoverHeadingIndex = null;
        if (options.CoverPage)
        {
            for (var i = 0; i < markdown.Length; i++)
            {
                var m = HeadingRegex.Match(markdown[i]);
                // Only the first level-1 heading ("# Title") qualifies. If there is none, no cover
                // page is added and nothing is skipped.
                if (m.Success && m.Groups[1].Value.Length == 1)
                {
                    skipCoverHeadingIndex = i;
                    // The title is written as plain text, so inline markers in it are not
                    // interpreted.
                    AddCoverPage(body, m.Groups[2].Value.Trim(), options);
                    break;
                }
            }
        }

        if (options.CoverToc)
        {
            // The contents page follows the cover, if any, and comes before all converted content.
            AddTocPage(body);
        }

        // Each branch either advances i by one or takes the index returned by a block builder. The
        // test order decides precedence; for example, a "#" line inside a fence is never seen as a
        // heading, because AddCodeBlock consumes it.
        for (var i = 0; i < markdown.Length;)
        {
            var line = markdown[i];
            var trimmed = line.Trim();

            if (string.IsNullOrWhiteSpace(trimmed))
            {
                i++;
                continue;
            }

            // Fence detection uses the trimmed line, so indented fences also open a code block;
            // any text after the backticks is ignored.
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                i = AddCodeBlock(body, markdown, i, options);
                continue;
            }

            // A line counts as a table row only if it both starts and ends with a pipe after
            // trimming.
            if (trimmed.StartsWith("|", StringComparison.Ordinal) && trimmed.EndsWith("|", StringComparison.Ordinal))
            {
                i = AddTable(mainPart, body, markdown, i, options, styleMap);
                continue;
            }

            // Only these three exact spellings, after trimming, count as a rule.
            if (trimmed is "---" or "***" or "___")
            {
                body.Append(CreateHorizontalRuleParagraph(styleMap));
                i++;
                continue;
            }

            // The heading test runs on the untrimmed line, so "  # Title" with leading spaces is
            // not a heading.
            var headingMatch = HeadingRegex.Match(line);
            if (headingMatch.Success)
            {
                if (skipCoverHeadingIndex is not null && i == skipCoverHeadingIndex.Value)
                {
                    i++;
                    continue;
                }

                // The regex already limits the hash run to six, so Min only bounds the index into
                // the heading style array.
                var level = Math.Min(headingMatch.Groups[1].Value.Length, 6);
                var headingText = headingMatch.Groups[2].Value.Trim();
                // With AutoNumber, "## Scope" under the first level-1 heading becomes "1.1 Scope".
                // Trim removes the stray space when the heading text is empty.
                if (options.AutoNumber)
                {
                    headingText = (BuildHeadingPrefix(level) + " " + headingText).Trim();
                }

                body.Append(CreateHeadingParagraph(mainPart, headingText, level, options, styleMap));
                i++;
                continue;
            }

            if (trimmed.StartsWith(">", StringComparison.Ordinal))
            {
                i = AddQuoteBlock(mainPart, body, markdown, i, options, styleMap);
                continue;
            }

            // Only a line that is exactly one image gets its own centered paragraph and caption.
            // Images mixed with text are embedded inline by CreateBodyParagraph.
            if (IsStandaloneImageLine(trimmed))
            {
                AddStandaloneImageParagraph(mainPart, body, markdownDirectory, trimmed, styleMap);
                i++;
                continue;
            }

            // Both list regexes allow leading whitespace, so they are tested on the raw line.
            if (OrderedListRegex.IsMatch(line) || UnorderedListRegex.IsMatch(line))
            {
                i = AddList(mainPart, body, markdown, i, options, styleMap);
                continue;
            }

            // Anything else becomes one body paragraph per source line; consecutive text lines are
            // not merged.
            body.Append(CreateBodyParagraph(mainPart, markdownDirectory, line, options, styleMap));
            i++;
        }

        // The section properties must be the body's last child for the page layout, header and
        // footer to apply to the document.
        body.Append(sectionProperties);

        mainPart.Document.Save();

        log?.Invoke($"转换完成，输出文件: {docxPath}");
    }

    /// <summary>
    /// With a template, the template file is copied to the output path and opened for editing, so
    /// its styles and settings carry over. Without one, an empty package with a main part and body
    /// is created. The case-insensitive full-path comparison stops the copy from overwriting the
    /// template itself.
    /// </summary>
    private static WordprocessingDocument CreateOutputDocument(string docxPath, ConverterOptions options, Action<string>? log)
    {
        var templatePath = options.TemplatePath.Trim();
        if (!string.IsNullOrWhiteSpace(templatePath))
        {
            if (!File.Exists(templatePath))
            {
                throw new FileNotFoundException("参考 DOCX 模板不存在", templatePath);
            }

            var templateFullPath = Path.GetFullPath(templatePath);
            var outputFullPath = Path.GetFullPath(docxPath);
            if (string.Equals(templateFullPath, outputFullPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("输出文件不能覆盖参考模板文件，请选择另一个 DOCX 输出路径。");
            }

            var outputDirectory = Path.GetDirectoryName(outputFullPath) ?? Directory.GetCurrentDirectory();
            Directory.CreateDirectory(outputDirectory);
            // overwrite: true replaces any existing file at the output path.
            File.Copy(templateFullPath, outputFullPath, overwrite: true);
            log?.Invoke($"已加载参考模板样式: {templateFullPath}");
            return WordprocessingDocument.Open(outputFullPath, isEditable: true);
        }

        var document = WordprocessingDocument.Create(docxPath, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        mainPart.Document = new Document(new Body());
        return document;
    }

    /// <summary>
    /// Tolerates templates that lack a main part, document or body, adding each one only when it is
    /// absent.
    /// </summary>
    private static MainDocumentPart EnsureMainDocumentPart(WordprocessingDocument doc)
    {
        var mainPart = doc.MainDocumentPart ?? doc.AddMainDocumentPart();
        mainPart.Document ??= new Document(new Body());
        mainPart.Document.Body ??= new Body();
        return mainPart;
    }

    /// <summary>
    /// Prefers the body-level section properties, then the last one anywhere in the document (for
    /// example inside a paragraph's properties), and otherwise a default layout. Cloning detaches
    /// it, so RemoveAllChildren does not discard it, and a template's page size, margins and other
    /// settings survive.
    /// </summary>
    private static SectionProperties ClearBodyAndGetSectionProperties(MainDocumentPart mainPart)
    {
        var document = mainPart.Document ?? (mainPart.Document = new Document(new Body()));
        var body = document.Body ?? (document.Body = new Body());
        var sectionProperties = body.Elements<SectionProperties>().LastOrDefault()?.CloneNode(deep: true) as SectionProperties
            ?? document.Descendants<SectionProperties>().LastOrDefault()?.CloneNode(deep: true) as SectionProperties
            ?? CreateSectionLayout();
        body.RemoveAllChildren();
        return sectionProperties;
    }

    /// <summary>
    /// Scans paragraph styles in document order, so when several styles match the same role, the
    /// last one wins. Without a styles part, StyleMap's defaults are returned; these agree with the
    /// ids AddStyles creates.
    /// </summary>
    private static StyleMap CreateStyleMap(MainDocumentPart mainPart, bool fromTemplate)
    {
        var stylesPart = mainPart.StyleDefinitionsPart;
        if (stylesPart?.Styles is null)
        {
            return new StyleMap();
        }

        var normalStyleId = "Normal";
        var tableTextStyleId = "TableText";
        // Slot 0 is a placeholder, so heading level n maps to slot n; levels with no matching
        // style keep their default id.
        string[] headingStyleIds = ["", "Heading1", "Heading2", "Heading3", "Heading4", "Heading5", "Heading6"];
        foreach (var style in stylesPart.Styles.Elements<Style>().Where(s => s.Type?.Value == StyleValues.Paragraph))
        {
            var styleId = style.StyleId?.Value;
            if (string.IsNullOrWhiteSpace(styleId))
            {
                continue;
            }

            var styleName = NormalizeStyleName(style.StyleName?.Val?.Value ?? string.Empty);
            // Names are compared after NormalizeStyleName, so "Normal" and " normal " both match;
            // the default flag alone is also enough.
            var isDefault = style.Default?.Value == true || styleName is "normal" or "正文";
            if (isDefault)
            {
                normalStyleId = styleId;
            }

            if (styleName is "表格文字" or "tabletext")
            {
                tableTextStyleId = styleId;
            }

            // A style named "Heading 2" normalizes to "heading2" and yields 2. Without a name
            // match, an outline level of 1 also yields 2. Results outside 1–6 are ignored.
            var headingLevel = GetHeadingLevel(style, styleName);
            if (headingLevel is >= 1 and <= 6)
            {
                headingStyleIds[headingLevel] = styleId;
            }
        }

        return new StyleMap { NormalStyleId = normalStyleId, TableTextStyleId = tableTextStyleId, HeadingStyleIds = headingStyleIds, FromTemplate = fromTemplate };
    }

    /// <summary>
    /// Adds a table text style only when the resolved id is missing, so a template that already has
    /// one keeps its own. The new style is based on the resolved normal style, with no paragraph
    /// spacing, single line spacing and size 21 half-points (10.5 pt).
    /// </summary>
    private static void EnsureTableTextStyle(MainDocumentPart mainPart, StyleMap styleMap)
    {
        var stylesPart = mainPart.StyleDefinitionsPart;
        var styles = stylesPart?.Styles;
        if (stylesPart is null || styles is null || StyleExists(styles, styleMap.TableTextStyleId))
        {
            return;
        }

        var style = new Style
        {
            Type = StyleValues.Paragraph,
            StyleId = styleMap.TableTextStyleId,
            CustomStyle = true
        };
        style.Append(new StyleName { Val = "表格文字" });
        style.Append(new BasedOn { Val = styleMap.NormalStyleId });
        style.Append(new NextParagraphStyle { Val = styleMap.NormalStyleId });
        style.Append(new StyleParagraphProperties(
            new SpacingBetweenLines { Before = "0", After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto }));
        style.Append(new StyleRunProperties(
            new FontSize { Val = "21" }));
        styles.Append(style);
    }

    private static bool StyleExists(Styles styles, string styleId)
    {
        return styles.Elements<Style>().Any(style => style.StyleId?.Value == styleId);
    }

    /// <summary>
    /// "Heading 1" becomes "heading1": lowercasing and removing all whitespace lets names match
    /// regardless of case and spacing.
    /// </summary>
    private static string NormalizeStyleName(string value)
    {
        return Regex.Replace(value.Trim().ToLowerInvariant(), "\\s+", string.Empty);
    }

    /// <summary>
    /// A name match wins over the outline level. Outline levels are zero-based, so outline 0 means
    /// level 1. A style with no outline level returns 0, which CreateStyleMap ignores.
    /// </summary>
    private static int GetHeadingLevel(Style style, string normalizedName)
    {
        var match = Regex.Match(normalizedName, "^(heading|标题)([1-6])$");
        if (match.Success && int.TryParse(match.Groups[2].Value, out var level))
        {
            return level;
        }

        if (int.TryParse(style.StyleParagraphProperties?.OutlineLevel?.Val?.ToString(), out var outlineLevel))
        {
            return outlineLevel + 1;
        }

        return 0;
    }

    /// <summary>
    /// Builds the default style set for a document without one. It creates a default Normal at 24
    /// half-points (12 pt), plus bold Heading1–Heading6 styles based on Normal, sized from 36 (18
    /// pt) down to 26 (13 pt) for levels 5 and 6. The ids equal StyleMap's defaults, so no name
    /// lookup is needed for them.
    /// </summary>
    private static void AddStyles(MainDocumentPart mainPart)
    {
        var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
        stylesPart.Styles = new Styles();

        var normal = new Style
        {
            Type = StyleValues.Paragraph,
            StyleId = "Normal",
            Default = true
        };
        normal.Append(new StyleName { Val = "Normal" });
        normal.Append(new StyleRunProperties(
            new RunFonts { Ascii = "Calibri", EastAsia = "微软雅黑" },
            new FontSize { Val = "24" }));
        stylesPart.Styles.Append(normal);

        for (var level = 1; level <= 6; level++)
        {
            var style = new Style
            {
                Type = StyleValues.Paragraph,
                StyleId = $"Heading{level}",
                CustomStyle = true
            };
            style.Append(new StyleName { Val = $"Heading {level}" });
            style.Append(new BasedOn { Val = "Normal" });
            style.Append(new NextParagraphStyle { Val = "Normal" });
            var fontSize = level switch
            {
                1 => 36,
                2 => 32,
                3 => 30,
                4 => 28,
                _ => 26
            };
            style.Append(new StyleRunProperties(
                new RunFonts { Ascii = "Calibri", EastAsia = "微软雅黑" },
                new Bold(),
                new FontSize { Val = fontSize.ToString() }));
            stylesPart.Styles.Append(style);
        }
    }

    /// <summary>
    /// Values are in twentieths of a point: 11906 × 16838 works out to 210 × 297 mm, 1440 is one
    /// inch, and the left margin of 1584 is 1.1 inches.
    /// </summary>
    private static SectionProperties CreateSectionLayout()
    {
        return new SectionProperties(
            new PageSize { Width = 11906U, Height = 16838U },
            new PageMargin
            {
                Top = 1440,
                Bottom = 1440,
                Left = 1584U,
                Right = 1440U,
                Header = 720U,
                Footer = 720U,
                Gutter = 0U
            });
    }

    /// <summary>
    /// Adds a new header part holding one centered gray line at 18 half-points (9 pt), and points
    /// the default header reference at it, removing existing header references. Because it is
    /// prepended, it sits ahead of the footer reference added earlier. Its run uses a fresh
    /// ConverterOptions, but the explicit non-default size still forces fonts and size to be
    /// written.
    /// </summary>
    private static void AddHeader(MainDocumentPart mainPart, SectionProperties sectionProperties, string text)
    {
        var headerPart = mainPart.AddNewPart<HeaderPart>();
        var relationshipId = mainPart.GetIdOfPart(headerPart);
        var paragraph = new Paragraph(
            new ParagraphProperties(
                new Justification { Val = JustificationValues.Center }),
            new Run(
                CreateRunProperties(bold: false, italic: false, code: false, colorHex: "555555", options: new ConverterOptions(), fontSize: "18"),
                new Text(text)));

        headerPart.Header = new Header(paragraph);

        var reference = new HeaderReference
        {
            Type = HeaderFooterValues.Default,
            Id = relationshipId
        };

        sectionProperties.RemoveAllChildren<HeaderReference>();
        sectionProperties.PrependChild(reference);
    }

    /// <summary>
    /// The PAGE field between the begin and end markers has no cached result, so the number is
    /// computed when the document is laid out, framed by the text runs on either side. Existing
    /// footer references are removed first, so only this footer is the default.
    /// </summary>
    private static void AddFooterPageNumber(MainDocumentPart mainPart, SectionProperties sectionProperties)
    {
        var footerPart = mainPart.AddNewPart<FooterPart>();
        var relationshipId = mainPart.GetIdOfPart(footerPart);
        var paragraph = new Paragraph(
            new ParagraphProperties(
                new Justification { Val = JustificationValues.Center }),
            new Run(
                CreateRunProperties(bold: false, italic: false, code: false, colorHex: null, options: new ConverterOptions(), fontSize: "18"),
                new Text("第 ") { Space = SpaceProcessingModeValues.Preserve }),
            new Run(
                new FieldChar { FieldCharType = FieldCharValues.Begin }),
            new Run(
                new FieldCode(" PAGE ") { Space = SpaceProcessingModeValues.Preserve }),
            new Run(
                new FieldChar { FieldCharType = FieldCharValues.End }),
            new Run(
                CreateRunProperties(bold: false, italic: false, code: false, colorHex: null, options: new ConverterOptions(), fontSize: "18"),
                new Text(" 页") { Space = SpaceProcessingModeValues.Preserve }));

        footerPart.Footer = new Footer(paragraph);

        var reference = new FooterReference
        {
            Type = HeaderFooterValues.Default,
            Id = relationshipId
        };

        sectionProperties.RemoveAllChildren<FooterReference>();
        sectionProperties.PrependChild(reference);
    }

    private Paragraph CreateHeadingParagraph(
        MainDocumentPart mainPart,
        string text,
        int level,
        ConverterOptions options,
        StyleMap styleMap)
    {
        var paragraphProperties = new ParagraphProperties(
            new ParagraphStyleId { Val = styleMap.HeadingStyleIds[level] });

        if (!styleMap.FromTemplate)
        {
            paragraphProperties.Append(
                new SpacingBetweenLines
                {
                    Before = level == 1 ? "360" : "240",
                    After = "120",
                    Line = "300",
                    LineRule = LineSpacingRuleValues.Auto
                });

            paragraphProperties.Append(
                new Justification
                {
                    Val = level == 1 ? JustificationValues.Center : JustificationValues.Left
                });
        }

        var paragraph = new Paragraph(paragraphProperties);
        var runColorHex = styleMap.FromTemplate ? null : (options.BlueHeading ? options.AccentHex : "000000");

        foreach (var element in BuildInlineElements(mainPart, text, !styleMap.FromTemplate, runColorHex, options))
        {
            paragraph.Append(element);
        }

        return paragraph;
    }

    /// <summary>
    /// Without a template, adds 1.5 line spacing (360/240) and a first-line indent of 200
    /// hundredths of a character, that is two characters. Content goes through
    /// BuildParagraphContent, the only path that embeds images in the middle of text.
    /// </summary>
    private Paragraph CreateBodyParagraph(
        MainDocumentPart mainPart,
        string markdownDirectory,
        string text,
        ConverterOptions options,
        StyleMap styleMap)
    {
        var paragraphProperties = new ParagraphProperties(
            new ParagraphStyleId { Val = styleMap.NormalStyleId });

        if (!styleMap.FromTemplate)
        {
            paragraphProperties.Append(
                new SpacingBetweenLines
                {
                    Line = "360",
                    LineRule = LineSpacingRuleValues.Auto
                });

            paragraphProperties.Append(
                new Indentation
                {
                    FirstLineChars = 200
                });
        }

        var paragraph = new Paragraph(paragraphProperties);

        foreach (var element in BuildParagraphContent(mainPart, markdownDirectory, text, defaultBold: false, fixedColorHex: null, options))
        {
            paragraph.Append(element);
        }

        return paragraph;
    }

    /// <summary>
    /// The rule is a bottom border of 8 eighths of a point (1 pt) on a paragraph holding a single
    /// space, so the paragraph is not empty. In template mode the paragraph carries only the normal
    /// style and no border.
    /// </summary>
    private static Paragraph CreateHorizontalRuleParagraph(StyleMap styleMap)
    {
        var paragraphProperties = new ParagraphProperties(
            new ParagraphStyleId { Val = styleMap.NormalStyleId });

        if (!styleMap.FromTemplate)
        {
            paragraphProperties.Append(
                new ParagraphBorders(
                    new BottomBorder
                    {
                        Val = BorderValues.Single,
                        Color = "D0D5DD",
                        Size = 8U
                    }),
                new SpacingBetweenLines
                {
                    Before = "120",
                    After = "120"
                });
        }

        return new Paragraph(
            paragraphProperties,
            new Run(new Text(" ")));
    }

    /// <summary>
    /// The title is pushed down by 3600 twips (2.5 inches) and drawn at 72 half-points (36 pt),
    /// bold, in the accent color. Version and date lines are added only when non-blank, and a page
    /// break ends the cover. Each run has an explicit color and a non-default size, so the fresh
    /// ConverterOptions passed in does not change how they are formatted.
    /// </summary>
    private static void AddCoverPage(Body body, string title, ConverterOptions options)
    {
        var titleParagraph = new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines
                {
                    Before = "3600",
                    After = "360",
                    Line = "360",
                    LineRule = LineSpacingRuleValues.Auto
                },
                new Justification { Val = JustificationValues.Center }),
            new Run(
                CreateRunProperties(bold: true, italic: false, code: false, colorHex: options.AccentHex, options: new ConverterOptions(), fontSize: "72"),
                new Text(title)));
        body.Append(titleParagraph);

        if (!string.IsNullOrWhiteSpace(options.CoverVersion))
        {
            var versionParagraph = new Paragraph(
                new ParagraphProperties(
                    new SpacingBetweenLines
                    {
                        After = "120"
                    },
                    new Justification { Val = JustificationValues.Center }),
                new Run(
                    CreateRunProperties(bold: false, italic: false, code: false, colorHex: "475467", options: new ConverterOptions(), fontSize: "30"),
                    new Text(options.CoverVersion.Trim())));
            body.Append(versionParagraph);
        }

        if (!string.IsNullOrWhiteSpace(options.CoverDate))
        {
            var dateParagraph = new Paragraph(
                new ParagraphProperties(
                    new SpacingBetweenLines
                    {
                        Before = "3200"
                    },
                    new Justification { Val = JustificationValues.Center }),
                new Run(
                    CreateRunProperties(bold: false, italic: false, code: false, colorHex: "667085", options: new ConverterOptions(), fontSize: "28"),
                    new Text(options.CoverDate.Trim())));
            body.Append(dateParagraph);
        }

        body.Append(
            new Paragraph(
                new Run(new Break { Type = BreakValues.Page })));
    }

    /// <summary>
    /// Emits a TOC field over outline levels 1–3 with hyperlinked entries. Until the field is
    /// updated, the placeholder text between the separate and end markers is what displays. A page
    /// break follows, so the content starts on a new page.
    /// </summary>
    private static void AddTocPage(Body body)
    {
        var title = new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines
                {
                    Before = "360",
                    After = "240"
                },
                new Justification { Val = JustificationValues.Center }),
            new Run(
                CreateRunProperties(bold: true, italic: false, code: false, colorHex: null, options: new ConverterOptions(), fontSize: "40"),
                new Text("目录")));
        body.Append(title);

        var tocParagraph = new Paragraph(
            new Run(
                new FieldChar { FieldCharType = FieldCharValues.Begin }),
            new Run(
                new FieldCode(" TOC \\o \"1-3\" \\h \\z \\u ") { Space = SpaceProcessingModeValues.Preserve }),
            new Run(
                new FieldChar { FieldCharType = FieldCharValues.Separate }),
            new Run(new Text("在 Word 中右键目录并选择“更新域”以生成页码。")),
            new Run(
                new FieldChar { FieldCharType = FieldCharValues.End }));

        body.Append(tocParagraph);
        body.Append(
            new Paragraph(
                new Run(new Break { Type = BreakValues.Page })));
    }

    /// <summary>
    /// Collects lines until the next line whose trimmed start is a fence. All of them become one
    /// shaded paragraph with a single run, separated by line breaks, with spacing preserved and no
    /// inline formatting. Example: a fence at 5, code on 6–7 and a closing fence at 8 returns 9. An
    /// unclosed fence runs to the end and returns lines.Length.
    /// </summary>
    private static int AddCodeBlock(Body body, string[] lines, int start, ConverterOptions options)
    {
        var end = start + 1;
        var codeLines = new List<string>();

        while (end < lines.Length && !lines[end].TrimStart().StartsWith("```", StringComparison.Ordinal))
        {
            codeLines.Add(lines[end]);
            end++;
        }

        // code: true makes CreateRunProperties always write the code font, color, shading and 20
        // half-points (10 pt).
        var run = new Run(
            CreateRunProperties(bold: false, italic: false, code: true, colorHex: null, options: new ConverterOptions(), fontSize: "24"));
        for (var index = 0; index < codeLines.Count; index++)
        {
            if (index > 0)
            {
                run.Append(new Break());
            }

            run.Append(new Text(codeLines[index]) { Space = SpaceProcessingModeValues.Preserve });
        }

        var paragraph = new Paragraph(
            new ParagraphProperties(
                new Shading { Fill = "F5F7FA", Val = ShadingPatternValues.Clear },
                new SpacingBetweenLines
                {
                    Before = "120",
                    After = "120",
                    Line = "240",
                    LineRule = LineSpacingRuleValues.Auto
                },
                new Indentation { Left = "420" }),
            run);

        body.Append(paragraph);
        return Math.Min(end + 1, lines.Length);
    }

    /// <summary>
    /// Consumes consecutive lines whose trimmed start is "&gt;" and strips one marker plus the
    /// spaces after it. "&gt; note" gives "note", a bare "&gt;" gives an empty line, and "&gt; &gt;
    /// x" keeps "&gt; x". Lines are joined with "\n" into one string that becomes one italic
    /// paragraph, and the index of the first non-quote line is returned.
    /// </summary>
    private int AddQuoteBlock(
        MainDocumentPart mainPart,
        Body body,
        string[] lines,
        int start,
        ConverterOptions options,
        StyleMap styleMap)
    {
        var end = start;
        var content = new List<string>();

        while (end < lines.Length && lines[end].TrimStart().StartsWith(">", StringComparison.Ordinal))
        {
            var current = lines[end].TrimStart();
            content.Add(current.Length <= 1 ? string.Empty : current[1..].TrimStart());
            end++;
        }

        var quoteText = string.Join("\n", content);
        var paragraphProperties = new ParagraphProperties(
            new ParagraphStyleId { Val = styleMap.NormalStyleId });

        if (!styleMap.FromTemplate)
        {
            paragraphProperties.Append(
                new ParagraphBorders(
                    new LeftBorder
                    {
                        Val = BorderValues.Single,
                        Color = "98A2B3",
                        Size = 16U
                    }),
                new Shading { Fill = "F9FAFB", Val = ShadingPatternValues.Clear },
                new SpacingBetweenLines
                {
                    Before = "80",
                    After = "120",
                    Line = "320",
                    LineRule = LineSpacingRuleValues.Auto
                },
                new Indentation { Left = "560" });
        }

        var paragraph = new Paragraph(paragraphProperties);

        foreach (var element in BuildInlineElements(mainPart, quoteText, defaultBold: false, fixedColorHex: null, options, forceItalic: true))
        {
            paragraph.Append(element);
        }

        body.Append(paragraph);
        return end;
    }

    /// <summary>
    /// Splits text at each image match. Text between images goes through BuildInlineElements, and
    /// each image becomes a drawing run or a placeholder. "a ![x](p.png) b" yields runs for "a ",
    /// the image, then runs for " b". Empty text still returns one empty run.
    /// </summary>
    private IEnumerable<OpenXmlElement> BuildParagraphContent(
        MainDocumentPart mainPart,
        string markdownDirectory,
        string text,
        bool defaultBold,
        string? fixedColorHex,
        ConverterOptions options,
        bool forceItalic = false)
    {
        var elements = new List<OpenXmlElement>();
        var lastIndex = 0;
        foreach (Match match in ImageRegex.Matches(text))
        {
            if (match.Index > lastIndex)
            {
                foreach (var inline in BuildInlineElements(mainPart, text[lastIndex..match.Index], defaultBold, fixedColorHex, options, forceItalic))
                {
                    elements.Add(inline);
                }
            }

            elements.Add(CreateImageElement(mainPart, markdownDirectory, match.Groups[1].Value, match.Groups[2].Value));
            lastIndex = match.Index + match.Length;
        }

        if (lastIndex < text.Length)
        {
            foreach (var inline in BuildInlineElements(mainPart, text[lastIndex..], defaultBold, fixedColorHex, options, forceItalic))
            {
                elements.Add(inline);
            }
        }

        if (elements.Count == 0)
        {
            elements.AddRange(BuildInlineElements(mainPart, string.Empty, defaultBold, fixedColorHex, options, forceItalic));
        }

        return elements;
    }

    /// <summary>
    /// Consumes consecutive list lines, ordered and unordered alike; a blank line or any other line
    /// ends the run. Each item is its own paragraph with a literal prefix run: ordered items keep
    /// their source number ("3. "), and bullets become "• ". Without a template, items get a
    /// 360-twip left indent with a 240-twip hanging indent.
    /// </summary>
    private int AddList(
        MainDocumentPart mainPart,
        Body body,
        string[] lines,
        int start,
        ConverterOptions options,
        StyleMap styleMap)
    {
        var i = start;
        for (; i < lines.Length; i++)
        {
            var orderedMatch = OrderedListRegex.Match(lines[i]);
            var unorderedMatch = UnorderedListRegex.Match(lines[i]);
            if (!orderedMatch.Success && !unorderedMatch.Success)
            {
                break;
            }

            bool ordered = orderedMatch.Success;
            string prefix;
            string content;

            if (ordered)
            {
                prefix = $"{orderedMatch.Groups[1].Value}. ";
                content = orderedMatch.Groups[2].Value;
            }
            else
            {
                prefix = "• ";
                content = unorderedMatch.Groups[1].Value;
            }

            var paragraphProperties = new ParagraphProperties(
                new ParagraphStyleId { Val = styleMap.NormalStyleId });

            if (!styleMap.FromTemplate)
            {
                paragraphProperties.Append(
                    new SpacingBetweenLines
                    {
                        Line = "320",
                        LineRule = LineSpacingRuleValues.Auto
                    },
                    new Indentation
                    {
                        Left = "360",
                        Hanging = "240"
                    });
            }

            var paragraph = new Paragraph(
                paragraphProperties,
                new Run(
                    CreateRunProperties(bold: false, italic: false, code: false, colorHex: null, options: new ConverterOptions(), fontSize: "24"),
                    new Text(prefix) { Space = SpaceProcessingModeValues.Preserve }));

            foreach (var inline in BuildInlineElements(mainPart, content, defaultBold: false, fixedColorHex: null, options))
            {
                paragraph.Append(inline);
            }

            body.Append(paragraph);
        }

        return i;
    }

    /// <summary>
    /// Reads consecutive pipe-delimited lines and splits them into cells. It drops separator rows
    /// and pads short rows with empty cells to match the widest row. The first remaining row is
    /// shaded and bold as the header. Example: "| a | b |" gives cells "a" and "b", while
    /// "|---|:-:|" is dropped.
    /// </summary>
    private int AddTable(
        MainDocumentPart mainPart,
        Body body,
        string[] lines,
        int start,
        ConverterOptions options,
        StyleMap styleMap)
    {
        var i = start;
        var tableRows = new List<string[]>();

        for (; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (!line.StartsWith("|", StringComparison.Ordinal) || !line.EndsWith("|", StringComparison.Ordinal))
            {
                break;
            }

            // Trim('|') removes every leading and trailing pipe, so "|| a |" yields the single
            // cell "a".
            var cells = line.Trim('|').Split('|').Select(x => x.Trim()).ToArray();
            tableRows.Add(cells);
        }

        if (tableRows.Count == 0)
        {
            // Nothing is appended, but the consumed rows are still skipped by returning i.
            return i;
        }

        // A row is dropped only when every cell is non-empty and made solely of dashes and colons;
        // a row containing an empty cell stays.
        tableRows = tableRows.Where(row => !row.All(cell => Regex.IsMatch(cell, "^[-:]+$"))).ToList();
        if (tableRows.Count == 0)
        {
            return i;
        }

        var maxColumns = tableRows.Max(r => r.Length);
        var table = new Table();

        // Auto width with a value of 0 lets columns size to their content. Border sizes are
        // eighths of a point: 8 is 1 pt outside and 6 is 0.75 pt inside.
        table.AppendChild(new TableProperties(
            new TableWidth { Width = "0", Type = TableWidthUnitValues.Auto },
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Color = "D0D5DD", Size = 8U },
                new LeftBorder { Val = BorderValues.Single, Color = "D0D5DD", Size = 8U },
                new BottomBorder { Val = BorderValues.Single, Color = "D0D5DD", Size = 8U },
                new RightBorder { Val = BorderValues.Single, Color = "D0D5DD", Size = 8U },
                new InsideHorizontalBorder { Val = BorderValues.Single, Color = "E4E7EC", Size = 6U },
                new InsideVerticalBorder { Val = BorderValues.Single, Color = "E4E7EC", Size = 6U })));

        // One grid column per column of the widest row, with no explicit widths.
        var tableGrid = new TableGrid();
        for (var index = 0; index < maxColumns; index++)
        {
            tableGrid.Append(new GridColumn());
        }

        table.Append(tableGrid);

        for (var rowIndex = 0; rowIndex < tableRows.Count; rowIndex++)
        {
            var row = new TableRow();
            for (var colIndex = 0; colIndex < maxColumns; colIndex++)
            {
                var content = colIndex < tableRows[rowIndex].Length ? tableRows[rowIndex][colIndex] : string.Empty;
                var cell = new TableCell();
                cell.Append(new TableCellProperties(
                    new Shading
                    {
                        Fill = rowIndex == 0 ? "F8FAFC" : "FFFFFF",
                        Val = ShadingPatternValues.Clear
                    }));

                var paragraphProperties = new ParagraphProperties(
                    new ParagraphStyleId { Val = styleMap.TableTextStyleId });

                if (!styleMap.FromTemplate)
                {
                    paragraphProperties.Append(
                        new SpacingBetweenLines
                        {
                            Line = "280",
                            LineRule = LineSpacingRuleValues.Auto
                        });
                }

                var paragraph = new Paragraph(paragraphProperties);

                // defaultBold for row 0 makes header cells bold; with BoldToAccent set,
                // CreateRunProperties also gives them the accent color.
                foreach (var inline in BuildInlineElements(mainPart, content, defaultBold: rowIndex == 0, fixedColorHex: null, options))
                {
                    paragraph.Append(inline);
                }

                cell.Append(paragraph);
                row.Append(cell);
            }

            table.Append(row);
        }

        body.Append(table);
        return i;
    }

    /// <summary>
    /// True only when exactly one image match covers the whole trimmed line. "![a](b.png)" passes,
    /// but "![a](b.png) caption" or two images on one line do not.
    /// </summary>
    private static bool IsStandaloneImageLine(string line)
    {
        var matches = ImageRegex.Matches(line);
        return matches.Count == 1 && matches[0].Index == 0 && matches[0].Length == line.Length;
    }

    /// <summary>
    /// Resolves the path the same way CreateImageElement does, only to decide on the caption. A
    /// caption in small gray text follows only when the file exists and the alt text is non-blank,
    /// so a missing image shows just its placeholder.
    /// </summary>
    private void AddStandaloneImageParagraph(
        MainDocumentPart mainPart,
        Body body,
        string markdownDirectory,
        string line,
        StyleMap styleMap)
    {
        var match = ImageRegex.Match(line);
        if (!match.Success)
        {
            return;
        }

        var altText = match.Groups[1].Value;
        var rawPath = match.Groups[2].Value;
        // Surrounding quotes are stripped, so ![x]("my pic.png") resolves; relative paths are
        // combined with the Markdown file's folder.
        var path = rawPath.Trim().Trim('"');
        var fullPath = Path.IsPathRooted(path) ? path : Path.Combine(markdownDirectory, path);
        var imageExists = File.Exists(fullPath);
        var paragraph = new Paragraph(
            new ParagraphProperties(
                new Justification { Val = JustificationValues.Center }),
            CreateImageElement(mainPart, markdownDirectory, altText, rawPath));

        body.Append(paragraph);

        if (imageExists && !string.IsNullOrWhiteSpace(altText))
        {
            var captionParagraph = new Paragraph(
                new ParagraphProperties(
                    new ParagraphStyleId { Val = styleMap.NormalStyleId },
                    new Justification { Val = JustificationValues.Center }),
                new Run(
                    CreateRunProperties(bold: false, italic: false, code: false, colorHex: "667085", options: new ConverterOptions(), fontSize: "20"),
                    new Text($"图注: {altText}")));

            body.Append(captionParagraph);
        }
    }

    /// <summary>
    /// A missing file yields a gray placeholder run naming the path. Otherwise the file is copied
    /// into a new image part and referenced by relationship id from an inline drawing. Extensions
    /// not listed are stored as PNG parts.
    /// </summary>
    private OpenXmlElement CreateImageElement(
        MainDocumentPart mainPart,
        string markdownDirectory,
        string altText,
        string rawPath)
    {
        var path = rawPath.Trim().Trim('"');
        var fullPath = Path.IsPathRooted(path) ? path : Path.Combine(markdownDirectory, path);

        if (!File.Exists(fullPath))
        {
            return new Run(
                CreateRunProperties(bold: false, italic: false, code: false, colorHex: "98A2B3", options: new ConverterOptions(), fontSize: "24"),
                new Text($"[图片未找到] {path}"));
        }

        var ext = Path.GetExtension(fullPath).ToLowerInvariant();
        var imagePartType = ext switch
        {
            ".png" => ImagePartType.Png,
            ".jpg" or ".jpeg" => ImagePartType.Jpeg,
            ".gif" => ImagePartType.Gif,
            ".bmp" => ImagePartType.Bmp,
            ".tif" or ".tiff" => ImagePartType.Tiff,
            _ => ImagePartType.Png
        };

        var imagePart = mainPart.AddImagePart(imagePartType);
        using (var stream = File.OpenRead(fullPath))
        {
            imagePart.FeedData(stream);
        }

        var relationshipId = mainPart.GetIdOfPart(imagePart);
        // The same id goes to both DocProperties and the picture's non-visual properties.
        var drawingObjectId = _drawingObjectId++;
        // Every image is drawn in a fixed 5,400,000 × 3,200,000 EMU box (360,000 EMU per cm, so 15
        // × about 8.9 cm) whatever its pixel size, and Stretch fills that box.
        var inline = new DW.Inline(
            new DW.Extent { Cx = 5400000L, Cy = 3200000L },
            new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
            new DW.DocProperties { Id = drawingObjectId, Name = $"Image {drawingObjectId}", Description = altText },
            new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
            new A.Graphic(
                new A.GraphicData(
                    new PIC.Picture(
                        new PIC.NonVisualPictureProperties(
                            new PIC.NonVisualDrawingProperties { Id = drawingObjectId, Name = Path.GetFileName(fullPath) },
                            new PIC.NonVisualPictureDrawingProperties()),
                        new PIC.BlipFill(
                            new A.Blip { Embed = relationshipId },
                            new A.Stretch(new A.FillRectangle())),
                        new PIC.ShapeProperties(
                            new A.Transform2D(
                                new A.Offset { X = 0L, Y = 0L },
                                new A.Extents { Cx = 5400000L, Cy = 3200000L }),
                            new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
        {
            DistanceFromTop = 0U,
            DistanceFromBottom = 0U,
            DistanceFromLeft = 0U,
            DistanceFromRight = 0U
        };

        var drawing = new Drawing(inline);
        return new Run(drawing);
    }

    /// <summary>
    /// Increments the counter for this level and zeroes all deeper ones. Level 1 returns a
    /// ToChineseNumber numeral plus a separator; deeper levels return dotted numbers, with any zero
    /// ancestor counter raised to 1. For "# A", "## B", "## C", "# D", "### E": B gives "1.1" and C
    /// gives "1.2". D resets levels 2–6, and E gives "2.1.1", because level 2 was 0 and becomes 1.
    /// </summary>
    private string BuildHeadingPrefix(int level)
    {
        _headingCounters[level]++;

        for (var i = level + 1; i <= 6; i++)
        {
            _headingCounters[i] = 0;
        }

        if (level == 1)
        {
            return ToChineseNumber(_headingCounters[1]) + "、";
        }

        var numbers = new List<int>();
        for (var i = 1; i <= level; i++)
        {
            if (_headingCounters[i] == 0)
            {
                _headingCounters[i] = 1;
            }

            numbers.Add(_headingCounters[i]);
        }

        return string.Join('.', numbers);
    }

    /// <summary>
    /// Values 0–20 come from the table. Anything negative or above 20 falls back to decimal digits,
    /// so the 21st level-1 heading is numbered "21".
    /// </summary>
    private static string ToChineseNumber(int value)
    {
        string[] chinese =
        [
            "零", "一", "二", "三", "四", "五", "六", "七", "八", "九", "十",
            "十一", "十二", "十三", "十四", "十五", "十六", "十七", "十八", "十九", "二十"
        ];

        if (value < 0 || value >= chinese.Length)
        {
            return value.ToString();
        }

        return chinese[value];
    }

    /// <summary>
    /// Walks InlineRegex matches left to right, emitting plain runs for the gaps and one formatted
    /// run or hyperlink per match. defaultBold and forceItalic apply to the gaps and combine with
    /// each marker, so bold text in a quote stays italic and italic text in a header cell stays
    /// bold. "a **b** `c`" gives "a ", bold "b", " ", then code "c". Empty input yields one empty
    /// run.
    /// </summary>
    private IEnumerable<OpenXmlElement> BuildInlineElements(
        MainDocumentPart mainPart,
        string text,
        bool defaultBold,
        string? fixedColorHex,
        ConverterOptions options,
        bool forceItalic = false)
    {
        var elements = new List<OpenXmlElement>();
        var lastIndex = 0;

        foreach (Match match in InlineRegex.Matches(text))
        {
            if (match.Index > lastIndex)
            {
                elements.Add(CreateRun(text[lastIndex..match.Index], defaultBold, forceItalic, false, fixedColorHex, options));
            }

            if (match.Groups[2].Success)
            {
                elements.Add(CreateRun(match.Groups[2].Value, bold: true, italic: true, code: false, fixedColorHex, options));
            }
            else if (match.Groups[3].Success)
            {
                elements.Add(CreateRun(match.Groups[3].Value, bold: true, italic: forceItalic, code: false, fixedColorHex, options));
            }
            else if (match.Groups[4].Success)
            {
                elements.Add(CreateRun(match.Groups[4].Value, bold: defaultBold, italic: true, code: false, fixedColorHex, options));
            }
            else if (match.Groups[5].Success)
            {
                elements.Add(CreateRun(match.Groups[5].Value, bold: defaultBold, italic: forceItalic, code: true, fixedColorHex, options));
            }
            else if (match.Groups[6].Success)
            {
                elements.Add(CreateHyperlink(mainPart, match.Groups[6].Value, match.Groups[7].Value, defaultBold, forceItalic, options));
            }

            lastIndex = match.Index + match.Length;
        }

        if (lastIndex < text.Length)
        {
            elements.Add(CreateRun(text[lastIndex..], defaultBold, forceItalic, false, fixedColorHex, options));
        }

        if (elements.Count == 0)
        {
            elements.Add(CreateRun(string.Empty, defaultBold, forceItalic, false, fixedColorHex, options));
        }

        return elements;
    }

    /// <summary>
    /// Only targets that parse as absolute URIs become real hyperlinks, backed by an external
    /// relationship. Anything else, such as "docs/a.md", becomes a blue underlined run without a
    /// link. Links ignore fixedColorHex, so a heading's color does not reach them.
    /// </summary>
    private OpenXmlElement CreateHyperlink(
        MainDocumentPart mainPart,
        string displayText,
        string url,
        bool bold,
        bool italic,
        ConverterOptions options)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return CreateRun(displayText, bold, italic, false, "1D4ED8", options, underline: true);
        }

        var relationship = mainPart.AddHyperlinkRelationship(uri, isExternal: true);

        var runProperties = CreateRunProperties(
            bold,
            italic,
            code: false,
            colorHex: "1D4ED8",
            options: options,
            underline: true,
            fontSize: "24");

        return new Hyperlink(
            new Run(
                runProperties,
                new Text(displayText) { Space = SpaceProcessingModeValues.Preserve }))
        {
            History = OnOffValue.FromBoolean(true),
            Id = relationship.Id
        };
    }

    /// <summary>
    /// Preserve keeps leading and trailing spaces in gap text such as "a ", which would otherwise
    /// be dropped when the run is read.
    /// </summary>
    private static Run CreateRun(string content, bool bold, bool italic, bool code, string? colorHex, ConverterOptions options, bool underline = false)
    {
        var properties = CreateRunProperties(bold, italic, code, colorHex, options, underline);

        return new Run(
            properties,
            new Text(content) { Space = SpaceProcessingModeValues.Preserve });
    }

    /// <summary>
    /// Fonts and size are written when the run is code, when template styles are off, or when a
    /// non-default size is requested; template runs at the default size inherit from styles. Color
    /// precedence is the code color, then the explicit colorHex, then the accent for bold runs when
    /// BoldToAccent is set. Sizes are half-points: "24" is 12 pt, and code is forced to "20" (10
    /// pt). Children are appended in the order the run properties schema expects.
    /// </summary>
    private static RunProperties CreateRunProperties(
        bool bold,
        bool italic,
        bool code,
        string? colorHex,
        ConverterOptions options,
        bool underline = false,
        string fontSize = "24")
    {
        var properties = new RunProperties();

        if (code || !options.UseTemplateStyles || fontSize != "24")
        {
            properties.Append(new RunFonts
            {
                Ascii = code ? "Consolas" : "Calibri",
                EastAsia = code ? "Consolas" : "微软雅黑"
            });
        }

        if (bold)
        {
            properties.Append(new Bold());
        }

        if (italic)
        {
            properties.Append(new Italic());
        }

        if (code)
        {
            properties.Append(new Color { Val = "344054" });
        }
        else if (!string.IsNullOrWhiteSpace(colorHex))
        {
            properties.Append(new Color { Val = colorHex });
        }
        else if (bold && options.BoldToAccent)
        {
            properties.Append(new Color { Val = options.AccentHex });
        }

        if (code || !options.UseTemplateStyles || fontSize != "24")
        {
            properties.Append(new FontSize { Val = code ? "20" : fontSize });
        }

        if (underline)
        {
            properties.Append(new Underline { Val = UnderlineValues.Single });
        }

        if (code)
        {
            properties.Append(new Shading { Fill = "F2F4F7", Val = ShadingPatternValues.Clear });
        }

        return properties;
    }

    /// <summary>
    /// Style ids resolved for one conversion. The defaults match the ids AddStyles and
    /// EnsureTableTextStyle create.
    /// </summary>
    private sealed class StyleMap
    {
        /// <summary>
        /// Set when a template path was given; builders then skip most direct paragraph formatting
        /// and leave it to the template's styles.
        /// </summary>
        public bool FromTemplate { get; init; }

        public string NormalStyleId { get; init; } = "Normal";

        public string TableTextStyleId { get; init; } = "TableText";

        /// <summary>
        /// Indexed by heading level; slot 0 is never read, because heading levels start at 1.
        /// </summary>
        public string[] HeadingStyleIds { get; init; } = ["", "Heading1", "Heading2", "Heading3", "Heading4", "Heading5", "Heading6"];
    }
}
