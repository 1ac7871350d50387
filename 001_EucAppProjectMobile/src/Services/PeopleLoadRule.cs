using System;

namespace EucAppProject.Mobile.Services
{
    /// <summary>Чистый статус загрузки «Людей».</summary>
    public static class PeopleLoadRule
    {
        /// <summary>2 с, затем 5/10/30 с — не чаще.</summary>
        public static readonly int[] RetrySteps = { 2, 5, 10, 30 };

        /// <summary>
        /// For example, 1 failure gives 2 s, 3 failures give 10 s, and 4 or more stay at 30 s; 0 or
        /// fewer give 0.
        /// </summary>
        public static int DelaySec(int fails) => fails <= 0 ? 0 : RetrySteps[Math.Min(fails - 1, RetrySteps.Length - 1)];

        /// <summary>Авто-ретрай на любом состоянии, кроме состояния по умолчанию.</summary>
        public static bool ShouldRetry(PeopleLoad state) => state != default(PeopleLoad);

        /// <summary>Строка статуса: при ошибке показываем число неудач и время до следующей попытки.</summary>
        public static string Human(PeopleLoad state, int count, int fails, int secs)
        {
            switch (state)
            {
                case PeopleLoad.Ok: return count > 0 ? L.F("usearch.status.ok.count", count) : L.T("usearch.status.ok.none");
                case PeopleLoad.NoNetwork: return L.F("usearch.status.nonet", fails, secs);
                case PeopleLoad.NoAuth: return L.T("usearch.status.noauth");
                default: return L.F("usearch.status.err", fails, secs);
            }
        }

        public static PeopleLoad FromHttp(int code)
        {
            if (code >= 200 && code < 300) return PeopleLoad.Ok;
            if (code == 401 || code == 403) return PeopleLoad.NoAuth;
            // Code 0 stands for no HTTP response at all.
            if (code == 0) return PeopleLoad.NoNetwork;
            // Every other code, including 3xx and most 4xx, counts as a server error.
            return PeopleLoad.ServerError;
        }
    }
}
