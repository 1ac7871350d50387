namespace EucAppProject.Mobile.Controls;

/// <summary>
/// Пузырь сообщения: тап, двойной тап, долгое нажатие и свайп вправо «ответить».
/// Ход свайпа (0..1) пишется в IChatSwipeHint строки — иконка ответа проявляется по нему.
/// </summary>
public sealed class ChatBubble : Border
{
    /// <summary>Сколько надо протащить вправо, чтобы свайп засчитался.</summary>
    public const double SwipeDistance = 80;

    public event EventHandler? Tapped;
    public event EventHandler? DoubleTapped;
    public event EventHandler? LongPressed;
    public event EventHandler? SwipedToReply;

    public ChatBubble()
    {
        var tap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
        tap.Tapped += (_, _) => Tapped?.Invoke(this, EventArgs.Empty);
        var twice = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
        twice.Tapped += (_, _) => DoubleTapped?.Invoke(this, EventArgs.Empty);
        // Долгое нажатие: палец держится дольше HoldMs и не уходит в свайп.
        var hold = new PointerGestureRecognizer();
        hold.PointerPressed += (_, _) => StartHold();
        hold.PointerReleased += (_, _) => _holdGen++;
        hold.PointerExited += (_, _) => _holdGen++;
        var pan = new PanGestureRecognizer();
        pan.PanUpdated += OnPan;
        GestureRecognizers.Add(twice);
        GestureRecognizers.Add(tap);
        GestureRecognizers.Add(hold);
        GestureRecognizers.Add(pan);
    }

    /// <summary>Сколько держать палец для долгого нажатия, мс.</summary>
    public const int HoldMs = 500;
    private int _holdGen;

    private async void StartHold()
    {
        int gen = ++_holdGen;
        await Task.Delay(HoldMs);
        if (gen == _holdGen) LongPressed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Доля пройденного свайпа: только вправо, от 0 до 1.</summary>
    public static double SwipeProgress(double totalX) => Math.Clamp(totalX / SwipeDistance, 0, 1);

    private void OnPan(object? sender, PanUpdatedEventArgs e)
    {
        var hint = BindingContext as IChatSwipeHint;
        switch (e.StatusType)
        {
            case GestureStatus.Running:
                _holdGen++;
                var p = SwipeProgress(e.TotalX);
                TranslationX = p * SwipeDistance / 2;
                if (hint != null) hint.SwipeProgress = p;
                break;
            case GestureStatus.Completed:
            case GestureStatus.Canceled:
                // Засчитан только дотянутый до конца свайп; пузырь возвращается на место.
                bool done = e.StatusType == GestureStatus.Completed && hint?.SwipeProgress >= 1;
                TranslationX = 0;
                if (hint != null) hint.SwipeProgress = 0;
                if (done) SwipedToReply?.Invoke(this, EventArgs.Empty);
                break;
        }
    }
}
