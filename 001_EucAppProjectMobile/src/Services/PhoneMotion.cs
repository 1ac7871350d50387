/*
 * Shares the phone's accelerometer and gyroscope among callers identified by a name string. A
 * Start call turns the sensor on if it is not already monitoring and records the name. A Stop call
 * removes the name and turns the sensor off only once no names remain. Every call takes one static
 * lock.
 */
using System.Collections.Generic;
using Microsoft.Maui.Devices.Sensors;

namespace EucAppProject.Mobile.Services
{
    /// <summary>Общее включение датчиков: фоновая запись и «Навык» держат их одновременно, выключает только последний.</summary>
    public static class PhoneMotion
    {
        private static readonly object Gate = new();
        /// <summary>
        /// Sets, not counters: starting twice under the same name registers it once, so a single
        /// Stop with that name releases it.
        /// </summary>
        private static readonly HashSet<string> AccelUsers = new(System.StringComparer.Ordinal);
        private static readonly HashSet<string> GyroUsers = new(System.StringComparer.Ordinal);

        public static bool StartAccel(string who)
        {
            lock (Gate)
            {
                // An unsupported sensor returns false without recording the name.
                if (!Accelerometer.Default.IsSupported) return false;
                if (!Accelerometer.Default.IsMonitoring) Accelerometer.Default.Start(SensorSpeed.Game);
                AccelUsers.Add(who);
                return true;
            }
        }

        public static void StopAccel(string who)
        {
            lock (Gate)
            {
                // An unknown name returns without touching the sensor, so a stray Stop cannot
                // switch it off under other users.
                if (!AccelUsers.Remove(who) || AccelUsers.Count > 0) return;
                try { if (Accelerometer.Default.IsMonitoring) Accelerometer.Default.Stop(); } catch { }
            }
        }

        public static bool StartGyro(string who)
        {
            lock (Gate)
            {
                if (!Gyroscope.Default.IsSupported) return false;
                if (!Gyroscope.Default.IsMonitoring) Gyroscope.Default.Start(SensorSpeed.Game);
                GyroUsers.Add(who);
                return true;
            }
        }

        public static void StopGyro(string who)
        {
            lock (Gate)
            {
                if (!GyroUsers.Remove(who) || GyroUsers.Count > 0) return;
                try { if (Gyroscope.Default.IsMonitoring) Gyroscope.Default.Stop(); } catch { }
            }
        }
    }
}
