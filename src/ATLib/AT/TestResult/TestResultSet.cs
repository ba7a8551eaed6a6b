/*
 * Groups a run's per-test results with its verdict, duration and retry count. RunProgram takes
 * ProgramName from the last A_RES_E,1 line, and leaves ABORTED, zero and 0 when no overall line
 * arrives.
 */
using System;

namespace ATLib
{
    public class TestResultSet
    {
        public string ProgramName { get; }
        public TestResult[] Results { get; }
        public OverallResult OverallResult { get; }
        public TimeSpan Duration { get; }
        public int RetryCount { get; }

        public TestResultSet(string programName, TestResult[] results, OverallResult overallResult, TimeSpan duration, int retryCount)
        {
            ProgramName = programName;
            Results = results;
            OverallResult = overallResult;
            Duration = duration;
            RetryCount = retryCount;
        }
    }
}
