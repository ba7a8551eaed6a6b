/*
 * Decodes a hexadecimal failure code from a test-result line into four flags. Pass is true only
 * when none of the flags is set.
 */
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
            // Bits are read most significant first: "5" becomes "0101", setting ResultTooLow and
            // PolarityFailure. Above F the binary has more than four digits and only the first
            // four are read, so "10" sets only ErrorCode.
            char[] failureChar = Convert.ToString(Convert.ToInt32(FailureHex, 16), 2).PadLeft(4, '0').ToCharArray();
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
