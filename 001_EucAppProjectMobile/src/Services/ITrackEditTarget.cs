using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Куда сохраняет правка точек трека (<see cref="TrackEditSession"/>): новый трек на телефоне,
/// трек на телефоне, поездка на сервере или публикация на общей карте.</summary>
public interface ITrackEditTarget
{
    /// <summary>Сохранить итоговые точки; false — не сохранилось.</summary>
    Task<bool> SaveAsync(IReadOnlyList<RidePointDto> finalPoints);
}
