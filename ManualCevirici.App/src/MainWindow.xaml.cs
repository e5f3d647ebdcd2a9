/*
 * This is the main window of a PDF manual translator. It creates projects from a chosen, dropped
 * or bundled sample PDF, or opens saved ones. It shows each page next to its translated preview
 * and lets the user read, translate, edit, export and print page ranges. Long-running actions go
 * through Work, which sets the busy flag, creates a cancellation source that Pause and closing the
 * window can trigger, and reports errors through Safe. Grid edits are saved in order on a
 * background chain of tasks, and Work waits for that chain before any action starts. Writes to
 * project files happen under the project's write lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ManualCevirici.Core;
using PrintDialog = System.Windows.Controls.PrintDialog;

namespace ManualCevirici.App;

public partial class MainWindow : Window
{
    private readonly string[] arguments;
    private readonly SettingsStore settings;
    private readonly PdfRenderer renderer;
    private readonly PdfComposer composer = new();
    private readonly TranslationJob job;
    /// <summary>
    /// The open project, or null before any project is loaded; most commands return early while it
    /// is null.
    /// </summary>
    private ProjectStore? project;
    /// <summary>
    /// Stored data for the page being shown, or null when that page has not been read yet.
    /// </summary>
    private PageData? currentPage;
    private int currentNumber = 1;
    /// <summary>
    /// busy is true while a Work action runs and blocks every other action. synchronizingPreview
    /// blocks re-entry while one preview scroll is being mirrored to the other.
    /// </summary>
    private bool busy, synchronizingPreview;
    /// <summary>
    /// The tail of the chain of queued grid-edit saves. EditEnding appends to it, and Work and
    /// Print await it so that actions see saved edits.
    /// </summary>
    private Task pendingEditSave = Task.CompletedTask;
    /// <summary>
    /// Cancellation source for the running Work action. It is null when the window is idle.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// The editable glossary shown in GlossaryGrid. It holds copies of the saved entries, so edits
    /// change settings only when they are saved.
    /// </summary>
    private ObservableCollection<GlossaryEntry> glossary = [];

    /// <summary>
    /// Folder that holds every project. New projects are created here, and the library lists its
    /// subfolders.
    /// </summary>
    private string ProjectsRoot => Path.Combine(settings.Root, "Projects");

    public MainWindow(string[] args)
    {
        InitializeComponent();
        arguments = args;
        // Keeps the designed window size at least 30 pixels smaller than the screen work area in
        // each direction.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 30);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 30);
        // Settings and PDF rendering assets are read from folders next to the executable, not from
        // the user profile.
        settings = new SettingsStore(Path.Combine(AppContext.BaseDirectory, "Data"));
        renderer = new PdfRenderer(Path.Combine(AppContext.BaseDirectory, "assets"));
        job = new TranslationJob(new PdfExtractor(), new WindowsOcr(renderer), composer);
        Loaded += OnLoaded;
        // While a job runs, closing the window cancels the job and refuses to close. The user has
        // to close again once the job has saved and finished.
        Closing += (_, e) => { if (busy) { operation?.Cancel(); e.Cancel = true; StatusText.Text = "İşlem durduruluyor. Kaydedildikten sonra pencereyi kapatabilirsiniz."; } };
    }

    private async void OnLoaded(object s, RoutedEventArgs e)
    {
        // Settings must load before the controls are filled and before any project is created,
        // because NewProjectAsync reads its settings from those controls.
        await Safe(async () =>
        {
            await settings.LoadAsync();
            LoadSettingsControls();
            // The sample flag is true only when the given path resolves, ignoring case, to the
            // sample PDF bundled in the assets folder.
            if (arguments.Length >= 2 && arguments[0] == "--open")
                await NewProjectAsync(arguments[1], Path.GetFullPath(arguments[1]).Equals(Path.Combine(AppContext.BaseDirectory, "assets", "Ornek_Teknik_Manual.pdf"), StringComparison.OrdinalIgnoreCase));
            else if (arguments.Length >= 2 && arguments[0] == "--project")
                await UseProjectAsync(await ProjectStore.OpenAsync(arguments[1]));
        });
    }

    private void LoadSettingsControls()
    {
        AzureKey.Password = settings.Key;
        RegionBox.Text = settings.Saved.Translation.Region;
        OcrBox.IsChecked = settings.Saved.Translation.UseOcr;
        ForceOcrBox.IsChecked = settings.Saved.Translation.ForceOcr;
        // Selects the combo item whose Tag equals the saved value. If no item matches, the current
        // selection stays as it is.
        LanguageBox.Items.Cast<ComboBoxItem>().Where(x => (string)x.Tag == settings.Saved.Translation.SourceLanguage).ToList().ForEach(x => LanguageBox.SelectedItem = x);
        ProviderBox.Items.Cast<ComboBoxItem>().Where(x => (string)x.Tag == settings.Saved.Translation.Provider).ToList().ForEach(x => ProviderBox.SelectedItem = x);
        UpdateProviderControls();
        // Copies the saved entries into new objects. Edits in the grid therefore do not change the
        // saved settings until SaveSettings runs.
        glossary = new ObservableCollection<GlossaryEntry>(settings.Saved.Translation.Glossary.Select(g => new GlossaryEntry { Source = g.Source, Target = g.Target }));
        // Seeds one default term unless an entry with the same source already exists, compared
        // after trimming and ignoring case. This keeps the term from being added twice on each
        // load.
        if (!glossary.Any(g => g.Source.Trim().Equals("temperature sensor", StringComparison.OrdinalIgnoreCase)))
            glossary.Add(new GlossaryEntry { Source = "temperature sensor", Target = "sıcaklık sensörü" });
        // For English sources the standard technical terms are also added. Any that are already
        // present are presumably skipped, as the method name suggests.
        if (settings.Saved.Translation.SourceLanguage == "en")
            TechnicalManualLanguage.AddMissingTerms(glossary);
        GlossaryGrid.ItemsSource = glossary;
        UpdateProviderStatus();
    }

    /// <summary>
    /// Builds settings from what the controls show right now, not from the saved file. Glossary
    /// rows with a blank source or target are dropped, and the rest are trimmed. Casting
    /// SelectedItem throws if a combo box has no selection.
    /// </summary>
    private TranslationSettings ReadSettings()
    {
        return new TranslationSettings
        {
            Provider = (string)((ComboBoxItem)ProviderBox.SelectedItem).Tag,
            Region = RegionBox.Text.Trim(),
            SourceLanguage = (string)((ComboBoxItem)LanguageBox.SelectedItem).Tag,
            UseOcr = OcrBox.IsChecked == true,
            ForceOcr = ForceOcrBox.IsChecked == true,
            Glossary = glossary.Where(g => !string.IsNullOrWhiteSpace(g.Source) && !string.IsNullOrWhiteSpace(g.Target))
                .Select(g => new GlossaryEntry { Source = g.Source.Trim(), Target = g.Target.Trim() }).ToList()
        };
    }

    private void ProviderChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before these named elements
        // exist. This guard skips that early call.
        if (LanguageBox is null || AzureFields is null) return;
        UpdateProviderControls();
    }

    private void UpdateProviderControls()
    {
        // Choosing the offline provider hides the Azure key fields. It also pins the source
        // language to the first item and locks that choice, because the offline engine offers no
        // language selection here.
        bool offline = ((ComboBoxItem)ProviderBox.SelectedItem).Tag as string == "offline";
        AzureFields.Visibility = offline ? Visibility.Collapsed : Visibility.Visible;
        LanguageBox.IsEnabled = !offline;
        if (offline) LanguageBox.SelectedIndex = 0;
        ProviderNote.Text = offline
            ? "Shop manual dili: elektrik, hidrolik, arıza teşhisi ve sökme-takma terimleri kullanılır. Çeviri bu bilgisayarda yapılır. Belirsiz talimatlar kontrol için işaretlenir."
            : "Çeviriyi başlattığında metin Microsoft Azure’a gönderilir ve hesabının tarifesi uygulanır. PDF seçme ve önizleme yerelde çalışır.";
    }

    private void UpdateProviderStatus()
    {
        // The open project's provider takes priority. Only when no project is open does the saved
        // default decide. In Azure mode the text only reports whether a key is stored; it does not
        // check that the key works.
        ProviderStatus.Text = project?.Info.Settings.Provider == "offline" || (project is null && settings.Saved.Translation.Provider == "offline")
            ? "●  Ücretsiz · çevrimdışı"
            : settings.Key.Length > 0 ? "●  Azure anahtarı kayıtlı" : "●  Azure anahtarı gerekli";
    }

    /// <summary>
    /// Maps a provider tag to a translator. An unknown tag throws an error telling the user to
    /// create a new project. Callers dispose the result when it implements IDisposable.
    /// </summary>
    private ITextTranslator CreateTranslator(string provider, string key, string region) => provider switch
    {
        "offline" => new OfflineTranslator(Path.Combine(AppContext.BaseDirectory, "assets")),
        "azure" => new AzureTranslator(key, region, null),
        _ => throw new InvalidDataException("Çeviri yöntemi tanınmadı. Yeni proje oluşturun.")
    };

    /// <summary>
    /// Runs an action and turns its failures into status text. Cancellation only updates the status
    /// bar. Any other error is also shown in a message box. HTTP errors that mention SSL are
    /// replaced by a plain message about the internet connection.
    /// </summary>
    private async Task Safe(Func<Task> action)
    {
        try { await action(); }
        catch (OperationCanceledException) { StatusText.Text = "Duraklatıldı. Kaydedilen satırlardan devam edebilirsin."; }
        catch (Exception ex)
        {
            StatusText.Text = ex is HttpRequestException && ex.Message.Contains("SSL") ? "Çeviri bağlantısı kurulamadı. İnternet bağlantısını kontrol edin." : ex.Message;
            MessageBox.Show(this, StatusText.Text, "Manual Çevirici", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Applies the busy state to every control. Buttons that need a project stay disabled while no
    /// project is open, and the grid becomes read-only so edits cannot start during a job.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        PdfButton.IsEnabled = ProjectButton.IsEnabled = SampleButton.IsEnabled = !value;
        AnalyzeButton.IsEnabled = SelectCurrentButton.IsEnabled = !value && project is not null;
        RebuildTextButton.IsEnabled = !value;
        TranslateButton.IsEnabled = ExportButton.IsEnabled = PrintButton.IsEnabled = !value && project is not null;
        PauseButton.IsEnabled = value;
        FirstPage.IsEnabled = LastPage.IsEnabled = CurrentPageBox.IsEnabled = !value;
        SegmentsGrid.IsReadOnly = value;
        KeepButton.IsEnabled = !value;
        NextReviewButton.IsEnabled = !value && currentPage is not null;
    }

    private async Task Work(Func<CancellationToken, Task> action)
    {
        // A second action started while one is running is ignored without any message, so at most
        // one Work action runs at a time.
        if (busy) return;
        // Committing edits before SetBusy(true) matters. EditEnding ignores commits while busy, so
        // an edit committed later would never be saved.
        SegmentsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        SegmentsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        SetBusy(true);
        operation = new CancellationTokenSource();
        // Waits for queued edit saves before the action starts. The finally block clears the
        // cancellation source even when Safe reports an error, so the next action starts with a
        // fresh one.
        try { await pendingEditSave; await Safe(() => action(operation.Token)); }
        finally { operation.Dispose(); operation = null; SetBusy(false); }
    }

    /// <summary>
    /// Creates a progress sink tied to the operation running when it is made. Reports from an
    /// earlier operation are dropped once a newer one has started. With no operation running, every
    /// report is shown.
    /// </summary>
    private IProgress<JobProgress> Progress()
    {
        var ownerOperation = operation;
        return new DispatcherProgress<JobProgress>(Dispatcher, p =>
        {
            if (ownerOperation is not null && !ReferenceEquals(ownerOperation, operation)) return;
            StatusText.Text = p.Message;
            // Example: 3 of 12 completed sets the bar to 25. A total of 0 shows 0 to avoid
            // dividing by zero.
            JobProgressBar.Value = p.Total == 0 ? 0 : 100.0 * p.Completed / p.Total;
        });
    }

    private async Task NewProjectAsync(string path, bool sample)
    {
        // Settings are read before Work starts, so the new project uses the current control values
        // even if they were never saved.
        var config = ReadSettings();
        await Work(async token =>
        {
            StatusText.Text = "PDF kopyalanıyor ve proje hazırlanıyor…";
            var value = await ProjectStore.CreateAsync(path, ProjectsRoot, config, sample, token);
            await UseProjectAsync(value, token);
        });
    }

    /// <summary>
    /// Makes the given store the open project, resets navigation to page 1 and shows the workspace.
    /// When the project was made with an older text layout (TextFlowVersion below 4) or an older
    /// English term set, a button is shown that rebuilds it as a new project.
    /// </summary>
    private async Task UseProjectAsync(ProjectStore value, CancellationToken token = default)
    {
        project = value;
        currentNumber = 1;
        currentPage = null;
        UpdateProviderStatus();
        LastPage.Text = FirstPage.Text = CurrentPageBox.Text = "1";
        bool olderLanguage = value.Info.Settings.SourceLanguage == "en" && value.Info.Settings.TechnicalLanguageVersion < TechnicalManualLanguage.Version;
        RebuildTextButton.Visibility = value.Info.Settings.TextFlowVersion < 4 || olderLanguage
            ? Visibility.Visible : Visibility.Collapsed;
        RebuildTextButton.Content = olderLanguage ? "Shop manual diliyle yeni proje" : "Metin düzenini güncelleyerek yeni proje";
        DocumentName.Text = value.Info.Name;
        double size = value.Info.SourceBytes / 1024.0 / 1024.0;
        DocumentMeta.Text = $"{value.Info.PageCount:N0} sayfa  ·  {size:N1} MB  ·  {value.Info.Settings.SourceLanguage.ToUpperInvariant()} → TR  ·  "
            + (value.Info.Settings.Provider == "offline" ? "Ücretsiz / yerel" : "Azure")
            + (value.Info.IsSample ? "  ·  SENTETİK TEST BELGESİ" : "");
        SwitchView(WorkspaceView);
        await DisplayPageAsync(1, false, token);
        // Re-applies the busy state, because the enabled state of project-dependent buttons
        // changes now that a project is set.
        SetBusy(busy);
        StatusText.Text = value.Info.Settings.TextFlowVersion < 4 || olderLanguage
            ? "Kaydedilmiş proje açıldı. Türkçeye çevir ile hatalı otomatik satırlar yeniden denenir. Yeni satır birleştirme için ayrı bir proje oluşturabilirsiniz; önceki düzenlemeler korunur."
            : "PDF hazır. Sayfa numarasını yazıp Enter’a bas, Bu sayfayı seç ve Türkçeye çevir. Aralık da girebilirsin.";
    }

    /// <summary>
    /// Shows one page. It renders the original, loads stored page data and, when extract is true
    /// and the page has none, reads the page through the job. If any segment has a translation, it
    /// also composes a single-page preview PDF and renders that. Numbers outside 1..PageCount
    /// return without changes, so Previous on page 1 and Next on the last page do nothing.
    /// </summary>
    private async Task DisplayPageAsync(int number, bool extract, CancellationToken token)
    {
        if (project is null || number < 1 || number > project.Info.PageCount) return;
        currentNumber = number;
        CurrentPageBox.Text = number.ToString();
        PageCaption.Text = $"{number} / {project.Info.PageCount}";
        // The last argument is passed through to the renderer, presumably as the output
        // resolution, and is used for both the original and the translated image.
        string image = await renderer.RenderAsync(project.SourcePdf, number, Path.Combine(project.PreviewFolder, "original"), token, 1400);
        OriginalImage.Source = LoadImage(image);
        OriginalPlaceholder.Visibility = Visibility.Collapsed;
        currentPage = project.HasPage(number) ? await project.LoadPageAsync(number, token) : null;
        if (extract && currentPage is null) currentPage = await job.EnsurePageAsync(project, number, token);
        SegmentsGrid.ItemsSource = currentPage?.Segments;
        // The caption shows the page's own review note for OCR pages, otherwise the number of rows
        // waiting for review, otherwise the number of source rows.
        ReviewCaption.Text = currentPage is null ? "Sayfayı oku ile kaynak satırları çıkar." : currentPage.UsedOcr ? currentPage.ReviewNote : currentPage.ReviewCount > 0 ? $"{currentPage.ReviewCount} satır kontrol bekliyor." : $"{currentPage.Segments.Count} kaynak satır.";
        ReviewCaption.MaxWidth = 490;
        ReviewCaption.TextTrimming = TextTrimming.CharacterEllipsis;
        ReviewCaption.ToolTip = currentPage?.ReviewNote;
        if (currentPage?.Segments.Any(s => s.Translation is not null) == true)
        {
            string previewPdf = Path.Combine(project.PreviewFolder, "translated.pdf");
            // The preview is composed on a worker thread and always written to the same file name.
            // Its first page is then rendered, because the preview holds only this page.
            await Task.Run(() => composer.CreatePreview(project.SourcePdf, currentPage, previewPdf), token);
            string translated = await renderer.RenderAsync(previewPdf, 1, Path.Combine(project.PreviewFolder, "translated"), token, 1400);
            TranslatedImage.Source = LoadImage(translated);
            TranslatedPlaceholder.Visibility = Visibility.Collapsed;
            PreviewStatus.Text = currentPage.ReviewCount > 0 ? $"{currentPage.ReviewCount} satırda orijinal korundu" : currentPage.Complete ? "Çeviri hazır" : "Kısmi çeviri";
        }
        else
        {
            TranslatedImage.Source = null;
            TranslatedPlaceholder.Visibility = Visibility.Visible;
            PreviewStatus.Text = "Henüz çevrilmedi";
        }
    }

    /// <summary>
    /// Loads a bitmap fully into memory. The OnLoad cache option reads the whole stream during
    /// EndInit, so the stream can be closed and the file is not held open. Freezing makes the
    /// bitmap immutable and usable from any thread.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage LoadImage(string path)
    {
        using var stream = File.OpenRead(path);
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Reads the first and last page fields and checks them. Example: with a 4-page project, "3" to
    /// "5" throws because the end is past the last page, and "3" to "2" throws because first is
    /// greater than last. A field that is not a number also throws.
    /// </summary>
    private (int First, int Last) Range()
    {
        if (project is null || !int.TryParse(FirstPage.Text, out int first) || !int.TryParse(LastPage.Text, out int last) || first < 1 || last > project.Info.PageCount || first > last)
            throw new InvalidOperationException("Sayfa aralığını kontrol et. Başlangıç 1’den küçük, bitiş toplam sayfadan büyük olamaz.");
        return (first, last);
    }

    private async void OpenPdf(object s, RoutedEventArgs e)
    {
        if (busy) return;
        var picker = new OpenFileDialog { Filter = "PDF belgesi|*.pdf", Title = "Shop manual PDF’ini seç", CheckFileExists = true };
        if (picker.ShowDialog(this) == true) await Safe(() => NewProjectAsync(picker.FileName, false));
    }

    /// <summary>
    /// Accepts a drop only when it is exactly one existing file with a .pdf extension, compared
    /// ignoring case. On failure path is set to an empty string.
    /// </summary>
    public static bool TryPdfDrop(IDataObject data, out string path)
    {
        path = "";
        if (!data.GetDataPresent(DataFormats.FileDrop) || data.GetData(DataFormats.FileDrop) is not string[] files || files.Length != 1 ||
            !Path.GetExtension(files[0]).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || !File.Exists(files[0])) return false;
        path = files[0];
        return true;
    }

    private void PdfDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // Marking the event as handled makes the copy cursor shown here win over the default drag
        // behaviour. Drops are refused while busy.
        e.Effects = !busy && TryPdfDrop(e.Data, out _) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void PdfDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Handled = true;
        if (busy) { StatusText.Text = "İşlem bitince PDF’yi bırakabilirsiniz."; return; }
        if (!TryPdfDrop(e.Data, out string path)) { StatusText.Text = "Tek bir PDF dosyasını sürükleyip bırakın."; return; }
        await Safe(() => NewProjectAsync(path, false));
    }

    private void SelectCurrentPage(object s, RoutedEventArgs e)
    {
        if (busy || project is null) return;
        // Sets both ends of the range to the page on screen, so Translate, Export and Print then
        // work on this page alone.
        FirstPage.Text = LastPage.Text = currentNumber.ToString();
        StatusText.Text = $"{currentNumber}. sayfa seçildi. Türkçeye çevir düğmesine basın; birkaç sayfa için başlangıç ve bitişi değiştirin.";
    }

    /// <summary>
    /// Creates a fresh project from the same source PDF with the same settings and name. The old
    /// project stays in the library untouched. Afterwards it returns to the page that was open,
    /// because UseProjectAsync resets the view to page 1.
    /// </summary>
    private async void RebuildText(object s, RoutedEventArgs e)
    {
        if (busy || project is null) return;
        var previous = project;
        int pageNumber = currentNumber;
        await Work(async token =>
        {
            // Round-tripping the settings through JSON makes a deep copy, so the new project does
            // not share a settings object with the old one.
            var value = JsonSerializer.Deserialize<TranslationSettings>(JsonSerializer.Serialize(previous.Info.Settings))!;
            var created = await ProjectStore.CreateAsync(previous.SourcePdf, ProjectsRoot, value, previous.Info.IsSample, token);
            created.Info.Name = previous.Info.Name;
            // The name is changed after creation, so project.json is rewritten to store that name.
            // An atomic write avoids leaving a half-written file.
            await JsonFiles.WriteAtomicAsync(Path.Combine(created.Folder, "project.json"), created.Info, token);
            await UseProjectAsync(created, token);
            await DisplayPageAsync(pageNumber, false, token);
            FirstPage.Text = LastPage.Text = pageNumber.ToString();
            StatusText.Text = "Shop manual diliyle yeni proje hazır. Önceki çalışma Projelerim’de duruyor; seçili sayfayı yeniden çevirin.";
        });
    }

    private async void OpenSample(object s, RoutedEventArgs e)
    {
        if (busy) return;
        string sample = Path.Combine(AppContext.BaseDirectory, "assets", "Ornek_Teknik_Manual.pdf");
        await Safe(() => NewProjectAsync(sample, true));
    }

    private async void OpenProject(object s, RoutedEventArgs e)
    {
        if (busy) return;
        var picker = new OpenFileDialog { Filter = "Çeviri projesi|project.json", InitialDirectory = Directory.Exists(ProjectsRoot) ? ProjectsRoot : settings.Root };
        if (picker.ShowDialog(this) == true)
            await Work(async token => await UseProjectAsync(await ProjectStore.OpenAsync(picker.FileName, token), token));
    }

    /// <summary>
    /// Reads the current page's source rows while holding the project write lock. Translation is
    /// not run here, and the status message states that no data left the computer.
    /// </summary>
    private async void AnalyzePage(object s, RoutedEventArgs e)
        => await Work(async token => { if (project is null) return; StatusText.Text = "Sayfadaki yazı okunuyor…"; using var writerLock = project.AcquireWriteLock(); await DisplayPageAsync(currentNumber, true, token); StatusText.Text = "Kaynak satırlar hazır. İnternete veri gönderilmedi."; });

    /// <summary>
    /// Translates the chosen range with the provider the project was created with, not the current
    /// settings. An Azure project without a saved key sends the user to Settings instead of
    /// failing. The translator is disposed only after the inner Work has finished.
    /// </summary>
    private async void Translate(object s, RoutedEventArgs e)
    {
        if (busy || project is null) return;
        await Safe(async () =>
        {
            var range = Range();
            if (project.Info.Settings.Provider == "azure" && string.IsNullOrWhiteSpace(settings.Key))
            {
                SwitchView(SettingsView);
                StatusText.Text = "Bu proje Azure ile oluşturulmuş. Ücretsiz çeviri için Ayarlar’dan ücretsiz motoru kaydet ve PDF ile yeni proje aç.";
                return;
            }
            ITextTranslator translator = CreateTranslator(project.Info.Settings.Provider, settings.Key, settings.Saved.Translation.Region);
            using var lifetime = translator as IDisposable;
            await Work(async token =>
            {
                // After the run, the preview jumps to the first page of the range and the status
                // shows project-wide totals, not totals for the range alone.
                await job.RunAsync(project, range.First, range.Last, translator, Progress(), token);
                await DisplayPageAsync(range.First, false, token);
                var counts = await project.GetCountsAsync();
                StatusText.Text = $"Seçilen aralık tamamlandı. Projede {counts.Finished} sayfa hazır, {counts.Review} satır kontrol bekliyor.";
            });
        });
    }

    /// <summary>
    /// Only asks the running operation to stop. The job's own code decides where to stop and what
    /// to save, and Safe turns the resulting cancellation into a status message.
    /// </summary>
    private void Pause(object s, RoutedEventArgs e) { operation?.Cancel(); StatusText.Text = "Duraklatılıyor; alınan çeviriler kaydediliyor…"; }

    /// <summary>
    /// Exports the checked range into a new subfolder of the chosen folder, then opens that
    /// subfolder in the shell. The range is checked and the folder chosen before Work starts, so
    /// cancelling the dialog never marks the window busy.
    /// </summary>
    private async void Export(object s, RoutedEventArgs e)
    {
        if (busy || project is null) return;
        await Safe(async () =>
        {
            var range = Range();
            var folderPicker = new OpenFolderDialog { Title = "Türkçe PDF çıktıları için klasör seç" };
            if (folderPicker.ShowDialog(this) != true) return;
            // The folder name joins a local timestamp and four characters of a new Guid, so two
            // exports within the same second still get different folders.
            string destination = Path.Combine(folderPicker.FolderName, "Turkce-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..4]);
            await Work(async token =>
            {
                using var writerLock = project.AcquireWriteLock();
                await project.VerifySourceAsync(token);
                var progress = Progress();
                // Exporting runs on a worker thread and holds the project write lock, so edits
                // queued from the grid cannot save pages in the middle of an export.
                var files = await Task.Run(() => composer.ExportAsync(project, range.First, range.Last, destination, progress, token), token);
                StatusText.Text = $"{files.Count} PDF hazır. Kontrol bekleyen satırlarda orijinal korundu; kontrol listesi aynı klasörde.";
                Process.Start(new ProcessStartInfo(destination) { UseShellExecute = true });
            });
        });
    }

    private async void PreviousPage(object s, RoutedEventArgs e) => await Work(token => DisplayPageAsync(currentNumber - 1, false, token));
    /// <summary>
    /// Enables the print command only when a project is open and nothing is running.
    /// </summary>
    private void CanPrint(object s, CanExecuteRoutedEventArgs e) { e.CanExecute = !busy && project is not null; e.Handled = true; }

    /// <summary>
    /// Prints a range of the translated document. First it saves pending edits and the current page
    /// and checks that the range is ready. Next the user picks a printer and sub-range in the print
    /// dialog. The range is then exported to a temporary PDF folder and sent to the print queue
    /// page by page.
    /// </summary>
    private async void Print(object s, RoutedEventArgs e)
    {
        if (busy || project is null) return;
        await Safe(async () =>
        {
            var range = Range();
            // Edits are committed here, before Work, because Work's own commit would already
            // happen while Print has started. The save they queue is then awaited inside Work.
            SegmentsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            SegmentsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            await Work(async token =>
            {
                await pendingEditSave;
                using var writerLock = project.AcquireWriteLock();
                if (currentPage is not null) await project.SavePageAsync(currentPage, token);
                await project.VerifySourceAsync(token);
                await PdfComposer.ValidateReadyAsync(project, range.First, range.Last, token);
                // The dialog is limited to the checked range, and its page numbers are the source
                // document's page numbers.
                PrintDialog dialog = new()
                {
                    UserPageRangeEnabled = true,
                    MinPage = (uint)range.First,
                    MaxPage = (uint)range.Last,
                    PageRange = new PageRange(range.First, range.Last),
                    PageRangeSelection = PageRangeSelection.UserPages
                };
                StatusText.Text = "Yazıcı ve kopya sayısını seç. Sayfa numaraları kaynak belgedeki numaralardır.";
                if (dialog.ShowDialog() != true)
                {
                    StatusText.Text = "Yazdırma iptal edildi; yazıcıya belge gönderilmedi.";
                    return;
                }
                // Honours a Pause pressed while the dialog was open, before any printing work
                // starts.
                token.ThrowIfCancellationRequested();
                int first = dialog.PageRangeSelection == PageRangeSelection.UserPages ? dialog.PageRange.PageFrom : range.First;
                int last = dialog.PageRangeSelection == PageRangeSelection.UserPages ? dialog.PageRange.PageTo : range.Last;
                // The user may narrow the range in the dialog but not widen it. Example: with
                // range 2–6, choosing 4–5 prints those pages, while 1–5 throws.
                if (first < range.First || last > range.Last || first > last) throw new InvalidOperationException("Yazdırma aralığı seçili sayfaların içinde olmalı.");
                var queue = dialog.PrintQueue ?? throw new InvalidOperationException("Bir yazıcı seçin.");
                // Merges the user's choices into the queue's default ticket and keeps the
                // validated result. That ticket decides the page layout and is used for the print
                // job.
                var ticket = queue.MergeAndValidatePrintTicket(queue.DefaultPrintTicket, dialog.PrintTicket).ValidatedPrintTicket;
                var layout = PdfPrinting.GetLayout(queue, ticket);
                // Print exports go to a separate folder under the settings root, named by local
                // time plus six Guid characters, not into the user's export folders.
                string folder = Path.Combine(settings.Root, "PrintJobs", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                var progress = Progress();
                var pdf = await Task.Run(() => composer.ExportAsync(project, first, last, folder, progress, token), token);
                var paginator = new PdfPrintPaginator(pdf, layout.Page, layout.Area, token, (page, total) =>
                    progress.Report(new JobProgress(first + page - 1, page, total, $"Yazıcıya gönderiliyor · {page} / {total} sayfa")));
                queue.CurrentJobSettings.Description = $"Britelix - {project.Info.Name} - Türkçe {first}-{last}";
                var writer = PrintQueue.CreateXpsDocumentWriter(queue);
                try { await PdfPrinting.WriteAsync(writer, paginator, ticket, token); }
                catch (OperationCanceledException) { StatusText.Text = "Yazdırma gönderimi durduruldu. Sıraya alınan sayfaları iptal etmek için Windows yazıcı kuyruğunu kullanın."; return; }
                StatusText.Text = $"{last - first + 1} sayfa yazıcı kuyruğuna gönderildi. Kontrol bekleyen satırlarda orijinal korundu.";
            });
        });
    }

    private async void NextPage(object s, RoutedEventArgs e) => await Work(token => DisplayPageAsync(currentNumber + 1, false, token));
    /// <summary>
    /// Jumps to the typed page when Enter is pressed. Values that are not numbers or fall outside
    /// 1..PageCount only set a status hint and change no page.
    /// </summary>
    private async void GoToPage(object s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || busy) return; e.Handled = true;
        if (project is null) return;
        if (int.TryParse(CurrentPageBox.Text, out int page) && page >= 1 && page <= project.Info.PageCount)
            await Work(token => DisplayPageAsync(page, false, token));
        else StatusText.Text = $"1–{project.Info.PageCount} arasında bir sayfa numarası yazın.";
    }

    private async void RefreshPreview(object s, RoutedEventArgs e) => await Work(token => DisplayPageAsync(currentNumber, false, token));
    /// <summary>
    /// Mirrors vertical scrolling between the original and translated previews by relative
    /// position. Example: offset 300 of 600 scrollable is 0.5, which moves the other viewer to 500
    /// of its 1000. Differences of half a pixel or less are ignored, so the two viewers do not keep
    /// nudging each other.
    /// </summary>
    private void PreviewScrolled(object s, ScrollChangedEventArgs e)
    {
        if (synchronizingPreview || LinkPreviews?.IsChecked != true || e.VerticalChange == 0 || s is not ScrollViewer source) return;
        ScrollViewer? other = ReferenceEquals(source, SourceScroll) ? ResultScroll : SourceScroll;
        if (other is null) return;
        synchronizingPreview = true;
        try
        {
            double ratio = source.ScrollableHeight <= 0 ? 0 : source.VerticalOffset / source.ScrollableHeight;
            double target = ratio * other.ScrollableHeight;
            if (Math.Abs(other.VerticalOffset - target) > 0.5) other.ScrollToVerticalOffset(target);
        }
        finally { synchronizingPreview = false; }
    }

    /// <summary>
    /// Selects the next row that needs review: it has warnings or a layout warning and is not
    /// marked keep-original. The search goes in list order for the first row with a larger Id and
    /// wraps around. Example: review Ids 3, 7 and 12 with 12 selected wraps to 3.
    /// </summary>
    private async void NextReview(object s, RoutedEventArgs e)
    {
        await Work(_ =>
        {
            if (currentPage is null) return Task.CompletedTask;
            var reviews = currentPage.Segments.Where(s => !s.KeepOriginal && (s.Warnings.Count > 0 || s.LayoutWarning is not null)).ToList();
            if (reviews.Count == 0) { StatusText.Text = "Bu sayfada kontrol bekleyen satır yok."; return Task.CompletedTask; }
            var selected = SegmentsGrid.SelectedItem as TextSegment;
            var next = reviews.FirstOrDefault(s => selected is null || s.Id > selected.Id) ?? reviews[0];
            SegmentsGrid.SelectedItem = next; SegmentsGrid.ScrollIntoView(next); StatusText.Text = next.WarningText;
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Translates one row again. It first writes a copy of the row to the project's edit-history
    /// folder, named by UTC time, page number and row Id. It then clears the row's translation
    /// state and saves the page, then runs the job over the current page only.
    /// </summary>
    private async void RetrySelected(object s, RoutedEventArgs e)
    {
        if (busy || project is null || currentPage is null || SegmentsGrid.SelectedItem is not TextSegment selected) return;
        await Work(async token =>
        {
            await JsonFiles.WriteAtomicAsync(Path.Combine(project.Folder, "edit-history", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + currentPage.Number + "-" + selected.Id + ".json"), selected, token);
            // Clearing the translation, the edited and keep-original flags, the revision and the
            // warnings returns the row to an untranslated state before the single-page run.
            selected.Translation = null; selected.ManuallyEdited = false; selected.KeepOriginal = false; selected.TranslationRevision = -1; selected.Warnings = [];
            using (project.AcquireWriteLock()) await project.SavePageAsync(currentPage, token);
            ITextTranslator translator = CreateTranslator(project.Info.Settings.Provider, settings.Key, settings.Saved.Translation.Region);
            using var lifetime = translator as IDisposable;
            await job.RunAsync(project, currentNumber, currentNumber, translator, Progress(), token);
            await DisplayPageAsync(currentNumber, false, token);
            StatusText.Text = "Seçili satır yeniden çevrildi. Önceki metin proje geçmişinde saklandı.";
        });
    }

    private void SelectContextRow(object s, MouseButtonEventArgs e)
    {
        // Select the row under the click before opening its context menu.
        for (DependencyObject? visual = e.OriginalSource as DependencyObject; visual is not null; visual = visual is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(visual) : LogicalTreeHelper.GetParent(visual))
            if (visual is DataGridRow row) { SegmentsGrid.SelectedItem = row.Item; return; }
    }

    /// <summary>
    /// Saves a committed grid edit. Edits made while busy, cancelled edits and edits to other item
    /// types are ignored. The row is marked as manually edited at once, and the save itself is
    /// queued at background priority behind earlier saves.
    /// </summary>
    private void EditEnding(object? s, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not TextSegment segment || busy) return;
        // The previous save, project and page are captured now. This keeps saves in commit order
        // and makes them land on the page that was edited even if the user moves to another page
        // first.
        var previous = pendingEditSave;
        var editedProject = project;
        var editedPage = currentPage;
        // Capture the committed TextBox value before DataGrid publishes it as
        // UpdateSourceTrigger=Default.
        if (e.EditingElement is TextBox editor) segment.Translation = editor.Text;
        segment.ManuallyEdited = true;
        pendingEditSave = Dispatcher.InvokeAsync(async () =>
        {
            await previous;
            await Safe(async () =>
            {
                if (editedProject is null || editedPage is null) return;
                using var writerLock = editedProject.AcquireWriteLock();
                segment.KeepOriginal = false;
                // A manual edit clears keep-original. Its warnings are then rebuilt by the
                // translation checks, and layout is checked again for the whole page before
                // saving.
                segment.Warnings = segment.Translation is null ? [] : TranslationJob.ValidateTranslation(editedProject.Info.Settings, segment.Source, segment.Translation);
                composer.CheckLayout(editedPage);
                await editedProject.SavePageAsync(editedPage);
                segment.NotifyReviewChanged();
                StatusText.Text = "Düzenleme kaydedildi. Önizlemeyi yenileyerek sonucu görebilirsin.";
            });
        }, System.Windows.Threading.DispatcherPriority.Background).Task.Unwrap();
    }

    /// <summary>
    /// Marks the selected row to stay untranslated in output. With no row selected, it only works
    /// on a page that has no text rows, where it confirms the page should be output as the
    /// original.
    /// </summary>
    private async void KeepOriginal(object s, RoutedEventArgs e)
    {
        if (busy || project is null || currentPage is null) return;
        await Safe(async () =>
        {
            using var writerLock = project.AcquireWriteLock();
            if (SegmentsGrid.SelectedItem is TextSegment selected) { selected.KeepOriginal = true; selected.NotifyReviewChanged(); }
            else if (currentPage.Segments.Count == 0) currentPage.OriginalOnlyConfirmed = true;
            else { StatusText.Text = "Önce listeden bir satır seç."; return; }
            await project.SavePageAsync(currentPage);
            StatusText.Text = "Seçim kaydedildi; bu içerik çıktıda orijinal kalacak.";
        });
    }

    /// <summary>
    /// Pending glossary edits are committed first so that ReadSettings sees them. The saved values
    /// apply to new projects; existing projects keep their own stored settings.
    /// </summary>
    private async void SaveSettings(object s, RoutedEventArgs e)
    {
        await Safe(async () =>
        {
            GlossaryGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            GlossaryGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var value = ReadSettings();
            await settings.SaveAsync(value, AzureKey.Password);
            UpdateProviderStatus();
            StatusText.Text = "Ayarlar kaydedildi. Çeviri yöntemi, dil ve sözlük yeni projelerde kullanılacak.";
        });
    }

    /// <summary>
    /// Sends one short HTML sample as English to the provider currently chosen in the form. It uses
    /// the unsaved key and region from the form, so settings can be checked before saving. The
    /// reply has its markup removed before it is shown.
    /// </summary>
    private async void TestConnection(object s, RoutedEventArgs e)
    {
        await Work(async token =>
        {
            string provider = (string)((ComboBoxItem)ProviderBox.SelectedItem).Tag;
            ITextTranslator translator = CreateTranslator(provider, AzureKey.Password, RegionBox.Text);
            using var lifetime = translator as IDisposable;
            var result = await translator.TranslateAsync(["<div>Technical manual.</div>"], "en", token);
            StatusText.Text = (provider == "offline" ? "Yerel motor çalışıyor: " : "Bağlantı başarılı: ") + TextProtection.FromHtml(result[0]);
        });
    }

    /// <summary>
    /// Shows only the given panel and highlights its navigation button. Any panel other than these
    /// four leaves every panel hidden.
    /// </summary>
    private void SwitchView(FrameworkElement view)
    {
        foreach (var panel in new FrameworkElement[] { WorkspaceView, LibraryView, GlossaryView, SettingsView })
            panel.Visibility = ReferenceEquals(panel, view) ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (panel, button) in new (FrameworkElement, Button)[] { (WorkspaceView, WorkspaceNav), (LibraryView, LibraryNav), (GlossaryView, GlossaryNav), (SettingsView, SettingsNav) })
        {
            button.Background = ReferenceEquals(panel, view) ? new SolidColorBrush(Color.FromRgb(59, 46, 177)) : Brushes.Transparent;
            button.Foreground = ReferenceEquals(panel, view) ? Brushes.White : new SolidColorBrush(Color.FromRgb(214, 211, 255));
        }
    }
    private void ShowWorkspace(object s, RoutedEventArgs e) => SwitchView(WorkspaceView);
    private void ShowSettings(object s, RoutedEventArgs e) => SwitchView(SettingsView);
    private void ShowGlossary(object s, RoutedEventArgs e) => SwitchView(GlossaryView);

    /// <summary>
    /// Lists every project folder that contains project.json, sorted by folder name in descending
    /// order. If any project file cannot be read, Safe reports the error and the library view is
    /// not opened.
    /// </summary>
    private async void ShowLibrary(object s, RoutedEventArgs e)
    {
        await Safe(async () =>
        {
            var items = new List<LibraryProject>();
            if (Directory.Exists(ProjectsRoot))
                foreach (string folder in Directory.EnumerateDirectories(ProjectsRoot).OrderDescending())
                {
                    string file = Path.Combine(folder, "project.json");
                    if (File.Exists(file))
                    {
                        var info = await JsonFiles.ReadAsync<ProjectInfo>(file);
                        items.Add(new LibraryProject(info.Name, $"{info.PageCount} sayfa · {info.CreatedUtc.ToLocalTime():dd.MM.yyyy HH:mm} · çift tıkla ve devam et", file));
                    }
                }
            ProjectsList.ItemsSource = items;
            SwitchView(LibraryView);
        });
    }

    /// <summary>
    /// Opens the project that was double-clicked. A double-click with no selection, or while busy,
    /// does nothing.
    /// </summary>
    private async void OpenLibraryProject(object s, MouseButtonEventArgs e)
    {
        if (busy || ProjectsList.SelectedItem is not LibraryProject selected) return;
        await Work(async token => await UseProjectAsync(await ProjectStore.OpenAsync(selected.Path, token), token));
    }

    /// <summary>
    /// One entry in the library list: a display name, a description line, and the path of its
    /// project.json.
    /// </summary>
    private record LibraryProject(string Name, string Description, string Path);
}
