namespace EucAppProject.Mobile.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using EucAppProject.Shared.Protocols;

/// <summary>
/// Драйвер колёс с протоколом SV168: опознавание по имени и кадрам, разбор пуша
/// и два разовых действия подменю.
/// </summary>
public sealed class SvAdapter : IWheelAdapter
{
    /// <summary>UUID сервиса в нижнем регистре: так его отдают Android BLE и iOS-мост.</summary>
    public const string ServiceFfe0 = "0000ffe0-0000-1000-8000-00805f9b34fb";

    /// <summary>Сколько принятых кадров без баннера хватает, чтобы признать SV168.</summary>
    public const int NoBannerFallbackFrames = 50;

    /// <summary>Id действия калибровки.</summary>
    public const string ActCalibrate = "act_calibrate";

    /// <summary>Id действия торможения.</summary>
    public const string ActBrake = "act_brake";

    public string Id => "sv";

    public string Title => "SV168";

    public WheelProtocolKind Kind => WheelProtocolKind.Begode;

    public bool Verified => true;

    public int Hint(string bleName, IReadOnlyCollection<string> serviceUuids)
    {
        // Без сервиса FFE0 этот протокол не подходит.
        if (!serviceUuids.Any(u => string.Equals(u, ServiceFfe0, StringComparison.OrdinalIgnoreCase)))
        {
            return 0;
        }

        var name = (bleName ?? "").Trim();
        foreach (var token in new[] { "SV", "Gotway", "GotWay", "Begode", "RS_", "Master", "Hero", "MSP", "MSX", "EX", "T3", "T4", "Mten", "MCM", "Nikola", "Tesla", "Monster" })
        {
            if (name.StartsWith(token, StringComparison.OrdinalIgnoreCase))
            {
                // A name prefix scores higher than the service match alone. Prefixes are compared
                // ignoring case, so "Gotway" and "GotWay" behave the same.
                return 2;
            }
        }

        return 1;
    }

    /// <summary>Любая стоковая метка: GW/JN/CF или хоть один кадр классов 0x07xx.</summary>
    public bool StockEvidence => Sv.FirmwareTag is "GW" or "JN" or "CF" || Sv.FrameCounts.Keys.Any(k => (k >> 8) == 0x07);

    public bool Recognized
    {
        get
        {
            if (!Sv.Recognized)
            {
                return false;
            }

            // Stock evidence overrides everything below, including an 0xFF00 frame or the BF tag.
            if (StockEvidence)
            {
                return false;
            }

            // Кадр 0xFF00 или метка BF — это точно SV168.
            if (Sv.FrameCounts.ContainsKey(SvDecoder.ClassSettings) || Sv.FirmwareTag == "BF")
            {
                return true;
            }

            // Стоковое имя без баннера — не SV168.
            if (BegodeAdapter.StockName(BleName))
            {
                return false;
            }

            // Only bit 0 of LiveUnknown7 is tested, and only once a live state has arrived.
            if (Sv.State.HasLive && (Sv.State.LiveUnknown7 & 1) == 1)
            {
                return true;
            }

            // Without banner, name or bit evidence, the adapter accepts only after
            // NoBannerFallbackFrames good frames.
            return Sv.FramesOk >= NoBannerFallbackFrames;
        }
    }

    /// <summary>Уверенно SV168: по кадру 0xFF00, метке BF или имени, начинающемуся на «SV».</summary>
    public bool SureSv => Sv.FrameCounts.ContainsKey(SvDecoder.ClassSettings) || Sv.FirmwareTag == "BF" || (BleName ?? "").TrimStart().StartsWith("SV", StringComparison.OrdinalIgnoreCase);

    public int Push(byte[] data) => Sv.Push(data);

    public SvState State => Sv.State;

    /// <summary>Часы для опознавания.</summary>
    public Func<DateTime> Clock { set => Sv.Clock = value; }

    public WheelLinkNeeds LinkNeeds => WheelLinkNeeds.Default;

    /// <summary>После переподключения восстанавливать нечего.</summary>
    public void OnLinkResumed()
    {
    }

    /// <summary>Заметок нет.</summary>
    public string TakeNote() => null;

    public void Reset() => Sv.Reset();

    public IReadOnlyList<WheelCommand> OnRecognized() => [];

    public IReadOnlyList<WheelCommand> Periodic(DateTime nowUtc) => [];

    /// <summary>Характеристика для записи.</summary>
    public string WriteChar => "ffe1";

    /// <summary>Группа разовых действий подменю.</summary>
    public static string GroupActions => L.T("svad.group.actions");

    /// <summary>Действия в порядке показа.</summary>
    private static IReadOnlyList<WheelParam> Actions => [
        new(ActCalibrate, L.T("svad.a.calibrate.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Action, 0, 0, "", GroupActions, L.T("svad.a.calibrate.note"), true, 0, 0, 1, null, false, true, false),
        new(ActBrake, L.T("svad.a.brake.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Action, 0, 0, "", GroupActions, L.T("svad.a.brake.note"), true, 0, 0, 1, null, false, true, false),
    ];

    /// <summary>
    /// The list is rebuilt on every access, so localized titles follow the current language.
    /// </summary>
    private static IReadOnlyList<WheelParam> AllParams => WheelParams.All.Concat(Actions).ToList();

    public IReadOnlyList<string> Groups => WheelParams.Groups.Concat([GroupActions]).ToList();

    public IReadOnlyList<WheelParam> Params => AllParams;

    /// <summary>Действия не читаются.</summary>
    public int? Read(WheelParam p) => p is null || p.IsAction ? null : WheelParams.Read(p, State);

    /// <summary>Кадры записи: действия — своими отдельными кадрами.</summary>
    public IReadOnlyList<byte[]> Command(WheelParam p, int value)
    {
        if (p is null)
        {
            return null;
        }

        // Действия подменю проверяются первыми.
        if (p.Id == ActCalibrate)
        {
            return [WheelParams.CalibrateCommand()];
        }

        if (p.Id == ActBrake)
        {
            return [WheelParams.BrakeActivateCommand()];
        }

        var payload = WheelParams.Command(p, value);
        // When the general encoder returns null, the result is null rather than an empty list.
        return payload == null ? null : [payload];
    }

    /// <summary>Отменять нечего.</summary>
    public void ForgetSent(WheelParam p, int? before)
    {
    }

    /// <summary>Торможение запрещено, пока значение «extreme» нулевое или неизвестно.</summary>
    public string Blocked(WheelParam p)
    {
        if (p is null)
        {
            return null;
        }

        if (p.Id == ActBrake)
        {
            var extreme = WheelParams.Find("extreme");
            // A missing "extreme" parameter or an unread value counts as zero, so braking stays
            // blocked until a nonzero value is read.
            if ((extreme is null ? 0 : WheelParams.Read(extreme, State).GetValueOrDefault()) == 0)
            {
                return L.T("svad.a.brake.blocked");
            }
        }

        return null;
    }

    public string Describe()
    {
        var text = L.T("svad.desc.proto") + Title;
        if (Sv.ModelBanner.Length > 0)
        {
            text += ", " + Sv.ModelBanner;
        }

        // The firmware version is only shown when the tag is BF.
        if (Sv.FirmwareText.Length > 0 && Sv.FirmwareTag == "BF")
        {
            text += " v" + Sv.FirmwareText;
        }

        return text;
    }

    public string Stats() => Sv.Stats();

    public SvDecoder Sv { get; } = new SvDecoder();

    public IReadOnlyList<WheelCommand> Probe { get; } = new WheelCommand[]
    {
        new WheelCommand("ffe1", new byte[] { 0x56 }, 150),
        new WheelCommand("ffe1", new byte[] { 0x4E }, 150),
    };

    public string BleName { get; set; } = "";
}
