namespace EucAppProject.Mobile.Services;

/// <summary>Подписи с ценой.</summary>
public static class PriceText
{
    /// <summary>Подпись кнопки оплаты: с ценой; бесплатно — без неё.</summary>
    public static string WithPrice(string text, int price) => price > 0 ? text : L.T("wallet.send_free");
}
