/*
 * Checks two rules without running the installer: how a Modbus request is framed, and how a job
 * list file is parsed into InstallationDetails.
 */
using System;
using System.IO;
using Xunit;
using Zenvibex.MobEl.ChargingStation.Common.BE;
using Zenvibex.MobEl.ChargingStation.Peripherals.ModbusCom;

namespace Installer.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ModbusRequestCarriesItsCrcLowByteFirst()
        {
            // Eight bytes: slave, function, two bytes each for the start register and the count,
            // then two CRC bytes.
            byte[] message = new byte[8];
            new Modbus().BuildMessage(1, 3, 0, 10, ref message);
            // Slave 1, function 3, register 0, count 10. The CRC comes low byte first, 0xC5 then
            // 0xCD.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0xC5, 0xCD }, message);
        }

        [Fact]
        public void JobListIgnoresCaseAcceptsNumbersAndRejectsOtherNames()
        {
            string file = Path.GetTempFileName();
            // A lowercase name with spaces around '=', a blank line, the number 4, and the number
            // 99, which matches no named target.
            File.WriteAllText(file, "firmware = fw.bin\n\n4\n99\n");
            var jobs = InstallationDetails.ReadFromFile(file);
            // The blank line yields no job, 4 maps to FirmwareMeterSocket1, and 99 is kept as an
            // unnamed value.
            Assert.Equal(new[] { InstallationTargetEnum.Firmware, InstallationTargetEnum.FirmwareMeterSocket1, (InstallationTargetEnum)99 },
                jobs.ConvertAll(job => job.Target));
            Assert.Equal("fw.bin", jobs[0].Path);
            Assert.All(jobs, job => Assert.Equal(SwInstallationStatusEnum.Pending, job.Status));
            File.WriteAllText(file, "Toaster\n");
            // A name that is neither a target nor a number is rejected.
            Assert.Throws<ArgumentException>(() => InstallationDetails.ReadFromFile(file));
            File.Delete(file);
        }
    }
}
