using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Карта записи трека (Nav.OpenRecordMap): та же общая карта, что <see cref="MapTestPage"/>, с её
/// кнопками «Запись»/«Стоп», живой линией и полосой отправки точек; открывается отдельной страницей
/// поверх вкладки, а не маршрутом оболочки.
/// </summary>
public sealed class MapRecordPage : MapTestPage
{
    public MapRecordPage(ApiClient api, RemoteConfig config, TrackRecorder recorder, IBatteryOptimization battery)
        : base(api, config, recorder, battery)
    {
    }
}
