/*
 * Groups one self-test run's unit information, start time, overall verdict and per-step results.
 */
using System;

namespace ATLib
{
    public class SelfTestResultSet
    {
        public SelfTestUnitInformation SelfTestUnitInformation { get; }
        public DateTime StartTime { get; }
        /// <summary>
        /// Stored as given and not derived from the individual results' Pass values.
        /// </summary>
        public bool OverallPass { get; }

        public SelfTestResult[] SelfTestResult { get; }

        public SelfTestResultSet(SelfTestUnitInformation selfTestUnitInformation, DateTime startTime, bool overallPass, SelfTestResult[] selfTestResult)
        {
            SelfTestUnitInformation = selfTestUnitInformation;
            StartTime = startTime;
            OverallPass = overallPass;
            SelfTestResult = selfTestResult;
        }
    }
}
