/*
 * Holds one per-test record from an A_RES_E,0 line. RunProgram passes the device's 1-based test
 * number already reduced by one, so TestNumber starts at 0.
 */
namespace ATLib
{
    public class TestResult
    {
        public int TestNumber { get; }
        /// <summary>
        /// Receives the name field of the result line.
        /// </summary>
        public string TestType { get; }
        public MeasurementType MeasurementType { get; }
        public FailureCause FailureCause { get; }
        public ErrorCode ErrorCode { get; }
        public double Result { get; }
        public Polarity Polarity { get; }

        public TestResult(int testNumber, string testType, MeasurementType measurementType, FailureCause failureCause, ErrorCode errorCode, double result, Polarity polarity)
        {
            TestNumber = testNumber;
            TestType = testType;
            MeasurementType = measurementType;
            FailureCause = failureCause;
            ErrorCode = errorCode;
            Result = result;
            Polarity = polarity;
        }
    }
}
