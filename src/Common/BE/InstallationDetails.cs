using System;
using System.Collections.Generic;
using System.IO;

namespace Zenvibex.MobEl.ChargingStation.Common.BE
{
    /// <summary>One job of the job list InstallDetails.txt.</summary>
    public class InstallationDetails
    {
        public InstallationTargetEnum Target { get; set; }
        public string Path { get; set; }
        public SwInstallationStatusEnum Status { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// One job a line: the target's name (case ignored, or its number), then, for a firmware
        /// target, '=' and the firmware file's path. Blank lines are skipped; every job starts
        /// Pending.
        /// </summary>
        public static List<InstallationDetails> ReadFromFile(string fileName)
        {
            List<InstallationDetails> details = new List<InstallationDetails>();
            foreach (string line in File.ReadAllLines(fileName))
            {
                if (line.Trim() == "")
                    continue;
                string[] parts = line.Split(new char[] { '=' }, 2);
                details.Add(new InstallationDetails
                {
                    Target = (InstallationTargetEnum)Enum.Parse(typeof(InstallationTargetEnum), parts[0].Trim(), true),
                    Path = parts.Length > 1 ? parts[1].Trim() : null,
                    Status = SwInstallationStatusEnum.Pending
                });
            }
            return details;
        }
    }
}
