using System;

namespace ATLib
{
    public readonly struct FailureCause
    {
        public bool ErrorCode { get; }
        public bool ResultTooLow { get; }
        public bool ResultTooHigh { get; }
        public bool PolarityFailure { get; }
        public bool Pass => !ErrorCode && !ResultTooLow && !ResultTooHigh && !PolarityFailure;
        public FailureCause(string FailureHex)
        {
            var failureBinary = Convert.ToInt32(FailureHex, 16);
            var FailureString = Convert.ToString(failureBinary, 2);
            FailureString = FailureString.PadLeft(4, '0');
            char[] failureChar = FailureString.ToCharArray();
            ErrorCode = false;
            ResultTooLow = false;
            ResultTooHigh = false;
            PolarityFailure = false;
            if (failureChar[0].ToString() == "1") ErrorCode = true;
            if (failureChar[1].ToString() == "1") ResultTooLow = true;
            if (failureChar[2].ToString() == "1") ResultTooHigh = true;
            if (failureChar[3].ToString() == "1") PolarityFailure = true;
        }
    }
}
