/*
 * Holds one connection attempt's number, auto-connect flag, and wait and pause in milliseconds.
 */
namespace EucAppProject.Mobile.Services
{
    public readonly record struct ConnectAttempt(int Number,bool AutoConnect,int WaitMs,int PauseBeforeMs);
}
