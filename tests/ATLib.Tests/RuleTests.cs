/*
 * Table-driven checks that ErrorCode reads a four-digit hex code, and FailureCause a one-digit
 * one, into named flags; each row writes its expected flags as a string of 0s and 1s in the order
 * the comment above the test lists.
 */
using System;
using Xunit;

namespace ATLib.Tests
{
    public class RuleTests
    {
        // flags: VoltageOverRange, CurrentOverRange, RampUpProcessAborted, DCBiasDitNotRespondToCommand,
        // TestSignalCouldNotBeTrimmedToRequiredValue, ErrorOccurredAfterRampDown, CurrentLimitFail,
        // MeasuredVoltageDidNotGoAwayInTime, TestInterrupted
        [Theory]
        [InlineData("0000", "000000000", Interrupt.NoInterrupt)]
        [InlineData("0005", "101000000", Interrupt.NoInterrupt)]
        [InlineData("000A", "010100000", Interrupt.NoInterrupt)]
        [InlineData("0020", "000010000", Interrupt.NoInterrupt)]
        [InlineData("0040", "000001000", Interrupt.NoInterrupt)]
        [InlineData("0500", "000000101", Interrupt.NoInterrupt)]
        [InlineData("0200", "000000010", Interrupt.NoInterrupt)]
        [InlineData("3000", "000000000", Interrupt.HipotTrip)]
        [InlineData("9000", "000000000", Interrupt.UnitReboot)]
        [InlineData("A000", "000000000", Interrupt.NoInterrupt)]
        public void ErrorCodeReadsEachHexDigit(string hex, string flags, Interrupt interrupt)
        {
            // Rows trace the bits: "0005" sets 1 and 4, read as VoltageOverRange and
            // RampUpProcessAborted; "000A" sets 2 and 8, read as CurrentOverRange and
            // DCBiasDitNotRespondToCommand; "0500" gives CurrentLimitFail and TestInterrupted.
            var code = new ErrorCode(hex);
            bool[] read = { code.VoltageOverRange, code.CurrentOverRange, code.RampUpProcessAborted, code.DCBiasDitNotRespondToCommand,
                code.TestSignalCouldNotBeTrimmedToRequiredValue, code.ErrorOccurredAfterRampDown, code.CurrentLimitFail,
                code.MeasuredVoltageDidNotGoAwayInTime, code.TestInterrupted };
            Assert.Equal(flags, string.Concat(Array.ConvertAll(read, f => f ? "1" : "0")));
            // The top digit alone picks the Interrupt and leaves every flag clear: 3 and 9 name
            // interrupts, while A is expected to give NoInterrupt.
            Assert.Equal(interrupt, code.Interrupt);
        }

        // flags: ErrorCode, ResultTooLow, ResultTooHigh, PolarityFailure
        [Theory]
        [InlineData("0", "0000")]
        [InlineData("8", "1000")]
        [InlineData("5", "0101")]
        [InlineData("2", "0010")]
        public void FailureCauseReadsEachFlag(string hex, string flags)
        {
            // For "5" the bits 4 and 1 are expected as ResultTooLow and PolarityFailure.
            var cause = new FailureCause(hex);
            bool[] read = { cause.ErrorCode, cause.ResultTooLow, cause.ResultTooHigh, cause.PolarityFailure };
            Assert.Equal(flags, string.Concat(Array.ConvertAll(read, f => f ? "1" : "0")));
            // Pass is expected exactly when no flag is set.
            Assert.Equal(flags == "0000", cause.Pass);
        }
    }
}
