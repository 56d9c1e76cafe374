/*
 * A window for converting a Markdown file into a Word document. Browse buttons fill the path
 * boxes. The convert button copies the controls into options and runs the converter on a worker
 * thread. Progress and error lines go to a scrolling log box. Once the window has loaded, it asks
 * the update service to check for an update and prepare it; any failure there is logged and does
 * not block conversion.
 */
using System.Windows;
using Microsoft.Win32;

namespace Md2DocxWpf;

public partial class MainWindow : Window
{
    private readonly UpdateService _updateService;

    public MainWindow(UpdateService updateService)
    {
        InitializeComponent();
        _updateService = updateService;
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Being async void, any exception escaping this handler would be rethrown on the UI thread, so
    /// the whole check is wrapped.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = await _updateService.CheckAndPrepareUpdateAsync();
            if (result.Status == UpdateCheckStatus.UpdatePrepared)
            {
                // Only a prepared update is reported; an up-to-date result logs nothing.
                AppendLog($"新版本 {result.Manifest.Version} 已准备就绪，将在下次启动时自动更新。");
            }
        }
        catch (Exception ex)
        {
            // An update failure must not stop conversion.
            _updateService.WriteLog($"Update check failed: {ex.Message}");
        }
    }

    private void BrowseMarkdown_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Markdown 文件 (*.md)|*.md" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        MarkdownPathBox.Text = dialog.FileName;
        // An output path the user already chose is kept; otherwise C:\notes\a.md suggests
        // C:\notes\a.docx.
        if (string.IsNullOrWhiteSpace(DocxPathBox.Text))
        {
            DocxPathBox.Text = Path.ChangeExtension(dialog.FileName, ".docx");
        }
    }

    private void BrowseDocx_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "Word 文档 (*.docx)|*.docx", DefaultExt = ".docx" };
        if (dialog.ShowDialog(this) == true)
        {
            DocxPathBox.Text = dialog.FileName;
        }
    }

    private void BrowseTemplate_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Word 文档 (*.docx)|*.docx" };
        if (dialog.ShowDialog(this) == true)
        {
            TemplatePathBox.Text = dialog.FileName;
        }
    }

    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        var markdownPath = MarkdownPathBox.Text.Trim();
        var docxPath = DocxPathBox.Text.Trim();
        var options = new ConverterOptions
        {
            TemplatePath = TemplatePathBox.Text,
            HeaderText = HeaderTextBox.Text,
            CoverPage = CoverPageCheckBox.IsChecked == true,
            CoverToc = CoverTocCheckBox.IsChecked == true,
            CoverVersion = CoverVersionBox.Text,
            CoverDate = CoverDateBox.Text,
            AutoNumber = AutoNumberCheckBox.IsChecked == true,
            BlueHeading = BlueHeadingCheckBox.IsChecked == true,
            BoldToAccent = BoldToAccentCheckBox.IsChecked == true
        };

        // Disabling the button blocks a second conversion while one runs; finally re-enables it
        // even after a failure.
        ConvertButton.IsEnabled = false;
        // The log callback runs on the worker thread, so each line goes through Dispatcher.Invoke,
        // because the log box may only be touched on the UI thread.
        try
        {
            // A new converter each time: it keeps heading counters per instance.
            await Task.Run(() => new MarkdownDocxConverter().Convert(
                markdownPath,
                docxPath,
                options,
                line => Dispatcher.Invoke(() => AppendLog(line))));
        }
        catch (Exception ex)
        {
            // Conversion errors show only their message in the log; no dialog opens.
            AppendLog(ex.Message);
        }
        finally
        {
            ConvertButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Must run on the UI thread; scrolling to the end keeps the newest line visible.
    /// </summary>
    private void AppendLog(string line)
    {
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    }
}
