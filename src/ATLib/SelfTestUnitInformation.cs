/*
 * Read-only snapshot of a test unit's identity, licence, calibration, build and CPLD versions,
 * along with its self-test diagnostics, test availability, server communication mode and counters.
 * Every value comes through a single seventeen-parameter constructor and is exposed read-only.
 */
using System;

namespace ATLib
{
    public class SelfTestUnitInformation
    {
        //Module ID info
        public string SerialNumber { get; }
        /// <summary>
        /// Version and build revision are kept as text, while HardwareRevision is an int.
        /// </summary>
        public string FirmwareVersion { get; }

        //License info
        public string KeyCode { get; }
        public string TrialCode { get; }
        public int TrialDays { get; }

        //Calibration Info
        public DateTime CalibrationDate { get; }

        //Build Info
        public int HardwareRevision { get; }
        public string BuildRevision { get; }

        //CPLD versions
        public int CPLD1 { get; }
        public int CPLD2 { get; }
        public int CPLD3 { get; }
        public int CPLD4 { get; }

        //self test diagnostics
        public SelfTestDiagnostics SelfTestDiagnostics { get; }

        //Self Test Test Availability
        public SelfTestTestAvailability SelfTestTestAvailability { get; }

        //Server Commissioning Information
        public Mode ServerComms { get; }

        public int PartsTested { get; }

        public int TestsRun { get; }

        /// <summary>
        /// Adjacent parameters of the same type, such as the four CPLD ints or partsTested and
        /// testsRun, can be swapped without a compile error, so callers must keep this order.
        /// </summary>
        public SelfTestUnitInformation(string serialNumber, string firmwareVersion, string keyCode, string trialCode, int trialDays, DateTime calibrationDate, int hardwareRevision, string buildRevision, int cPLD1, int cPLD2, int cPLD3, int cPLD4, SelfTestDiagnostics selfTestDiagnostics, SelfTestTestAvailability selfTestTestAvailability, Mode serverComms, int partsTested, int testsRun)
        {
            SerialNumber = serialNumber;
            FirmwareVersion = firmwareVersion;
            KeyCode = keyCode;
            TrialCode = trialCode;
            TrialDays = trialDays;
            CalibrationDate = calibrationDate;
            HardwareRevision = hardwareRevision;
            BuildRevision = buildRevision;
            CPLD1 = cPLD1;
            CPLD2 = cPLD2;
            CPLD3 = cPLD3;
            CPLD4 = cPLD4;
            // Nested objects are stored by reference, not copied.
            SelfTestDiagnostics = selfTestDiagnostics;
            SelfTestTestAvailability = selfTestTestAvailability;
            // ServerComms is a Mode value, where RS232 is 0 and TCP is 1.
            ServerComms = serverComms;
            PartsTested = partsTested;
            TestsRun = testsRun;
        }
    }
}
