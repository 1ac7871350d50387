namespace EucAppProject.Mobile.Services;

/// <summary>
/// Разовый вход в последовательность запуска соединения на процесс: второй запускатель
/// не должен перехватить уже начатое подключение.
/// </summary>
public static class StartupGate
{
    private static int _entered;

    /// <summary>Войти в последовательность можно только однажды.</summary>
    /// <returns>true — войти можно, false — уже вошёл.</returns>
    public static bool TryEnter() => Interlocked.Exchange(ref _entered, 1) == 0;

    /// <summary>Вошёл ли уже процесс в последовательность.</summary>
    public static bool Entered => Volatile.Read(ref _entered) != 0;

    /// <summary>Что делать странице при старте.</summary>
    /// <param name="pageIsShell">Стартует страница-оболочка.</param>
    /// <returns>Full — первый вход; иначе Skip для оболочки и Rebuild для прочих страниц.</returns>
    public static StartupStep Enter(bool pageIsShell)
    {
        // Exchange makes only the first caller in the process win, even under a race between
        // pages.
        if (TryEnter())
        {
            return StartupStep.Full;
        }

        // The shell skips a repeated start, while other pages rebuild their state on the
        // connection already started.
        return pageIsShell ? StartupStep.Skip : StartupStep.Rebuild;
    }

    /// <summary>Только для тестов.</summary>
    public static void ResetForTest() => Volatile.Write(ref _entered, 0);
}
