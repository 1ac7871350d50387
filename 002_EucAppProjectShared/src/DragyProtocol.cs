using System;
using System.Collections.Generic;

namespace EucAppProject.Shared;

/// <summary>Protocol numbers and global checks that come from the Dragy.</summary>
public static class DragyProtocol
{
    public const byte ClassNav = 0x01;
    public const byte IdPvt = 0x07;
    public const int PvtLen = 92;
    public const int MaxPayload = 1024;

    /// <summary>
    /// Checks whether a device name matches the modern Dragy pattern: the letters DRG, then **two** digits,
    /// then anything, so "DRG1048" and "DRG1049BP-UP" match and "DRGX10" does not; also any name that contains
    /// "dragy", no letter case.
    /// </summary>
    public static bool IsDragyName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        string n = name.Trim();
        return (n.Length >= 5
                && n.StartsWith("DRG", StringComparison.OrdinalIgnoreCase)
                && char.IsAsciiDigit(n[3]) && char.IsAsciiDigit(n[4]))
            || n.Contains("dragy", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The device model from the Bluetooth name: "DRG1055BP-UP" into "DRG10", the fixed, short form that is shown as
    /// "Dragy 10". A name without a recognizable model (including "dragy", which says nothing about the model) gives "Dragy".
    /// </summary>
    public static string ModelOf(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Dragy";
        string code = ModelCode(name.Trim());
        return code.Length > 0 ? code : "Dragy";
    }

    /// <summary>"DRG1048" into "DRG10"; a name without a DRG model (nor "dragy") gives "".</summary>
    private static string ModelCode(string s)
    {
        if (s.Length < 5
            || !s.StartsWith("DRG", StringComparison.OrdinalIgnoreCase))
            return "";

        // Both bytes after DRG must be digits. "DRGX10" gives "" and ModelOf then falls back to
        // "Dragy".
        if (!char.IsAsciiDigit(s[3]) || !char.IsAsciiDigit(s[4]))
            return "";

        // Further digits belong to the longer device number; the model is the first two.
        return "DRG" + s.Substring(3, 2);
    }

    /// <summary>"Dragy 10" / "Dragy 11", "Dragy" without a known model (continuity when the name has no model code).</summary>
    public static string Label(string? model) => CleanModel(model) is { Length: > 0 } m and not "Dragy"
        ? "Dragy " + m
        : "Dragy";

    /// <summary>
    /// Turns a user string into a valid model: "DRG" with two digits, the rest is "Dragy"; empty input gives "".
    /// This call decides what is allowed into the config.
    /// </summary>
    public static string CleanModel(string? model)
    {
        if (string.IsNullOrWhiteSpace(model)) return "";
        string t = model.Trim();
        // Only exactly "DRG" plus two digits passes, in any letter case, and it is written back
        // with upper case DRG. Any other non-blank text becomes "Dragy".
        return t.Length == 5
                && t.StartsWith("DRG", StringComparison.OrdinalIgnoreCase)
                && char.IsAsciiDigit(t[3]) && char.IsAsciiDigit(t[4])
            ? "DRG" + t.Substring(3, 2)
            : "Dragy";
    }

    /// <summary>
    /// The 4 byte answer to the BLE connect challenge, for a 2 byte challenge:
    /// challenge, then challenge xored per byte, then challenge anded per byte.
    /// </summary>
    public static byte[]? ShakeResponse(byte[]? challenge)
    {
        if (challenge == null || challenge.Length < 2)
            return null;
        byte a = challenge[0], b = challenge[1];
        // For challenge 0x0F, 0x3C the answer is 0F 3C 33 0C. Bytes past the first two are
        // ignored.
        return new[] { a, b, (byte)(a ^ b), (byte)(a & b) };
    }

    /// <summary>The battery percent from the Dragy status response, -1 when unknown.</summary>
    public static int BatteryPercent(byte[]? status)
    {
        if (status == null || status.Length < 2)
            return -1;
        // Level byte 0..100; anything above is not a level.
        return status[1] <= 100 ? status[1] : -1;
    }

    /// <summary>UBX checksum over class, id, length and payload: two running byte sums, Fletcher 8.</summary>
    public static (byte ckA, byte ckB) Checksum(ReadOnlySpan<byte> classToPayload)
    {
        byte ckA = 0, ckB = 0;
        foreach (byte t in classToPayload)
        {
            // Byte arithmetic wraps modulo 256, which is what the UBX checksum needs. No overflow
            // check is wanted here.
            ckA += t;
            ckB += ckA;
        }
        return (ckA, ckB);
    }

    /// <summary>Wraps a payload in a u-blox UBX frame (B5 62, class, id, length, payload, 2 byte checksum).</summary>
    public static byte[] Frame(byte cls, byte id, ReadOnlySpan<byte> payload)
    {
        // The frame size is 2 sync bytes, class, id, 2 length bytes, the payload and 2 checksum
        // bytes. The length is written little endian.
        var frame = new byte[8 + payload.Length];
        frame[0] = 0xB5;
        frame[1] = 0x62;
        frame[2] = cls;
        frame[3] = id;
        frame[4] = (byte)(payload.Length & 0xFF);
        frame[5] = (byte)(payload.Length >> 8);
        payload.CopyTo(frame.AsSpan(6));

        var (ckA, ckB) = Checksum(frame.AsSpan(2, 4 + payload.Length));
        frame[^2] = ckA;
        frame[^1] = ckB;
        return frame;
    }

    // ---------------------------------------------------------------- payload parser

    private static uint U4(ReadOnlySpan<byte> p, int o) =>
        (uint)(p[o] | (p[o + 1] << 8) | (p[o + 2] << 16) | (p[o + 3] << 24));

    /// <summary>
    /// The shifts build a signed value, so a top byte of 0x80 or more gives a negative number, as
    /// in southern or western positions and downward velocity.
    /// </summary>
    private static int I4(ReadOnlySpan<byte> p, int o) =>
        p[o] | (p[o + 1] << 8) | (p[o + 2] << 16) | (p[o + 3] << 24);

    private static int U2(ReadOnlySpan<byte> p, int o) => p[o] | (p[o + 1] << 8);

    /// <summary>
    /// Reads a 92 byte UBX-NAV-PVT payload: iTOW, the UTC date and time with the validity byte, fix type and flags,
    /// satellite count, lat/lon in 1e-7 degrees, height, accuracies, NED velocities, gSpeed in mm/s, heading in
    /// 1e-5 degrees, speed accuracy and PDOP. False when too short or the position is out of range.
    /// </summary>
    public static bool TryParseNavPvt(ReadOnlySpan<byte> p, out DragyFix fix)
    {
        fix = default;
        // Only a payload shorter than 92 bytes is rejected. Longer payloads are read from the
        // start and the extra bytes are ignored.
        if (p.Length < PvtLen)
            return false;

        uint tow = U4(p, 0);
        int year = U2(p, 4);
        byte month = p[6], day = p[7], hour = p[8], minute = p[9], second = p[10], valid = p[11];
        byte fixType = p[20];
        byte flags = p[21];
        int numSv = p[23];

        double lon = I4(p, 24) * 1e-7;
        double lat = I4(p, 28) * 1e-7;

        fix = new DragyFix(
            ITowMs: tow,
            Year: year, Month: month, Day: day, Hour: hour, Minute: minute, Second: second,
            Valid: valid,
            FixType: fixType,
            Flags: flags,
            NumSv: numSv,
            Lat: lat,
            Lon: lon,
            HeightM: I4(p, 36) / 1000.0,
            HAccM: U4(p, 40) / 1000.0,
            VAccM: U4(p, 44) / 1000.0,
            VelN: I4(p, 48) / 1000.0,
            VelE: I4(p, 52) / 1000.0,
            VelD: I4(p, 56) / 1000.0,
            GSpeedMs: I4(p, 60) / 1000.0,
            HeadDeg: I4(p, 64) * 1e-5,
            SAccMs: U4(p, 68) / 1000.0,
            PDop: U2(p, 76) / 100.0);
        // The fix is filled in even when this returns false, so callers must check the result
        // before using it.
        return Math.Abs(fix.Lat) <= 90 && Math.Abs(fix.Lon) <= 180;
    }

    /// <summary>
    /// Builds a valid 92 byte NAV-PVT payload from a fix (speed in m/s, positions in degrees), fit for the UBX frame
    /// and the interpreter tests. Fields that are not given stay zero, except a fixed date, vAcc derived from hAcc
    /// and a PDop of 1.20.
    /// </summary>
    public static byte[] BuildPvt(uint towMs, double lat, double lon, double gSpeedMs, double hAccM,
                                  byte fixType = 3, byte flags = 0x01, int numSv = 14, double sAccMs = 0.15)
    {
        var p = new byte[PvtLen];
        // Only the low 32 bits of v are written, so negative values come out as two's complement,
        // matching I4.
        void W4(int o, long v) { p[o] = (byte)v; p[o + 1] = (byte)(v >> 8); p[o + 2] = (byte)(v >> 16); p[o + 3] = (byte)(v >> 24); }

        W4(0, towMs);
        p[4] = 0xEA; p[5] = 0x07; p[6] = 0x0A; p[7] = 0x1C;                // 2026-10-28
        p[11] = 0x07;                                                      // UTC time and date valid
        p[20] = fixType;
        p[21] = flags;
        p[23] = (byte)numSv;
        W4(24, (long)Math.Round(lon * 1e7));
        W4(28, (long)Math.Round(lat * 1e7));
        W4(40, (long)Math.Round(hAccM * 1000));
        W4(44, (long)Math.Round(hAccM * 1500));                            // vAcc somewhat above hAcc
        W4(48, (long)Math.Round(gSpeedMs * 1000));
        // Speed is written both as the north velocity and as gSpeed, so the test fix heads due
        // north.
        W4(60, (long)Math.Round(gSpeedMs * 1000));
        W4(68, (long)Math.Round(sAccMs * 1000));
        p[76] = 120;                                                       // PDop 1.20
        return p;
    }
}

/// <summary>
/// Puts UBX frames back together from the chunks that Bluetooth hands over, which do not
/// follow frame boundaries. Skips junk by scanning to the next B5 62, checks the checksum
/// (a bad frame costs one scan byte, not a resync over the same bytes), accepts only the
/// known length for NAV-PVT; a broken stream loses bytes instead of breaking forever.
/// </summary>
public sealed class DragyReassembler
{
    public const int MaxBuffer = 8 * 1024;

    private byte[] _buf = new byte[2048];
    private int _n;

    public long Frames { get; private set; }
    public long BadSum { get; private set; }
    public long Skipped { get; private set; }

    public void Reset() => _n = 0;

    /// <summary>Adds a chunk and writes the frames that have been completed to <paramref name="output"/>.</summary>
    public void Push(ReadOnlySpan<byte> chunk, List<UbxFrame> output)
    {
        if (chunk.Length == 0)
            return;

        // Only the last MaxBuffer bytes of an oversized chunk are kept, and the dropped head is
        // counted as skipped.
        if (chunk.Length > MaxBuffer)
        {
            // Nothing useful can fit; only the ending of a single chunk matters.
            Skipped += chunk.Length - MaxBuffer;
            chunk = chunk[^MaxBuffer..];
        }

        // When the kept bytes plus the chunk would pass MaxBuffer, the oldest bytes go first.
        // Example: with _n = 7000 and a 2000 byte chunk, cut = 808, so 6192 bytes stay and the
        // total is exactly 8192.
        if (_n + chunk.Length > MaxBuffer)
        {
            // Incomplete rest: keep its ending, a frame that is still coming may fit in after it.
            int cut = _n + chunk.Length - MaxBuffer;
            // If the cut reaches the whole held rest, nothing old survives, so the buffer is
            // emptied instead of copying a negative length.
            if (cut >= _n)
            {
                Skipped += _n;
                _n = 0;
            }
            else
            {
                Buffer.BlockCopy(_buf, cut, _buf, 0, _n - cut);
                _n -= cut;
                Skipped += cut;
            }
        }

        // The buffer only grows, by doubling, and never past MaxBuffer. The steps above already
        // keep _n + chunk.Length within that cap, so the copy below always fits.
        if (_buf.Length < _n + chunk.Length)
            Array.Resize(ref _buf, Math.Min(MaxBuffer, Math.Max(_buf.Length * 2, _n + chunk.Length)));

        chunk.CopyTo(_buf.AsSpan(_n));
        _n += chunk.Length;

        int i = 0;
        while (true)
        {
            // find the next B5 62
            int p = i;
            // The scan stops one byte early because a marker needs two bytes. When only one byte
            // is left, the code falls into the branch below.
            while (p + 1 < _n && !(_buf[p] == 0xB5 && _buf[p + 1] == 0x62))
                p++;
            if (p + 1 >= _n)
            {
                // keep a lone B5 at the end for the next chunk
                int keep = (_n > 0 && _buf[_n - 1] == 0xB5) ? 1 : 0;
                Skipped += _n - keep - i;
                i = _n - keep;
                break;
            }

            Skipped += p - i;
            i = p;
            // Class, id and the two length bytes are needed before the length can be read, so a
            // shorter rest waits for more data.
            if (_n - i < 6)
                break;

            int len = _buf[i + 4] | (_buf[i + 5] << 8);
            // An impossible length means this B5 62 was payload data and not a frame start. The
            // scan moves on by one byte instead of waiting for kilobytes that will never form a
            // frame.
            if (len > DragyProtocol.MaxPayload)
            {
                i++;
                Skipped++;
                continue;
            }
            // A NAV-PVT header with any length other than 92 is treated as a false marker, so a
            // bad length cannot stall the stream.
            if (_buf[i + 2] == DragyProtocol.ClassNav && _buf[i + 3] == DragyProtocol.IdPvt
                && len != DragyProtocol.PvtLen)
            {
                i++;
                Skipped++;
                continue;
            }
            // The whole frame is 6 header bytes plus the payload plus 2 checksum bytes. Until all
            // of it has arrived, the bytes from i onward are kept.
            if (_n - i < 8 + len)
                break;

            // The checksum covers class, id, length and payload, starting after the two sync
            // bytes.
            var (ckA, ckB) = DragyProtocol.Checksum(_buf.AsSpan(i + 2, 4 + len));
            if (ckA != _buf[i + 6 + len] || ckB != _buf[i + 7 + len])
            {
                BadSum++;
                // After a checksum mismatch only one byte is dropped. A real frame that starts
                // inside the rejected span can still be found.
                i++;
                Skipped++;
                continue;
            }

            // The payload is copied out because _buf is shifted and reused on the next push.
            output.Add(new UbxFrame(_buf[i + 2], _buf[i + 3], _buf.AsSpan(i + 6, len).ToArray()));
            Frames++;
            i += 8 + len;
        }

        // Consumed bytes are moved to the front, so _n always counts only the undecoded rest.
        if (i > 0)
        {
            Buffer.BlockCopy(_buf, i, _buf, 0, _n - i);
            _n -= i;
        }
    }
}

/// <summary>One UBX frame: class, id and payload without header and checksum.</summary>
public readonly record struct UbxFrame(byte Class, byte Id, byte[] Payload);

/// <summary>One GNSS fix from the Dragy, what UBX-NAV-PVT holds.</summary>
public readonly record struct DragyFix(
    uint ITowMs,
    int Year, int Month, int Day, int Hour, int Minute, int Second,
    byte Valid,
    byte FixType,
    byte Flags,
    int NumSv,
    double Lat,
    double Lon,
    double HeightM,
    double HAccM,
    double VAccM,
    double VelN,
    double VelE,
    double VelD,
    double GSpeedMs,
    double HeadDeg,
    double SAccMs,
    double PDop)
{
    /// <summary>Whether the fix is valid (the valid bit of the UBX-NAV-PVT flags byte).</summary>
    public bool FixOk => (Flags & 0x01) != 0;

    /// <summary>
    /// Keep for speed tests: fix 3D (3) or DGNSS (4), and a real speed below 150 m/s.
    /// </summary>
    public bool Good => FixOk && FixType is 3 or 4
        && !double.IsNaN(GSpeedMs)
        && GSpeedMs >= 0 && GSpeedMs < 150;
}
