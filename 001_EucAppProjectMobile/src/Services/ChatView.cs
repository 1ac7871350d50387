/*
 * Formats chat messages for display: it picks a stable color pair for each author by hashing their
 * id or nickname, shows a message time relative to the current local day, and builds the time
 * stamp with moderation markers.
 */
using System;using System.Globalization;using EucAppProject.Mobile.Services;
namespace EucAppProject.Mobile.Services{public static class ChatView{
public static readonly (string Bg,string Ink)[] Palette=new[]{("#1E3A4A","#7DD3FC"),("#3B2A12","#FCD34D"),("#2B2142","#C4B5FD"),("#17483C","#6EE7B7"),("#3F1D24","#FDA4AF"),("#3A2414","#FDBA74"),("#1F2F4A","#93C5FD"),("#2E3A16","#BEF264")};
public static int ColorIndex(Guid? userId,string? nick)
{
unchecked
{const uint FnvBasis=2166136261,FnvPrime=16777619;
// A non-empty user id wins over the nickname; a null nick hashes the empty string, so every sender
// with neither shares one color.
var key=(userId.HasValue&&userId.Value!=Guid.Empty)?userId.Value.ToString("N"):(nick??"").Trim().ToLowerInvariant();
// FNV-1a runs over the key's chars, then a bit-mixing finish runs before the modulo; unchecked
// lets the uint multiplies wrap.
uint h=FnvBasis;foreach(var c in key){h^=c;h*=FnvPrime;}
h^=h>>16;h*=0x85EB_CA6B;h^=h>>13;h*=0xC2B2_AE35;h^=h>>16;
return (int)(h%Palette.Length);}
}
public static string Time(DateTime createdUtc,DateTime nowUtc)
{
if(createdUtc==default)return "";
var u=createdUtc.Kind==DateTimeKind.Local?createdUtc.ToUniversalTime():DateTime.SpecifyKind(createdUtc,DateTimeKind.Utc);
var c=u.ToLocalTime();var nowLocal=DateTime.SpecifyKind(nowUtc,DateTimeKind.Utc).ToLocalTime();var culture=L.Culture;
var hm=c.ToString("HH:mm",culture);
// The same local date shows only HH:mm, and the previous date shows the yesterday form. Other
// dates show day and month, plus the year when it is not this year.
if(c.Date==nowLocal.Date)return hm;
if(c.Date==nowLocal.Date.AddDays(-1))return L.F("tabview.when.yesterday",hm);
var mon=L.T("tabview.mon."+c.Month);
return c.Year!=nowLocal.Year?L.F("chatvw.when.my",c.Day,mon,c.Year,hm):L.F("tabview.when.md",c.Day,mon,hm);
}
public static string HiddenText=>L.T("community.chat.hidden");
public static string Stamp(string? time,string? modStatus,bool modMark)
{
unchecked
{var t=time??"";
if(modStatus=="unchecked")return t.Length>0?L.F("chatvw.stamp.pending_time",t):L.T("chatvw.stamp.pending");
if(modMark&&modStatus=="ok")return t.Length>0?t+" ✓":"✓";
return t;
}
}
}
}
