using System;
using System.Collections.Generic;
// Голосовой ответ: слушаю → читаю обратно → подтверждаю → отправляю. Чистая
// конечная машина: сама она не знает ни про речь, ни про Android. Действия ОС —
// через IReplyIO; тут только решения, что делать в ответ на каждое событие.
namespace EucAppProject.Mobile.Services;

/// <summary>Голосовой ответ на уведомление: машина состояний поверх IReplyIO.</summary>
public sealed class ReplyFlow
{
    // Фаза сценария.
    public ReplyState State { get; private set; }

    /// <summary>Подтверждение ждёт нажатия кнопки, а не истечения окна.
    /// Значение снимается из <see cref="ConfirmSource"/> на старте ответа и
    /// держится до конца хода.</summary>
    public bool ConfirmByPress { get; set; }
    public Func<bool>? ConfirmSource { get; set; }
    private readonly object _gate = new();
    /// <summary>
    /// Every new turn increments this counter and each callback or timer carries the value it was
    /// started with, so a stale callback compares unequal and returns without touching state.
    /// </summary>
    int _gen;            // ход сценария; таймер и колбэк несут свой, чужой игнорится
    string _node = "", _who = "", _text = "";
    bool _test;          // Проверка распознавания: слушать → одно озвучивание → стоп,
                         // без отправки.
    public const int SendAfterSec = 3;     // окно подтверждения после зачитывания
    public const int AskAgainSec = 6;      // окно после вопроса об отмене

    public ReplyFlow(IReplyIO io) => _io = io;

    /// <summary>Есть активный ход (не в Idle).</summary>
    public bool Active { get { lock (_gate) return State != ReplyState.Idle; } }

    /// <summary>Распознать фразу. «сброс» стирает уведомление вместе с текстом.</summary>
    public static ReplyCommand Classify(string? text)
    {
        // Сравниваем в нижнем регистре: пунктуацию распознавание добавляет своевольно.
        var t = (text ?? "")
            .Trim().Trim('.', '!', '?', ',', ' ')
            .ToLowerInvariant();
        // Check order matters only for a phrase present in several sets; as listed the sets do not
        // overlap.
        if (t.Length == 0) return ReplyCommand.Empty;
        if (RepeatWords.Contains(t)) return ReplyCommand.Repeat;
        if (DismissWords.Contains(t)) return ReplyCommand.Dismiss;
        if (CancelWords.Contains(t)) return ReplyCommand.Cancel;
        return ReplyCommand.Text;
    }

    static readonly HashSet<string> RepeatWords =
        new() { "повтори", "повторить", "повтор" };
    static readonly HashSet<string> DismissWords =
        new() { "сброс", "сбрось", "сбросить",
                       "пропусти", "пропустить" };
    static readonly HashSet<string> CancelWords =
        new() { "отмена", "отменить", "отмени" };

    private readonly IReplyIO _io;
    DateTime _deadline;

    // --- Проверка распознавания --------------------------------
    // Слушать → озвучить услышанное → стоп. Ничего не отправляется; результат
    // остаётся на доске состояния.
    public void StartTest()
    {
        int g;
        lock (_gate)
        {
            _node = ""; _who = ""; _text = "";
            _test = true;
            State = ReplyState.Prompting;
            g = ++_gen;
        }
        ReplyStatusBoard.Set(L.T("rflow.test.say"));
        _io.Note("проверка распознавания: слушаю");
        _io.Speak(L.T("voice.reply.speak"), () => BeginListen(g));
    }

    /// <summary>Говорить владельцу, что на это уведомление нельзя ответить.</summary>
    public static string CannotReplyPhrase => L.T("voice.reply.cannot");

    /// <summary>Можно ли ответить на уведомление; ошибка считается «нельзя».</summary>
    public bool CanReplyTo(string nodeId)
    {
        // Any exception from the platform is treated as "cannot reply", so a refusal is spoken
        // instead of listening.
        try { return _io.CanReply(nodeId); }
        catch { return false; }
    }

    /// <summary>Отказ: заметная часть и голос.</summary>
    public void Refuse(string nodeId) { RefuseNote(); SayRefusal(); }

    /// <summary>Заметная часть отказа — доска и отчёт — без речи.</summary>
    public void RefuseNote()
    {
        _io.Note("ответ: у уведомления нет кнопки «Ответить» — не слушаю");
        ReplyStatusBoard.Set(L.T("rflow.refuse.board"));
    }

    /// <summary>Голосовой отказ.</summary>
    public void SayRefusal() => _io.Speak(CannotReplyPhrase, () => { });

    public void Start(string nodeId, string who)
    {
        // Срез делается ОДИН раз за ответ: переключатель в настройках посреди
        // сценария не должен сменить, чего ждёт машина.
        if (ConfirmSource != null)
        {
            // If the source throws, the value from the previous answer stays in force.
            try { ConfirmByPress = ConfirmSource(); } catch { /* оставляем прежний режим */ }
        }
        int g;
        lock (_gate)
        {
            _node = nodeId; _who = who; _text = "";
            _test = false;
            State = ReplyState.Prompting;
            g = ++_gen;
        }
        ReplyStatusBoard.Set(string.IsNullOrEmpty(who)
            ? L.T("rflow.status.reply") : L.F("rflow.status.reply_who", who));
        _io.Note("ответ: слушаю");
        _io.Speak(L.T("voice.reply.speak"), () => BeginListen(g));
    }

    // Слушать начинаем после окончания подсказки; устаревший ход игнорируется.
    private void BeginListen(int g)
    {
        lock (_gate) { if (g != _gen) return; State = ReplyState.Listening; }
        ReplyStatusBoard.Set(L.T("rflow.status.listening"));
        _io.Listen(r => Heard(g, r));
    }

    void Heard(int g, string? text)
    {
        lock (_gate) { if (g != _gen) return; }
        // In test mode every result ends the turn with a spoken echo; commands are not classified
        // and nothing is sent.
        if (_test)
        {
            var t = (text ?? "").Trim();
            ReplyStatusBoard.Set(t.Length == 0
                ? L.T("rflow.test.none") : L.F("rflow.test.heard", t));
            Finish(g, t.Length == 0 ? L.T("voice.reply.none")
                                    : L.F("voice.reply.heard", t),
                   t.Length == 0 ? "проверка распознавания: пусто"
                                 : "проверка распознавания: распознано");
            return;
        }
        switch (Classify(text))
        {
            case ReplyCommand.Empty:
                Finish(g, L.T("rflow.finish.norec"), "ответ: не распознано");
                return;
            case ReplyCommand.Repeat:
                // «повтори»: ход закрывается, уведомление зачитывается снова.
                Idle();
                ReplyStatusBoard.Set(L.T("rflow.cmd.repeat"));
                _io.Note("ответ: команда «повтори»");
                _io.Repeat(_node);
                return;
            case ReplyCommand.Dismiss:
                // «сброс»: ход закрывается, уведомление убирается.
                Idle();
                ReplyStatusBoard.Set(L.T("rflow.cmd.dismiss"));
                _io.Note("ответ: команда «сброс»");
                _io.Dismiss(_node);
                return;
            case ReplyCommand.Cancel:
                Finish(g, L.T("rflow.finish.canceled"), "ответ: команда «отмена»");
                return;
        }
        // Остальное — текст ответа: зачитать и ждать подтверждения.
        var t2 = (text ?? "").Trim();
        lock (_gate) { _text = t2; State = ReplyState.ReadingBack; }
        ReplyStatusBoard.Set(ConfirmByPress
            ? L.F("rflow.rec.press", t2)
            : L.F("rflow.rec.auto", t2, SendAfterSec));
        _io.Note("ответ: распознано, зачитываю");
        var readBack = (string.IsNullOrEmpty(_who) ? t2 : _who + ": " + t2)
            + (ConfirmByPress ? L.T("voice.reply.ask_press") : "");
        _io.Speak(readBack, () =>
        {
            // The confirmation window starts only after the read-back finishes speaking, so the
            // owner gets the full SendAfterSec seconds to react.
            lock (_gate) { if (g != _gen) return; State = ReplyState.Waiting; _deadline = DateTime.UtcNow.AddSeconds(SendAfterSec); }
            ReplyStatusBoard.Set(ConfirmByPress
                ? L.F("rflow.rec.press", t2)
                : L.F("rflow.rec.auto", t2, SendAfterSec));
        });
    }

    // Нажатие кнопки. В окне подтверждения: при ConfirmByPress — отправить,
    // иначе — отменить и спросить снова. В окне после отмены — диктовать заново;
    // новый ход гасит колбэки прежнего распознавания. В остальных фазах нажатие
    // ничего не делает.
    /// <param name="now">Текущее UTC, как у Tick.</param>
    public void Press(DateTime now)
    {
        int g;
        ReplyState state;
        // State and turn are read once under the lock; the AskAgain and DoSend calls below recheck
        // the turn, so a change in between cancels them.
        lock (_gate) { g = _gen; state = State; }

        if (state == ReplyState.Waiting)
        {
            if (ConfirmByPress) DoSend(g);
            else AskAgain(g, "ответ: отменён кнопкой");
            return;
        }

        if (state != ReplyState.WaitingAgain) return;
        _io.Note("ответ: диктую заново");
        ReplyStatusBoard.Set(L.T("rflow.status.again"));
        int g2;
        // The state and the turn change together under the lock, so the prompt callback of the
        // previous turn is discarded.
        lock (_gate) { State = ReplyState.Prompting; g2 = ++_gen; }
        _io.Speak(L.T("voice.reply.speak"), () => BeginListen(g2));
    }

    public void Tick(DateTime now)
    {
        int g; ReplyState st; DateTime dl;
        lock (_gate) { g = _gen; st = State; dl = _deadline; }
        // The deadline check runs before the state check; in Idle or Listening the old deadline
        // has usually passed, so the state check below is what actually filters.
        if (now < dl) { return; }

        if (st == ReplyState.Waiting)
        {
            // With press confirmation, an expired window means no press came, so it goes to the
            // cancel question instead of sending.
            if (ConfirmByPress) AskAgain(g, "ответ: не подтверждён"); // окно сработало — молчание НЕ отправляет
            else DoSend(g);
            return;
        }
        if (st == ReplyState.WaitingAgain)
        {
            Finish(g, L.T("rflow.finish.canceled"), "ответ: отменён окончательно");
            return;
        }
    }

    void AskAgain(int g, string note)
    {
        int g2;
        lock (_gate)
        {
            if (g != _gen) return;
            // Новый ход: таймер и колбэки прежнего окна больше не действуют.
            State = ReplyState.AskingAgain;
            g2 = ++_gen;
        }
        _io.Note(note);
        ReplyStatusBoard.Set(L.F("rflow.again.board", AskAgainSec));
        _io.Speak(L.T("voice.reply.cancel_again"), () =>
        {
            lock (_gate)
            {
                if (g2 != _gen) return;
                State = ReplyState.WaitingAgain;
                _deadline = DateTime.UtcNow.AddSeconds(AskAgainSec);
            }
            ReplyStatusBoard.Set(L.F("rflow.again.board", AskAgainSec));
        });
    }

    void DoSend(int g)
    {
        string node, text, who;
        lock (_gate)
        {
            if (g != _gen) return;
            node = _node; text = _text; who = _who;
            State = ReplyState.Finishing;
        }
        bool sent = false;
        // A throwing Send counts as not sent, so the owner hears the failure phrase instead of the
        // turn hanging in Finishing.
        try { sent = _io.Send(node, text); } catch { sent = false; }
        Finish(g,
            sent ? (string.IsNullOrEmpty(who) ? L.T("rflow.finish.sent") : L.F("rflow.finish.sent_who", who)) : L.T("rflow.finish.fail"),
            sent ? "ответ: отправлен" : "ответ: отправить не вышло");
    }

    void Finish(int g, string phrase, string note)
    {
        // Finishing is accepted even when the turn number moved, because DoSend sets Finishing
        // before calling Finish; the increment then voids any remaining callbacks of this turn.
        lock (_gate) { if (g != _gen && State != ReplyState.Finishing) return; State = ReplyState.Finishing; _gen++; }
        _io.Note(note);
        if (!_test)
            ReplyStatusBoard.Set(phrase + (_text.Length > 0 && phrase.StartsWith("Отправлено") ? ": «" + _text + "»" : ""));
        _io.Speak(phrase, Idle);
    }

    // Выход в покой.
    void Idle() { lock (_gate) { State = ReplyState.Idle; _gen++; } }
}
