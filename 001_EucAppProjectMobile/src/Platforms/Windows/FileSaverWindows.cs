using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Platforms.Windows;

/// <summary>
/// Сохранение файла на компьютере: текст ложится в папку «Документы» пользователя под
/// предложенным именем; второй элемент ответа — полный путь, куда он лёг.
/// </summary>
public sealed class FileSaverWindows : IFileSaver
{
    public bool IsSupported => true;

    public async Task<(bool, string)> SaveTextAsync(string suggestedName, string mimeType, string content)
    {
        try
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
            var path = Path.Combine(dir, Path.GetFileName(suggestedName));
            await File.WriteAllTextAsync(path, content);
            return (true, path);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
