namespace EucAppProject.Mobile.Services
{
    /// <summary>Состояние загрузки «Людей». NoAuth — состояние по умолчанию: его не ретраим
    /// (PeopleLoadRule.ShouldRetry), вход повтором не починить.</summary>
    public enum PeopleLoad
    {
        NoAuth,
        Idle,
        Ok,
        NoNetwork,
        ServerError,
    }
}
