/*
 * Keeps one chat display flag in app preferences under a fixed key; it reads true until it has
 * been set.
 */
using EucAppProject.Mobile.Services; using Microsoft.Maui.Storage;
namespace EucAppProject.Mobile.Services{public static class ChatSettings{const string KTintUnchecked="chat_tint_unchecked";
public static bool TintUnchecked{get=>Preferences.Get(KTintUnchecked,true);set=>Preferences.Set(KTintUnchecked,value);}}}
