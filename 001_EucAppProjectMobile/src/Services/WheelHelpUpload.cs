namespace EucAppProject.Mobile.Services;

/// <summary>подготовка архива помощи: проверки до того как уходить на сервер.</summary>
public static class WheelHelpUpload
{
    /// <summary>не больше двух мегабайт.</summary>
    public const int MaxZipBytes = 2 * 1024 * 1024;
    public const int MaxNoteChars = 1000;

    /// <summary>null — можно слать; иначе текст причины для показа.</summary>
    public static string Validate(byte[] zip, string note)
    {
        // Checks run in this order: empty, size, signature, note. The first failure wins.
        if (zip == null || zip.Length == 0) return L.T("whelp.err.empty");
        if (zip.Length > MaxZipBytes)
            return L.F("whelp.err.toobig", zip.Length / 1024);
        // ZIP archives start with "PK". At least four bytes are required, but only the first two
        // are checked.
        if (zip.Length < 4 || zip[0] != (byte)'P' || zip[1] != (byte)'K')
            return L.T("whelp.err.notzip");
        if ((note ?? "").Length > MaxNoteChars)
            return L.F("whelp.err.longnote", MaxNoteChars);
        return null;
    }
}
