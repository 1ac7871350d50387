// STAND-IN backend (see Program.cs): the in-memory state.
using EucAppProject.Shared;
using Microsoft.AspNetCore.SignalR;

namespace EucAppProject.Backend;

public sealed class Db
{
    public IHubContext<ChatHub> Hub = null!;
    public readonly Random Rnd = new();
    long _seq;
    public long Next() => ++_seq;
    public readonly Dictionary<string, Guid> Tokens = new();
    public readonly Dictionary<(string Provider, string Account), Guid> Socials = new();
    public readonly Dictionary<Guid, User> Users = new();
    public readonly Dictionary<Guid, (byte[] Data, string Type)> Files = new();
    public readonly Dictionary<Guid, Geo> Geo = new();
    public readonly Dictionary<Guid, Community> Communities = new();
    public readonly List<Msg> Msgs = new();
    public readonly Dictionary<Guid, Dm> Dms = new();
    public readonly Dictionary<Guid, Ride> Rides = new();
    public readonly Dictionary<string, (Guid Owner, PublishRideLogRequest Req, DateTime At)> RideLogs = new();
    public readonly Dictionary<Guid, MapItem> MapItems = new();
    public readonly Dictionary<Guid, UserPointDto> Points = new();
    public readonly Dictionary<Guid, Guid> PointOwner = new();
    public readonly Dictionary<Guid, (LivePingRequest P, DateTime At)> Live = new();
    public readonly List<Hunt> Hunts = new();
    public readonly List<Piece> Pieces = new();
    public readonly Dictionary<Guid, CaptureTrack> Tracks = new();
    public readonly List<Artifact> Artifacts = new();
    public DateTime LastSpawnSlot;
    public readonly List<(Guid User, WheelRideStatUpload R)> WheelStats = new();
    public readonly List<Manufacturer> Makers = new();
    public readonly List<(Guid User, PhoneTestSavedDto T)> PhoneTests = new();
    public readonly List<(Guid User, DragRunDto R, string? Region)> DragRuns = new();
    public readonly Dictionary<string, string> PhoneStatus = new();
    public bool DragOnlyAllowed;
    public readonly List<JournalEntry> Journal = new();
    public readonly List<(DateTime At, string Title, string Body)> Broadcasts = new();
    public readonly List<(Guid User, WheelHelpRequest Req, long Id)> Help = new();
    public readonly Dictionary<Guid, Clan> Clans = new();
    public readonly List<ClanReq> ClanReqs = new();
    public readonly List<Look> Looks = new();
    public readonly List<Stone> Stones = new();
    public int AppLogBatches;

    public Db()
    {
        // The geo tree the communities hang on: a world root, countries and their cities.
        var root = AddGeo(null, "Мир", "world");
        foreach (var c in "Россия:Москва,Санкт-Петербург,Новосибирск;Беларусь:Минск;Казахстан:Алматы,Астана".Split(';'))
        {
            var p = c.Split(':');
            var country = AddGeo(root, p[0], "country");
            foreach (var city in p[1].Split(',')) AddGeo(country, city, "city");
        }
    }
    Geo AddGeo(Geo? parent, string name, string type)
    {
        var g = new Geo { Name = name, Type = type, Parent = parent?.Id, Level = parent == null ? 0 : parent.Level + 1, Path = parent == null ? name : parent.Level == 0 ? name : parent.Path + " / " + name };
        Geo[g.Id] = g;
        return g;
    }
    public User? ByNick(string? n) => Users.Values.FirstOrDefault(u => string.Equals(u.Nick, n?.Trim(), StringComparison.OrdinalIgnoreCase));
    public string Nick(Guid? id) => id is { } i && Users.TryGetValue(i, out var u) ? u.Nick : "";
    public void Log(string kind, User u, string text, double num = 0, string nick2 = "", string? preview = null) => Journal.Add(new JournalEntry(DateTime.UtcNow, kind, u.Nick, nick2, num, text, Preview: preview));
}

public sealed class User
{
    public Guid Id = Guid.NewGuid();
    public string Nick = "", Pass = "", Name = "", Email = "", Gender = "", Role = "user", Status = "active";
    public bool EmailVerified, IsAnon;
    public string? Code, Wheel, Avatar, Version, Platform, Activity, Lang;
    public DateTime Created = DateTime.UtcNow, Seen = DateTime.UtcNow, ActAt;
    public Guid? Home, Clan;
    public List<string> Cats = new();
    public List<UserPhotoDto> Photos = new();
    public SupervisorPushPrefs Push = new(true, true, false);
    public HashSet<string> Devices = new();
    public bool StatsPublic = true;
    public SkillUpload? Skill;
    public DateTime SkillAt;
    public string Color = "#3B82F6";
    public DateTime? ColorAt;
    public string? Icon;
    public List<string> Icons = new();
    public Dictionary<string, string> OwnPixels = new();
    public long SmallCents;
    public double NewM2, TakenM2, CapPts;
    public List<WalletEntryDto> History = new();
    public HashSet<Guid> Subs = new();
    public bool Online => PresenceRule.Online(Seen, DateTime.UtcNow);
}

public sealed class Geo { public Guid Id = Guid.NewGuid(); public Guid? Parent; public string Name = "", Type = "", Path = ""; public int Level; }

public sealed class Community
{
    public Guid Id = Guid.NewGuid();
    public Guid? Geo, Model, CreatedBy;
    public string Title = "", Scope = "geo";
    public Dictionary<Guid, string> Roles = new();
    public HashSet<Guid> Members = new();
    public List<TopicDto> Topics = new();
    public Dictionary<Guid, long> Reads = new();
    public Dictionary<Guid, string> Favs = new();
}

public sealed class Msg
{
    public long Id; public Guid Community; public Guid? Topic; public Guid User;
    public string Text = ""; public DateTime At = DateTime.UtcNow;
    public bool Deleted, Edited, Pinned; public long? ReplyTo; public string? FwdNick, Mod;
    public Dictionary<string, HashSet<Guid>> Reactions = new();
}

public sealed class Dm
{
    public Guid Id = Guid.NewGuid(); public Guid A, B;
    public List<Msg> Msgs = new();
    public Dictionary<Guid, long> Read = new(), Cleared = new();
    public HashSet<Guid> Removed = new();
    public Dictionary<Guid, HashSet<long>> Hidden = new();
    public bool Has(Guid u) => u == A || u == B;
    public Guid Other(Guid u) => u == A ? B : A;
    public HashSet<long> HiddenOf(Guid u) => Hidden.TryGetValue(u, out var h) ? h : Hidden[u] = new();
}

public sealed class Ride
{
    public Guid Id = Guid.NewGuid(); public Guid Owner; public string Title = "";
    public DateTime Started = DateTime.UtcNow; public bool Finished; public string? Share;
    public List<RidePointDto> Points = new();
}

public sealed class MapItem
{
    public Guid Id = Guid.NewGuid(), Author; public bool IsTrack; public string Kind = "", Title = "", Description = "", Status = "pending";
    public string? Reject; public double Lat, Lon; public DateTime At = DateTime.UtcNow; public Guid? Replaces;
    public List<MapTrackPointDto> Track = new();
}

public sealed class Hunt { public Guid Id = Guid.NewGuid(), Hunter, Fox; public DateTime At = DateTime.UtcNow; public bool Over, Caught; }
public sealed class Piece { public Guid Owner; public List<CapturePointDto> Ring = new(); public double M2, Lat, Lon; public DateTime At = DateTime.UtcNow; }
public sealed class CaptureTrack { public Guid Id = Guid.NewGuid(), Owner; public string State = CaptureTrackRules.StateActive, Device = ""; public DateTime Started = DateTime.UtcNow, Updated = DateTime.UtcNow; public DateTime? Closed, CreditedAt; public List<CaptureTrackPointDto> Pts = new(); public int Loops; public double Credited, LengthM; }
public sealed class Artifact { public long Id; public int Level; public double Lat, Lon; public DateTime At, Expires; public Guid? Taker; }
public sealed class Manufacturer { public ManufacturerDto Dto = null!; public List<WheelModelDetailDto> Models = new(); }
public sealed class Clan
{
    public Guid Id = Guid.NewGuid(); public string Name = "", Tag = "", Color = "#F59E0B", EmblemPixels = ""; public string? Emblem;
    public Guid Leader; public Guid? Community; public DateTime Created = DateTime.UtcNow; public DateTime? Renamed, ColorAt; public bool Dissolved;
    public Dictionary<Guid, DateTime> Members = new();
}
public sealed class ClanReq { public long Id; public Guid Clan, User; public string Kind = "request"; public DateTime At = DateTime.UtcNow; }
public sealed class Look
{
    public long Id; public Guid User; public Guid? Clan; public string Kind = "", Color = "", Pixels = "", Status = "pending", Reason = "";
    public DateTime At = DateTime.UtcNow; public DateTime? Decided; public int Price; public List<long>? Stones; public bool Exact, Charged;
}
public sealed class Stone { public long Id; public Guid Owner, Finder; public Guid? From; public DateTime? GiftAt; public int Level, Points; public DateTime Found = DateTime.UtcNow; public DateTime? SpentAt; public string? SpentOn; }
