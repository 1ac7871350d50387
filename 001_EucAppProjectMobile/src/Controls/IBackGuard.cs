namespace EucAppProject.Mobile.Controls;

/// <summary>Механизм возврата для активного раздела.
/// Реализующая интерфейс страница-раздел может перехватить кнопку «назад»: возвращает <c>true</c>, если нажатие уже обработано.
/// </summary>
public interface IBackGuard
{
    /// <summary>
    /// True means the press was handled and default back navigation must not run.
    /// </summary>
    bool InterceptBack();
}

/// <summary>Прогресс свайпа для страницы-чата.
/// Тянется от 0 до 1 по мере свайпа.
/// </summary>
public interface IChatSwipeHint
{
    /// <summary>
    /// Expected range 0 to 1.
    /// </summary>
    double SwipeProgress { get; set; }
}
