/*
 * Reports saving as unsupported and answers every save with false plus a localized message,
 * writing nothing.
 */
using EucAppProject.Shared.Services;
using L = EucAppProject.Shared.Services.Loc;

namespace EucAppProject.Mobile.Services;

public sealed class FileSaverNoop : IFileSaver
{
    public bool IsSupported => false;

    public Task<(bool, string)> SaveTextAsync(string suggestedName, string mimeType, string content)
        => Task.FromResult((false, L.T("w8d.file.save_unsupported")));
}
