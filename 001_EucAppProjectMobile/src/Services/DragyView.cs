using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Состояние связи телефона с адаптером драга — вывод, а не форма экрана.
///
/// «Открыт ли», «подключается», «подключён» и «пакеты идут» — разные вопросы,
/// поэтому каждый хранится отдельным полем.
/// </summary>
public readonly record struct DragyView(
    bool Known, bool Connecting, bool Connected, DragyFix? Last, double LastAgeSec, double Hz,
    int Battery, bool Settled, bool AdapterOn = true, bool GaveUp = false);
