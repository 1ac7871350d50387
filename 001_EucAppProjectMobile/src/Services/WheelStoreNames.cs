using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Короткие имена колёс для человека.
/// </summary>
public static class WheelStoreNames
{
    /// <summary>По Bluetooth-адресу: две последние группы «XX:XX» (или адрес как есть).</summary>
    public static string Short(string address)
    {
        if (string.IsNullOrEmpty(address)) return "";
        var i = address.LastIndexOf(':');
        // A colon at index 0 or none at all returns the address unchanged.
        if (i <= 0) return address;
        var j = address.LastIndexOf(':', i - 1);
        // Example: "AA:BB:CC:DD:EE:FF" gives "EE:FF"; with a single colon the whole address is
        // returned.
        return j > 0 ? address[(j + 1)..] : address;
    }
}
