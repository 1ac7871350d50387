using System;

namespace EucAppProject.Mobile.Services;

/// <summary>Чем приложение-источник уведомлений является для озвучки.</summary>
public enum NotifySourceKind { Other, Messenger, Sms, Mail }

/// <summary>Чьё сообщение в уведомлении: чужое, моё или неизвестно.</summary>
public enum NotifyOwn { Other, Self, Unknown }

/// <summary>Что стало с принятым уведомлением.</summary>
public enum NotifyFate
{
    /// <summary>Слежение выключено.</summary>
    WatchOff,
    /// <summary>Служебное (постоянное, сводка группы, без текста) — не сообщение.</summary>
    Skipped,
    /// <summary>Источник выключен в дереве.</summary>
    SourceOff,
    /// <summary>Беседа выключена в дереве.</summary>
    NodeOff,
    /// <summary>Нового ничего: те же сообщения, что уже были.</summary>
    NothingNew,
    /// <summary>Есть новое для озвучки.</summary>
    WouldSpeak,
}

/// <summary>Почему голова очереди сообщений ждёт. Nothing — ещё ни разу не проверяли.</summary>
public enum SpeakHold { Nothing, None, InCall, AppVoice }

/// <summary>Действие по числу нажатий кнопки гарнитуры.</summary>
public enum HeadsetAction { None, Reply, Repeat, Dismiss }

/// <summary>Шаг присмотра за слушателем уведомлений.</summary>
public enum ListenerStep { Nothing, Release, WaitAfterGiveUp, Attempt }

/// <summary>Фаза голосового ответа.</summary>
public enum ReplyState { Idle, Prompting, Listening, ReadingBack, Waiting, AskingAgain, WaitingAgain, Finishing }

/// <summary>Что сказал владелец в ответ: пусто, повторить, сбросить, отменить или текст ответа.</summary>
public enum ReplyCommand { Empty, Text, Repeat, Dismiss, Cancel }

/// <summary>Доступ к уведомлениям телефона (слушатель шторки).</summary>
public interface INotifyAccess
{
    bool IsSupported { get; }
    bool IsGranted();
    bool IsListenerConnected { get; }
    bool ListenerGaveUp { get; }
    bool HasAutostart { get; }
    event Action? Changed;
    void OpenAccessSettings();
    void OpenAppDetails();
    int ApiLevel { get; }
}

/// <summary>Голос полных сообщений: одна фраза за раз, исход — одним из трёх колбэков.</summary>
public interface IMessageVoice
{
    bool IsSupported { get; }
    void Play(string id, string phrase, Action<string> done, Action<string> interrupted, Action<string, string> failed);
    void Stop();
    bool IsPlaying { get; }
}

/// <summary>Действия ОС для голосового ответа.</summary>
public interface IReplyIO
{
    /// <summary>Строка в отчёт.</summary>
    void Note(string text);
    /// <summary>Сказать фразу; done — когда договорено.</summary>
    void Speak(string text, Action done);
    /// <summary>Распознать речь; null или пусто — ничего не распознано.</summary>
    void Listen(Action<string?> heard);
    /// <summary>Зачитать уведомление беседы снова.</summary>
    void Repeat(string nodeId);
    /// <summary>Убрать уведомление беседы.</summary>
    void Dismiss(string nodeId);
    /// <summary>Есть ли у уведомления беседы кнопка «Ответить».</summary>
    bool CanReply(string nodeId);
    /// <summary>Отправить ответ; false — не вышло.</summary>
    bool Send(string nodeId, string text);
}
