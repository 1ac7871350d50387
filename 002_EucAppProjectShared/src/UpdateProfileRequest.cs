using System;

namespace EucAppProject.Shared;

/// <summary>Patch profilu po přihlášení. Pole Clear* mažou wheel/home.</summary>
public record UpdateProfileRequest(
    Guid? HomeNodeId,                 // null + ClearHomeNode=true → smaž
    string? WheelModel,               // null + ClearWheel=true → smaž
    bool ClearHomeNode = false,
    bool ClearWheel = false,
    string? DisplayName = null);
