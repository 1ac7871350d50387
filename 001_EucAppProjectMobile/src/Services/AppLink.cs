/*
 * Three sign-in link states: not signed in, signed in offline, or signed in online.
 */
namespace EucAppProject.Mobile.Services;

public enum AppLink { NotSignedIn, SignedInOffline, SignedInOnline }
