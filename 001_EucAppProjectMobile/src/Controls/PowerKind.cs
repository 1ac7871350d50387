/*
 * Declares two enums: a power kind (broadcast or capture) and switch outcomes.
 */
namespace EucAppProject.Mobile.Controls;

public enum PowerKind { Broadcast, Capture }

public enum SwitchResult { Ok, NeedLogin, NeedLocation, Fail, NeedWheel }
