namespace EucAppProject.Mobile.Services;

/// <summary>
/// Сохранение текстового файла туда, куда укажет пользователь (диалог «Сохранить как» / SAF).
/// Устройство — на платформах без диалога регистрируется <see cref="FileSaverNoop"/>.
/// </summary>
public interface IFileSaver
{
    bool IsSupported { get; }

    /// <summary>Записать content под именем suggestedName; второй элемент — путь или текст ошибки.</summary>
    Task<(bool, string)> SaveTextAsync(string suggestedName, string mimeType, string content);
}
