/*
 * Creates a project, reopens it from project.json and checks that the stored facts about the
 * source survive. Opening must fail when the settings in the file or the copied source PDF are
 * changed outside the program.
 */
using ManualCevirici.Core;

namespace ManualCevirici.Tests;

public class ProjectStoreTests
{
    [Fact]
    public async Task CreatedProjectOpensAgain()
    {
        var store = await TestPdf.ProjectAsync(TestPdf.Write(TestPdf.Lines(80, "Page one."), TestPdf.Lines(80, "Page two.")));

        var opened = await ProjectStore.OpenAsync(Path.Combine(store.Folder, "project.json"));

        Assert.Equal(2, opened.Info.PageCount);
        Assert.Equal(store.Info.SourceHash, opened.Info.SourceHash);
        Assert.Equal(new FileInfo(store.SourcePdf).Length, opened.Info.SourceBytes);
        // TestPdf.English sets no glossary, so this entry comes from project creation.
        Assert.Contains(opened.Info.Settings.Glossary, g => g.Source == "temperature sensor");
    }

    [Fact]
    public async Task OpenRefusesAChangedSourceOrChangedSettings()
    {
        var store = await TestPdf.ProjectAsync(TestPdf.Write(TestPdf.Lines(80, "Page one.")));
        var projectFile = Path.Combine(store.Folder, "project.json");

        var info = await JsonFiles.ReadAsync<ProjectInfo>(projectFile);
        // Only the project file changes here, so opening must detect that the settings differ from
        // what was saved.
        info.Settings.UseOcr = !info.Settings.UseOcr;
        await JsonFiles.WriteAtomicAsync(projectFile, info);
        var settingsError = await Assert.ThrowsAsync<InvalidDataException>(() => ProjectStore.OpenAsync(projectFile));
        Assert.Contains("ayarları dışarıdan değişmiş", settingsError.Message);

        // The setting is restored first, so that only the change to the source copy is left to be
        // detected.
        info.Settings.UseOcr = !info.Settings.UseOcr;
        await JsonFiles.WriteAtomicAsync(projectFile, info);
        await File.AppendAllTextAsync(store.SourcePdf, "%changed");
        var sourceError = await Assert.ThrowsAsync<InvalidDataException>(() => ProjectStore.OpenAsync(projectFile));
        Assert.Contains("kaynak PDF kopyası değişmiş", sourceError.Message);
    }
}
