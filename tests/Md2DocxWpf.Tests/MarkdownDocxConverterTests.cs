/*
 * Drives MarkdownDocxConverter end to end on markdown written into a per-test temporary folder,
 * then reopens the produced .docx with the Open XML SDK and checks its headings, runs, hyperlinks,
 * tables, images, header and footer. One test uses the built-in styles, one uses a template built
 * in code, and one covers the argument checks. The helpers at the end build the markdown and
 * template inputs and read text and style ids back out of the result.
 */
using System.Security.Cryptography;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Md2DocxWpf;

namespace Md2DocxWpf.Tests;

public sealed class MarkdownDocxConverterTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so the fixed names "input.md", "out.docx" and
    /// "template.docx" never clash between tests.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("md2docx-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void Convert_WithBuiltInStyles_WritesEveryMarkdownElement()
    {
        // Writes the image that "pic.png" points to, so that reference resolves, while
        // "missing.png" is left absent to exercise the placeholder path.
        File.WriteAllBytes(Path.Combine(_directory, "pic.png"), System.Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        var markdownPath = WriteMarkdown(
            "# 文档标题",
            "## 概述",
            "正文 **粗体** *斜体* `代码` [链接](https://example.com/a)",
            "### 细节",
            "1. 第一项",
            "2. 第二项",
            "- 无序甲",
            "> 引用",
            "```",
            "line one",
            "line two",
            "```",
            "| 名称 | 值 |",
            "| --- | :-: |",
            "| a | 1 |",
            "---",
            "![示意图](pic.png)",
            "![缺失](missing.png)",
            "# 第二章");
        var docxPath = Path.Combine(_directory, "out.docx");
        var log = new List<string>();

        // With CoverPage on, the first heading becomes the cover title rather than a Heading1, and
        // AutoNumber numbers the remaining headings from chapter one.
        new MarkdownDocxConverter().Convert(markdownPath, docxPath, new ConverterOptions
        {
            CoverPage = true,
            CoverToc = true,
            AutoNumber = true,
            HeaderText = " 内部文档 "
        }, log.Add);

        // A successful run reports exactly one log line, the completion message with the output
        // path.
        Assert.Equal($"转换完成，输出文件: {docxPath}", Assert.Single(log));
        using var document = WordprocessingDocument.Open(docxPath, isEditable: false);
        var mainPart = document.MainDocumentPart!;
        var body = mainPart.Document!.Body!;
        var paragraphs = body.Elements<Paragraph>().ToList();

        Assert.Equal("文档标题", TextOf(paragraphs[0]));
        Assert.Contains(body.Descendants<FieldCode>(), code => code.Text.Contains("TOC"));
        // The cover title must not also appear as a Heading1 in the body.
        Assert.DoesNotContain(paragraphs, p => StyleOf(p) == "Heading1" && TextOf(p) == "文档标题");
        // Numbering is hierarchical: "## 概述" under the first chapter becomes "1.1", and "### 细节"
        // below it becomes "1.1.1".
        Assert.Contains(paragraphs, p => StyleOf(p) == "Heading2" && TextOf(p) == "1.1 概述");
        Assert.Contains(paragraphs, p => StyleOf(p) == "Heading3" && TextOf(p) == "1.1.1 细节");
        // The second "#" heading opens chapter two, so top-level numbers use the "二、" form rather
        // than digits.
        Assert.Contains(paragraphs, p => StyleOf(p) == "Heading1" && TextOf(p).StartsWith("二、", StringComparison.Ordinal));

        var runs = body.Descendants<Run>().ToList();
        Assert.NotNull(runs.Single(r => r.InnerText == "粗体").RunProperties!.Bold);
        Assert.NotNull(runs.Single(r => r.InnerText == "斜体").RunProperties!.Italic);
        Assert.Equal("Consolas", runs.Single(r => r.InnerText == "代码").RunProperties!.RunFonts!.Ascii!.Value);
        Assert.NotNull(runs.Single(r => r.InnerText == "引用").RunProperties!.Italic);

        // The fenced code block becomes one paragraph with a single run, and its lines are
        // separate Text elements joined by a Break, checked after the run's first child.
        var codeRun = paragraphs.Single(p => TextOf(p).StartsWith("line one", StringComparison.Ordinal)).Elements<Run>().Single();
        Assert.Collection(
            codeRun.ChildElements.Skip(1),
            text => Assert.Equal("line one", ((Text)text).Text),
            lineBreak => Assert.IsType<Break>(lineBreak),
            text => Assert.Equal("line two", ((Text)text).Text));
        // The list marker text keeps its trailing space only because the space-preserve attribute
        // is set, which is why the test checks that attribute.
        Assert.Equal(SpaceProcessingModeValues.Preserve, body.Descendants<Text>().Single(t => t.Text == "1. ").Space!.Value);

        var hyperlink = Assert.Single(body.Descendants<Hyperlink>());
        Assert.Equal("链接", hyperlink.InnerText);
        // The hyperlink element carries only a relationship id, so the target is found through the
        // main part's hyperlink relationships.
        Assert.Equal(new Uri("https://example.com/a"), mainPart.HyperlinkRelationships.Single(r => r.Id == hyperlink.Id).Uri);

        var table = Assert.Single(body.Elements<Table>());
        Assert.Equal(
            new[] { "名称|值", "a|1" },
            table.Elements<TableRow>().Select(row => string.Join("|", row.Elements<TableCell>().Select(c => c.InnerText))));

        // Only pic.png is embedded; the missing image produces a text placeholder and no image
        // part.
        Assert.Single(mainPart.ImageParts);
        Assert.Single(body.Descendants<Drawing>());
        Assert.Contains(paragraphs, p => TextOf(p) == "图注: 示意图");
        Assert.Contains(paragraphs, p => TextOf(p) == "[图片未找到] missing.png");

        // The header text is trimmed of the spaces it was given.
        Assert.Equal("内部文档", mainPart.HeaderParts.Single().Header!.InnerText);
        var footer = mainPart.FooterParts.Single().Footer!;
        Assert.Contains(footer.Descendants<FieldCode>(), code => code.Text.Trim() == "PAGE");
        // The footer's page number comes from a PAGE field, and the literal text before it needs
        // preserved spaces so Word keeps them.
        Assert.Equal(SpaceProcessingModeValues.Preserve, footer.Descendants<Text>().Single(t => t.Text == "第 ").Space!.Value);
    }

    [Fact]
    public void Convert_WithTemplate_UsesTemplateStyleIdsAndKeepsTemplate()
    {
        var templatePath = WriteTemplate();
        var templateHash = SHA256.HashData(File.ReadAllBytes(templatePath));
        var markdownPath = WriteMarkdown("# 标题", "正文段落", "| 甲 | 乙 |");
        var docxPath = Path.Combine(_directory, "out.docx");

        new MarkdownDocxConverter().Convert(markdownPath, docxPath, new ConverterOptions { TemplatePath = templatePath });

        // The template file's bytes must be unchanged after conversion, which shows the converter
        // writes only to the output path.
        Assert.Equal(templateHash, SHA256.HashData(File.ReadAllBytes(templatePath)));
        using var document = WordprocessingDocument.Open(docxPath, isEditable: false);
        var body = document.MainDocumentPart!.Document!.Body!;
        var paragraphs = body.Elements<Paragraph>().ToList();
        // Body content from the template is dropped; only its styles and section settings carry
        // over.
        Assert.DoesNotContain(paragraphs, p => TextOf(p) == "模板占位内容");
        Assert.Equal("tpl-h1", StyleOf(paragraphs.Single(p => TextOf(p) == "标题")));
        var bodyParagraph = paragraphs.Single(p => TextOf(p) == "正文段落");
        Assert.Equal("tpl-normal", StyleOf(bodyParagraph));
        // With a template, body paragraphs take size from the template style, so no direct
        // FontSize is written.
        Assert.Null(bodyParagraph.Descendants<FontSize>().FirstOrDefault());
        Assert.All(body.Descendants<TableCell>(), cell => Assert.Equal("tpl-table", StyleOf(cell.GetFirstChild<Paragraph>()!)));
        // The template's page width (12240) survives in the output's section properties.
        Assert.Equal(12240U, body.GetFirstChild<SectionProperties>()!.GetFirstChild<PageSize>()!.Width!.Value);
    }

    [Fact]
    public void Convert_RefusesMissingInputsAndTemplateAsOutput()
    {
        var templatePath = WriteTemplate();
        var markdownPath = WriteMarkdown("正文");
        var converter = new MarkdownDocxConverter();

        // Using the template path as the output path is refused before anything is written.
        Assert.Throws<InvalidOperationException>(() =>
            converter.Convert(markdownPath, templatePath, new ConverterOptions { TemplatePath = templatePath }));
        Assert.Throws<FileNotFoundException>(() => converter.Convert(
            markdownPath,
            Path.Combine(_directory, "out.docx"),
            new ConverterOptions { TemplatePath = Path.Combine(_directory, "missing.docx") }));
        // A missing markdown file fails with this exact localized message.
        var missingMarkdown = Assert.Throws<FileNotFoundException>(() =>
            converter.Convert(Path.Combine(_directory, "missing.md"), Path.Combine(_directory, "out.docx"), new ConverterOptions()));
        Assert.Equal("Markdown 文件不存在", missingMarkdown.Message);
    }

    private string WriteMarkdown(params string[] lines)
    {
        var path = Path.Combine(_directory, "input.md");
        File.WriteAllLines(path, lines);
        return path;
    }

    private string WriteTemplate()
    {
        var path = Path.Combine(_directory, "template.docx");
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        mainPart.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(
            ParagraphStyle("tpl-normal", "正文", isDefault: true),
            ParagraphStyle("tpl-h1", "标题 1", isDefault: false),
            ParagraphStyle("tpl-table", "表格文字", isDefault: false));
        mainPart.Document = new Document(new Body(
            new Paragraph(new Run(new Text("模板占位内容"))),
            new SectionProperties(new PageSize { Width = 12240U, Height = 15840U })));
        return path;
    }

    /// <summary>
    /// Only the style marked default gets the Default flag; the others leave it unset.
    /// </summary>
    private static Style ParagraphStyle(string id, string name, bool isDefault) =>
        new(new StyleName { Val = name }) { Type = StyleValues.Paragraph, StyleId = id, Default = isDefault ? OnOffValue.FromBoolean(true) : null };

    /// <summary>
    /// Concatenates every Text descendant, so text split across runs, numbering prefixes and fields
    /// reads as one string.
    /// </summary>
    private static string TextOf(OpenXmlElement element) => string.Concat(element.Descendants<Text>().Select(t => t.Text));

    private static string? StyleOf(Paragraph paragraph) => paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
}
