using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Controls;

/// <summary>
/// Пульсирующий индикатор warning-состояния вверху экрана:
/// во время активного warning верхняя полоса плавно ходит вверх-вниз.
/// Только визуальная индикация, касания проходят сквозь неё.
/// </summary>
public class SafetyWaveOverlay : Grid
{
  readonly BoxView _wave;
  bool _active;
  bool _animating;

  const double WaveHeight = 120;
  const int PeriodMs = 2500;   // полный цикл — раз в две с половиной секунды

  public SafetyWaveOverlay()
  {
    // Прикосновения уходят сквозь полоску: она лежит по всей ширине поверх кнопок страницы
    InputTransparent = true;
    HeightRequest = WaveHeight;
    VerticalOptions = LayoutOptions.Start;
    HorizontalOptions = LayoutOptions.Fill;
    IsVisible = false;

    // Сверху насыщенный цвет; к низу исчезает.
    var brush = new LinearGradientBrush
    {
      StartPoint = new Point(0, 0),
      EndPoint = new Point(0, 1),
    };
    brush.GradientStops.Add(new GradientStop(Ui.Danger.WithAlpha(0.69f), 0f));
    brush.GradientStops.Add(new GradientStop(Ui.Danger.WithAlpha(0.36f), 0.45f));
    brush.GradientStops.Add(new GradientStop(Ui.Danger.WithAlpha(0f), 1f));

    _wave = new BoxView
    {
      Background = brush,
      InputTransparent = true,
      VerticalOptions = LayoutOptions.Fill,
      HorizontalOptions = LayoutOptions.Fill,
    };
    Children.Add(_wave);
  }

  /// <summary>Включить индикатор при warning/ошибке и выключить при спокойствии.</summary>
  public bool Active
  {
    get => _active;
    set
    {
      // Setting the same value again neither restarts nor stops the animation.
      if (_active == value) return;
      _active = value;
      if (_active) Start(); else Stop();
    }
  }

  void Start()
  {
    IsVisible = true;
    // Start while already animating only shows the overlay, so a second animation is never
    // committed.
    if (_animating) return;
    _animating = true;

    // Начинаем с верхнего состояния; цикл ходит вверх-вниз без швов.
    _wave.TranslationY = -WaveHeight;
    _wave.Opacity = 0.15;

    var anim = new Animation();
    // Both halves run from -WaveHeight to 0 and back, and opacity from 0.15 to 0.9 and back, so
    // the end of one cycle matches the start of the next.
    anim.Add(0, 0.5, new Animation(v => _wave.TranslationY = v, -WaveHeight, 0, Easing.SinInOut));
    anim.Add(0.5, 1, new Animation(v => _wave.TranslationY = v, 0, -WaveHeight, Easing.SinInOut));
    anim.Add(0, 0.5, new Animation(v => _wave.Opacity = v, 0.15, 0.9, Easing.SinInOut));
    anim.Add(0.5, 1, new Animation(v => _wave.Opacity = v, 0.9, 0.15, Easing.SinInOut));

    // The repeat callback returns _animating, so the loop continues until Stop clears the flag.
    anim.Commit(this, "SafetyWaveBreath", 16, PeriodMs,
      Easing.Linear, null, () => _animating);
  }

  void Stop()
  {
    // The flag is cleared before aborting so the repeat callback cannot start another cycle.
    _animating = false;
    this.AbortAnimation("SafetyWaveBreath");
    IsVisible = false;
    _wave.TranslationY = -WaveHeight;
    _wave.Opacity = 0;
  }
}
