/*
 * Holds the limits and naming rules for user photos: at most five per user, and three WebP sizes
 * told apart by file-name suffix. It also gives the scaling that fits an image inside a maximum
 * side.
 */
namespace EucAppProject.Shared;

public static class UserPhotoRule
{
    public const int MaxPhotos = 5;
    public const int MaxFullPx = 1280;
    public const int ThumbPx = 256;
    public const int SmallPx = 96;

    public const string FullSuffix = "_1280.webp";
    public const string ThumbSuffix = "_256.webp";
    public const string SmallSuffix = "_96.webp";

    public static bool CanAdd(int currentCount) => currentCount < MaxPhotos;

    public static (int width, int height) FitWithin(int w, int h, int maxSide)
    {
        // Non-positive inputs are raised to 1 so the division below never sees zero.
        w = Math.Max(1, w);
        h = Math.Max(1, h);
        maxSide = Math.Max(1, maxSide);
        // Scales the longer side to maxSide and the other in proportion, rounding half away from
        // zero and never below 1, so 4000x3000 at 1280 gives 1280x960. Images already within the
        // limit keep their size.
        if (w >= h)
        {
            if (w <= maxSide) return (w, h);
            return (maxSide, Math.Max(1, (int)Math.Round(h * (double)maxSide / w, MidpointRounding.AwayFromZero)));
        }
        if (h <= maxSide) return (w, h);
        return (Math.Max(1, (int)Math.Round(w * (double)maxSide / h, MidpointRounding.AwayFromZero)), maxSide);
    }

    /// <summary>
    /// Swaps the _256.webp ending for _96.webp, and returns any other URL unchanged.
    /// </summary>
    public static string SmallUrlFromThumb(string thumbUrl) =>
        thumbUrl.EndsWith(ThumbSuffix, StringComparison.Ordinal)
            ? thumbUrl[..^ThumbSuffix.Length] + SmallSuffix
            : thumbUrl;

    public static string FileBase(Guid userId, long stamp, string shortId) =>
        $"p_{userId}_{stamp}_{shortId}";
}
