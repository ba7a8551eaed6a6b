/*
 * Read-only record of one self-test step: its identity, limits, measured result, duration,
 * frequency, unit, Reboot value and notes, all set once by the constructor.
 */
using System;

namespace ATLib
{
    public class SelfTestResult
    {
        public string TestType { get; }
        public string Title { get; }
        public int TestNumber { get; }
        /// <summary>
        /// Pass is stored as given and is not computed from Result against LowerLimit and
        /// UpperLimit, so the two can disagree.
        /// </summary>
        public bool Pass { get; }
        public double UpperLimit { get; }
        public double LowerLimit { get; }
        public double Result { get; }
        public TimeSpan Time { get; }
        public double Frequency { get; }
        public string Unit { get; }
        public int Reboot { get; }
        public string Notes { get; }

        /// <summary>
        /// Parameters map one to one onto properties in declaration order.
        /// </summary>
        public SelfTestResult(string testType, string title, int testNumber, bool pass, double upperLimit, double lowerLimit, double result, TimeSpan time, double frequency, string unit, int reboot, string notes)
        {
            TestType = testType;
            Title = title;
            TestNumber = testNumber;
            Pass = pass;
            UpperLimit = upperLimit;
            LowerLimit = lowerLimit;
            Result = result;
            Time = time;
            Frequency = frequency;
            Unit = unit;
            Reboot = reboot;
            Notes = notes;
        }
    }
}
