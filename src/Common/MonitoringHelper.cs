using System;
using System.Collections.Generic;
using System.IO;

namespace Zenvibex.MobEl.ChargingStation.Common
{
    /// <summary>
    /// Queues monitoring events; FlushEvents appends them to NANDFlash\Zenvibex\MonitoringEvents.txt,
    /// which the station's main service sends on to the central system.
    /// </summary>
    public static class MonitoringHelper
    {
        private const string eventsFile = "NANDFlash\\Zenvibex\\MonitoringEvents.txt";
        private static readonly List<string> queue = new List<string>();

        public static void SendEvent(EventType eventType, string data, string message, ChargingStatusEnum status)
        {
            lock (queue)
            {
                queue.Add(string.Join("\t", DateTime.Now.ToString("s"), eventType, data, message, status));
            }
        }

        public static void FlushEvents()
        {
            lock (queue)
            {
                File.AppendAllLines(eventsFile, queue);
                queue.Clear();
            }
        }
    }
}
