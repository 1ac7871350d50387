using System.Net.Http.Headers;
using System.Net.Http.Json;
using EucAppProject.Shared;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

public partial class ApiClient
{
    /// <summary>Возвращает сообщество колёсной модели; при первом обращении создаёт его.</summary>
    public async Task<CommunityDto> EnsureWheelCommunityAsync(Guid modelId)
    {
        // The result of EnsureAuthHeader is ignored here, so the request is sent even when it
        // reports no authorization.
        try
        {
            await EnsureAuthHeader();
            var resp = await _http.PostAsync($"wheels/models/{modelId}/community", null);
            if (!resp.IsSuccessStatusCode)
                return null;
            return await resp.Content.ReadFromJsonAsync<CommunityDto>();
        }
        catch { return null; }
    }

    public async Task<WheelModelDetailDto> UpdateWheelModelAsync(Guid modelId, WheelModelEditRequest req)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            var resp = await _http.PutAsJsonAsync($"wheels/models/{modelId}", req);
            if (!resp.IsSuccessStatusCode)
                return null;
            return await resp.Content.ReadFromJsonAsync<WheelModelDetailDto>();
        }
        catch { return null; }
    }

#if TWIN
    // twin: the built copy is in ApiClient.Account.cs
    public async Task<(WheelModelDetailDto wheel, string error)> SaveWheelPhotosAsync(Guid modelId, List<WheelPhotoInput> photos)
    {
        try
        {
            if (!await EnsureAuthHeader()) return (null, "нет авторизации");
            var resp = await _http.PutAsJsonAsync($"wheels/models/{modelId}/photos", new WheelPhotosSaveRequest(photos));
            if (resp.IsSuccessStatusCode)
            {
                var wheel = await resp.Content.ReadFromJsonAsync<WheelModelDetailDto>();
                return (wheel, null);
            }
            // On failure the server's error text is returned next to a null model. Exceptions
            // return their message instead.
            var err = await SafeReadError(resp);
            return (null, err);
        }
        catch (Exception ex)
        {
            // Network and parse failures surface as the exception message, not as a localized
            // string.
            return (null, ex.Message);
        }
    }

#endif
    public async Task<WheelModelDetailDto> SaveWheelSpecsAsync(Guid modelId, List<WheelSpecInput> specs)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            var resp = await _http.PutAsJsonAsync($"wheels/models/{modelId}/specs",
                new WheelSpecsSaveRequest(specs));
            if (!resp.IsSuccessStatusCode)
                return null;
            return await resp.Content.ReadFromJsonAsync<WheelModelDetailDto>();
        }
        catch { return null; }
    }

#if TWIN
    // twin: the built copy is in ApiClient.Catalog.cs
    /// <summary>Создаёт модель колеса у производителя. Возвращает модель и признак создания.</summary>
    public async Task<(WheelModelDetailDto model, bool created)> CreateWheelModelAsync(
        Guid manufacturerId, string name, int? releaseYear)
    {
        try
        {
            if (!await EnsureAuthHeader()) return (null, false);
            var resp = await _http.PostAsJsonAsync($"wheels/manufacturers/{manufacturerId}/models",
                new WheelModelCreateRequest(name, releaseYear));
            if (resp.IsSuccessStatusCode)
            {
                var m = await resp.Content.ReadFromJsonAsync<WheelModelDetailDto>();
                // Unlike CreateManufacturerAsync, any success status counts as created here. A
                // failure gives no reason, only (null, false).
                return (m, true);
            }
            return (null, false);
        }
        catch { return (null, false); }
    }

#endif
    public async Task<bool> DeleteWheelModelAsync(Guid modelId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            var resp = await _http.DeleteAsync($"wheels/models/{modelId}");
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

#if TWIN
    // twin: the built copy is in ApiClient.Catalog.cs
    /// <summary>Добавляет производителя.</summary>
    public async Task<(ManufacturerDto man, bool created)> CreateManufacturerAsync(
        string name, string country = null, string siteUrl = null)
    {
        try
        {
            if (!await EnsureAuthHeader()) return (null, false);
            var resp = await _http.PostAsJsonAsync("wheels/manufacturers",
                new ManufacturerCreateRequest(name, country, siteUrl));
            if (resp.IsSuccessStatusCode)
            {
                var man = await resp.Content.ReadFromJsonAsync<ManufacturerDto>();
                // Success alone does not mean a new record. created is true only for 201 Created.
                // A 200 returns the existing manufacturer with created=false.
                return (man, resp.StatusCode == System.Net.HttpStatusCode.Created);
            }
            return (null, false);
        }
        catch { return (null, false); }
    }

#endif
    /// <summary>
    /// The URL is built by plain concatenation, so provider goes into the path unescaped and
    /// BaseUrl must supply the separator before "auth/".
    /// </summary>
    public string SocialStartUrl(string provider) => BaseUrl + "auth/" + provider + "/start";

    /// <summary>Какими способами входа можно пользоваться (кнопки на экране входа).</summary>
    public async Task<List<string>> GetSocialProvidersAsync()
    {
        try
        {
            var resp = await _http.GetAsync("auth/providers");
            if (!resp.IsSuccessStatusCode) return null;
            var data = await resp.Content.ReadFromJsonAsync<SocialProvidersResponse>();
            // Null comes back both when the request fails and when the body has no provider list.
            return data?.Providers;
        }
        catch { return null; }
    }

    /// <summary>Сохраняет токен и поднимает событие входа.</summary>
    public async Task SetTokenAsync(string token)
    {
        // The order matters: the token is stored and the header is set before the role and
        // categories are reset. Only then is the login event raised, so handlers that call the
        // server already send the new token.
        await SaveTokenAsync(token);
        SetAuthHeader(token);
        // Role is cleared so that EnsureRoleAsync fetches it again for the new account instead of
        // keeping the previous user's supervisor status.
        MyRole = null;   // обновится следующим запросом GetMe2Async
        ClearCategories();
        RaiseLoggedIn(token);
    }

    /// <summary>Задаёт ник и пароль аккаунту, вошедшему по соцсети. Конфликт ника — conflict=true.</summary>
    public async Task<(bool ok, bool conflict, string error, bool noticeStale, string notice)> SetCredentialsAsync(
        string nickname, string password, string displayName)
    {
        try
        {
            if (!await EnsureAuthHeader())
                return (false, false, L.T("apicl.noauth"), false, null);
            var resp = await _http.PostAsJsonAsync("auth/set-credentials",
                new SetCredentialsRequest(nickname, password, displayName));
            // Conflict is checked before the general failure branch so that a taken nickname
            // reaches the caller as conflict=true with no error text.
            if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
                return (false, true, null, false, null);
            if (!resp.IsSuccessStatusCode)
            {
                // For any other failure the raw response body is used as the error text, so it may
                // be empty or JSON.
                var text = await resp.Content.ReadAsStringAsync();
                return (false, false, text, false, null);
            }
            var auth = await resp.Content.ReadFromJsonAsync<SetCredentialsResponse>();
            // The session is replaced only when the response carries a token. Otherwise the
            // current token and role are kept.
            if (auth?.Token != null)
                await SetTokenAsync(auth.Token);
            // The computed value is true when the body was empty, when the server set Applied, or
            // when no notice text came back. It is false only when the server sent a notice and
            // did not report the change as applied. It is returned in the noticeStale slot.
            bool newlyAdded = auth == null || auth.Applied || string.IsNullOrWhiteSpace(auth.Notice);
            return (true, false, null, newlyAdded, auth?.Notice);
        }
        catch (Exception ex)
        {
            return (false, false, ex.Message, false, null);
        }
    }

    /// <summary>Задаёт новый пароль аккаунту, вошедшему по соцсети.
    /// Старый пароль не спрашивается.</summary>
    public async Task<(bool ok, string error)> ResetPasswordSocialAsync(string newPassword)
    {
        try
        {
            if (!await EnsureAuthHeader())
                return (false, L.T("apicl.noauth"));
            var resp = await _http.PostAsJsonAsync("auth/reset-password-social",
                new ResetPasswordSocialRequest(newPassword));
            if (!resp.IsSuccessStatusCode)
            {
                var text = await resp.Content.ReadAsStringAsync();
                return (false, text);
            }
            // A successful reset may return a fresh token, which replaces the session through
            // SetTokenAsync.
            var auth = await resp.Content.ReadFromJsonAsync<AuthResponse>();
            if (auth?.Token != null)
                await SetTokenAsync(auth.Token);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Меняет своё отображаемое имя.</summary>
    public async Task<(bool ok, string error)> SetDisplayNameAsync(string name)
    {
        try
        {
            if (!await EnsureAuthHeader())
                return (false, L.T("apicl.noauth"));
            var resp = await _http.PostAsJsonAsync("auth/set-name", new SetNameRequest(name));
            if (!resp.IsSuccessStatusCode)
            {
                var text = await resp.Content.ReadAsStringAsync();
                return (false, text);
            }
            // Renaming can also return a token. When it does, SetTokenAsync runs and raises the
            // login event again.
            var auth = await resp.Content.ReadFromJsonAsync<AuthResponse>();
            if (auth?.Token != null)
                await SetTokenAsync(auth.Token);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Общее сообщество техподдержки (создаётся при первом обращении).</summary>
    public async Task<CommunityDto> EnsureSupportCommunityAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            var resp = await _http.PostAsync("support/community", null);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<CommunityDto>();
        }
        catch { return null; }
    }

    public async Task<List<TopicDto>> GetTopicsAsync(Guid communityId)
    {
        try
        {
            await EnsureAuthHeader();
            // GetFromJsonAsync throws on a non-success status, and the catch turns that into null.
            return await _http.GetFromJsonAsync<List<TopicDto>>($"communities/{communityId}/topics");
        }
        catch { return null; }
    }

    public async Task<List<CommunityDto>> GetMyCommunitiesAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            var list = await _http.GetFromJsonAsync<List<CommunityDto>>("communities/mine");
            return list;
        }
        catch { return null; }
    }

    public async Task<CommunityDto> GetCommunityAsync(Guid communityId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            return await _http.GetFromJsonAsync<CommunityDto>($"communities/{communityId}");
        }
        catch { return null; }
    }

    public async Task<List<MessageDto>> GetMessagesAsync(Guid communityId, Guid? topicId = null,
        long? beforeId = null, int limit = 50, long? afterId = null)
    {
        try
        {
            await EnsureAuthHeader();
            // limit always comes first, so each optional parameter can be appended with &. For
            // example: ?limit=50&topicId=...&beforeId=120.
            var url = $"communities/{communityId}/messages?limit={limit}";
            if (topicId != null) url += $"&topicId={topicId}";
            if (beforeId != null) url += $"&beforeId={beforeId}";
            // beforeId and afterId can both be sent together. The client does not check that they
            // fit each other.
            if (afterId != null) url += $"&afterId={afterId}";
            var list = await _http.GetFromJsonAsync<List<MessageDto>>(url);
            return list;
        }
        catch { return null; }
    }

    public Task<MessageDto> SendMessageAsync(Guid communityId, string text, Guid? topicId)
        => SendMessageAsync(communityId, text, topicId, null, null);

    public async Task<MessageDto> SendMessageAsync(Guid communityId, string text,
        Guid? topicId, long? replyToId, long? forwardedFromId = null)
    {
        try
        {
            // The request is sent even when no auth header could be set. A rejected send simply
            // yields null.
            await EnsureAuthHeader();
            var resp = await _http.PostAsJsonAsync($"communities/{communityId}/messages",
                new SendMessageRequest(text, topicId, replyToId, forwardedFromId));
            if (!resp.IsSuccessStatusCode)
                return null;
            return await resp.Content.ReadFromJsonAsync<MessageDto>();
        }
        catch { return null; }
    }

    /// <summary>Удаляет сообщение. true — удалено.</summary>
    public async Task<bool> DeleteMessageAsync(Guid communityId, long messageId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            var resp = await _http.DeleteAsync($"communities/{communityId}/messages/{messageId}");
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<MessageDto> EditMessageAsync(Guid communityId, long messageId, string text)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            var resp = await _http.PutAsJsonAsync($"communities/{communityId}/messages/{messageId}",
                new EditMessageRequest(text));
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<MessageDto>();
        }
        catch { return null; }
    }

    /// <summary>Переключает реакцию; возвращает итоговые реакции сообщения.</summary>
    public async Task<List<ReactionSummary>> ToggleReactionAsync(Guid communityId, long messageId, string emoji)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            var resp = await _http.PostAsJsonAsync($"communities/{communityId}/messages/{messageId}/reactions",
                new ReactionRequest(emoji));
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<List<ReactionSummary>>();
        }
        catch { return null; }
    }

    /// <summary>Закрепляет/открепляет сообщение. true — готово.</summary>
    public async Task<bool> PinMessageAsync(Guid communityId, long messageId, bool pin)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            var resp = await _http.PostAsync(
                $"communities/{communityId}/messages/{messageId}/pin?pin={pin.ToString().ToLower()}", null);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> MarkReadAsync(Guid communityId, long lastReadMessageId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            var resp = await _http.PostAsJsonAsync($"communities/{communityId}/read",
                new MarkReadRequest(lastReadMessageId));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<int> GetUnreadAsync(Guid communityId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return 0;
            var data = await _http.GetFromJsonAsync<UnreadResponse>($"communities/{communityId}/unread");
            // Every failure is reported as 0, which cannot be told apart from "all read".
            // GetUnreadStateAsync returns null in that case instead.
            return data?.Unread ?? 0;
        }
        catch { return 0; }
    }

    /// <summary>Полное состояние непрочитанного.</summary>
    public async Task<UnreadResponse> GetUnreadStateAsync(Guid communityId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            return await _http.GetFromJsonAsync<UnreadResponse>($"communities/{communityId}/unread");
        }
        catch { return null; }
    }

    public async Task<List<RoleMemberDto>> GetRolesAsync(Guid communityId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            return await _http.GetFromJsonAsync<List<RoleMemberDto>>($"communities/{communityId}/roles");
        }
        catch { return null; }
    }

    public async Task<bool> SetRoleAsync(Guid communityId, Guid userId, string role)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            var resp = await _http.PostAsJsonAsync($"communities/{communityId}/roles",
                new SetRoleRequest(userId, role));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> TransferOwnerAsync(Guid communityId, Guid userId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            var resp = await _http.PostAsJsonAsync($"communities/{communityId}/transfer-owner",
                new SetRoleRequest(userId, "owner"));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> SetRoleByNickAsync(Guid communityId, string nickname, string role)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            var resp = await _http.PostAsJsonAsync($"communities/{communityId}/roles-by-nick",
                new SetRoleByNickRequest(nickname, role));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Ищет сообщения (в одном сообществе, если указан communityId).</summary>
    public async Task<List<MessageSearchResult>> SearchMessagesAsync(string q,
        Guid? communityId = null, int limit = 30)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // The search text is escaped so that spaces, & and # stay inside q. A null q makes
            // Uri.EscapeDataString throw, and the catch turns that into null.
            var url = $"communities/search?q={Uri.EscapeDataString(q)}&limit={limit}";
            if (communityId != null) url += $"&communityId={communityId}";
            return await _http.GetFromJsonAsync<List<MessageSearchResult>>(url);
        }
        catch { return null; }
    }

    public async Task<List<FavoriteDto>> GetFavoritesAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            return await _http.GetFromJsonAsync<List<FavoriteDto>>("favorites");
        }
        catch { return null; }
    }

    public async Task<bool> AddFavoriteAsync(Guid communityId, string source = "manual")
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            // source defaults to "manual" and is passed to the server as given.
            var resp = await _http.PostAsJsonAsync("favorites", new AddFavoriteRequest(communityId, source));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> RemoveFavoriteAsync(Guid communityId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            var resp = await _http.DeleteAsync($"favorites/{communityId}");
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Данные о себе с сервера; запоминает роль в MyRole.</summary>
#if TWIN
    // twin: the built copy is in ApiClient.Account.cs (the fuller one, that also keeps role, categories and the profile cache)
    public async Task<MeResponse2> GetMe2Async()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            var me = await _http.GetFromJsonAsync<MeResponse2>("me");
            // The role is overwritten even when the server returns no body, which resets it to
            // null.
            MyRole = me?.Role;
            return me;
        }
        catch { return null; }
    }
#endif

    /// <summary>Всего непрочитанных личных сообщений.</summary>
    public async Task<int> GetDmUnreadTotalAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return 0;
            // Network or parse errors fall through to 0 here, unlike the OrNull variant.
            return await _http.GetFromJsonAsync<int>("dm/unread-total");
        }
        catch { return 0; }
    }

    /// <summary>То же, но отсутствие данных — null, а не «0»,
    /// чтобы вызывающий мог оставить показ как был.</summary>
    public async Task<int?> GetDmUnreadTotalOrNullAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // The endpoint returns a bare JSON number. The int result widens to int?, so null
            // appears only on a missing login or an exception.
            return await _http.GetFromJsonAsync<int>("dm/unread-total");
        }
        catch { return null; }
    }

    public string MyRole { get; private set; }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so only the exact string "supervisor" grants
    /// the flag.
    /// </summary>
    public bool IsSupervisor => MyRole == "supervisor";

    /// <summary>Загружает роль, если её ещё нет; true — supervisor.</summary>
    public async Task<bool> EnsureRoleAsync()
    {
        // A fetch happens only while the role is unknown. If GetMe2Async fails, MyRole stays null
        // and the next call tries again.
        if (MyRole == null)
            await GetMe2Async();
        return IsSupervisor;
    }

    // --- Пользователи (supervisor) ---

    public async Task<List<AdminUserDto>> AdminListUsersAsync(string query = null)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            var url = "admin/users";
            // A blank query is not sent at all. A non-blank one is trimmed before escaping.
            if (!string.IsNullOrWhiteSpace(query))
                url += "?query=" + Uri.EscapeDataString(query.Trim());
            return await _http.GetFromJsonAsync<List<AdminUserDto>>(url);
        }
        catch { return null; }
    }

    public async Task<(AdminUserDto user, string error)> AdminCreateUserAsync(AdminCreateUserRequest req)
    {
        try
        {
            if (!await EnsureAuthHeader()) return (null, L.T("apicl.noauth"));
            var resp = await _http.PostAsJsonAsync("admin/users", req);
            if (resp.IsSuccessStatusCode)
            {
                var u = await resp.Content.ReadFromJsonAsync<AdminUserDto>();
                return (u, null);
            }
            // Non-success responses return the server's error text. Network failures return a
            // localized message built around the exception message.
            var err = await SafeReadError(resp);
            return (null, err);
        }
        catch (Exception ex) { return (null, L.F("apicl.neterr", ex.Message)); }
    }

    // --- Модерация (supervisor) ---

    public async Task<List<AdminModMessageDto>> AdminModListAsync(string filter = "violation")
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            return await _http.GetFromJsonAsync<List<AdminModMessageDto>>(
                "admin/moderation/messages?filter=" + Uri.EscapeDataString(filter));
        }
        catch { return null; }
    }

    public async Task<string> AdminModRestoreAsync(long messageId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return L.T("apicl.noauth");
            var resp = await _http.PostAsync($"admin/moderation/messages/{messageId}/restore", null);
            // null means the restore succeeded. Any other value is an error text for display.
            return resp.IsSuccessStatusCode ? null : await SafeReadError(resp);
        }
        catch (Exception ex) { return L.F("apicl.neterr", ex.Message); }
    }

    public async Task<string> AdminModRemoveAsync(long messageId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return L.T("apicl.noauth");
            var resp = await _http.PostAsync($"admin/moderation/messages/{messageId}/remove", null);
            // Same contract as restore: null on success, otherwise an error or network message.
            return resp.IsSuccessStatusCode ? null : await SafeReadError(resp);
        }
        catch (Exception ex) { return L.F("apicl.neterr", ex.Message); }
    }

    public async Task<JournalResponse> JournalAsync(int hours = 24, int limit = 150, string cats = null)
    {
        try
        {
            // The auth header is ensured only when categories are requested. Without cats the
            // request goes out with whatever headers the client already has.
            if (cats != null) await EnsureAuthHeader();
            // drag=true is always sent. With the defaults the query is hours=24&limit=150,
            // followed by cats when it is given.
            var url = $"journal?hours={hours}&limit={limit}&drag=true"
                    + (cats == null ? "" : "&cats=" + Uri.EscapeDataString(cats));
            return await _http.GetFromJsonAsync<JournalResponse>(url);
        }
        catch { return null; }
    }

    public async Task<SupervisorPushPrefs> GetPushPrefsAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            return await _http.GetFromJsonAsync<SupervisorPushPrefs>("me/push-prefs");
        }
        catch { return null; }
    }

    /// <summary>null — сохранено; иначе текст ошибки.</summary>
    public async Task<string> SavePushPrefsAsync(SupervisorPushPrefs prefs)
    {
        try
        {
            if (!await EnsureAuthHeader()) return L.T("apicl.nologin");
            var resp = await _http.PutAsJsonAsync("me/push-prefs", prefs);
            if (resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync();
            // An error body that is a JSON string arrives in quotes, and they are trimmed off. An
            // empty body is replaced by a message carrying the numeric status, for example 500.
            return string.IsNullOrWhiteSpace(body) ? L.F("apicl.answer", (int)resp.StatusCode) : body.Trim('"');
        }
        catch { return L.T("apicl.noserverconn"); }
    }
}
