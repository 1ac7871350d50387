namespace EucAppProject.Shared;

/// <summary>Новый текст своего сообщения.</summary>
public record EditMessageRequest(string Text);

/// <summary>Прочитано до этого сообщения включительно.</summary>
public record MarkReadRequest(long LastReadMessageId);

/// <summary>Отображаемое имя.</summary>
public record SetNameRequest(string Name);

/// <summary>Роль участника сообщества: "moderator", "none" (снять), "owner" (передача).</summary>
public record SetRoleRequest(Guid UserId, string Role);

public record SetRoleByNickRequest(string Nickname, string Role);

/// <summary>Участник с ролью в сообществе.</summary>
public record RoleMemberDto(Guid UserId, string Nickname, string Role);

/// <summary>Непрочитанное в сообществе: сколько и докуда прочитано (0 — ничего).</summary>
public record UnreadResponse(int Unread, long LastReadId);

/// <summary>Найденное сообщение: где (сообщество, тема) и что.</summary>
public record MessageSearchResult(
    long Id, Guid CommunityId, Guid? TopicId, string CommunityTitle,
    string Nickname, string Text, DateTime CreatedAt);
