namespace EucAppProject.Mobile.Services;

// Language messages. Until the application log is ready they are held (up to 200), then written to it.
public static class LangLog
{
    private static readonly List<(bool Warn, string Text)> _early = new();
    private static bool _ready;

    public static void Info(string text) => Put(false, text);
    public static void Warn(string text) => Put(true, text);

    private static void Put(bool warn, string text)
    {
        try
        {
            lock (_early)
            {
                if (!_ready)
                {
                    // Messages beyond 200 before the log is ready are dropped so memory stays
                    // bounded.
                    if (_early.Count < 200) _early.Add((warn, text));
                    return;
                }
            }
            if (warn) AppLog.Warn("LANG", text);
            else AppLog.Info("LANG", text);
        }
        catch { }
    }

    // Writes what was held and passes everything straight through from now on.
    public static void Ready()
    {
        List<(bool Warn, string Text)> held;
        // The flag is set under the same lock Put checks, so no message lands in the list after it
        // is emptied.
        lock (_early) { _ready = true; held = _early.ToList(); _early.Clear(); }
        foreach (var e in held)
        {
            try
            {
                if (e.Warn) AppLog.Warn("LANG", e.Text);
                else AppLog.Info("LANG", e.Text);
            }
            catch { }
        }
    }
}
