/*
 * Decodes a hexadecimal error string from the instrument into fault flags and an interrupt cause.
 * The constructor reads each of the first four characters as one hex digit, turns it into a
 * four-character binary string and sets flags from chosen bits, while the first character instead
 * selects the Interrupt value. Characters after the fourth are ignored.
 */
using System;

namespace ATLib
{
    public readonly struct ErrorCode
    {
        public bool VoltageOverRange { get; }
        public bool CurrentOverRange { get; }
        public bool RampUpProcessAborted { get; }
        public bool DCBiasDitNotRespondToCommand { get; }
        public bool TestSignalCouldNotBeTrimmedToRequiredValue{ get; }
        public bool ErrorOccurredAfterRampDown { get; }
        public bool CurrentLimitFail { get; }
        public bool MeasuredVoltageDidNotGoAwayInTime { get; }
        public bool TestInterrupted { get; }
        public Interrupt Interrupt { get; }

        /// <summary>
        /// A null string throws NullReferenceException, fewer than four characters throws
        /// ArgumentOutOfRangeException, and a non-hex digit throws FormatException.
        /// </summary>
        public ErrorCode(string errorCode)
        {

            // Every property gets a default first because the bit checks below set only some of
            // them, and a struct constructor must assign all of them.
            VoltageOverRange = false;
            CurrentOverRange = false;
            RampUpProcessAborted = false;
            DCBiasDitNotRespondToCommand = false;
            TestSignalCouldNotBeTrimmedToRequiredValue = false;
            ErrorOccurredAfterRampDown = false;
            CurrentLimitFail = false;
            MeasuredVoltageDidNotGoAwayInTime = false;
            TestInterrupted = false;
            Interrupt = Interrupt.NoInterrupt;

            // After PadLeft, index 0 is the bit worth 8 and index 3 is the bit worth 1, so the
            // digit '5' gives "0101" and sets VoltageOverRange and RampUpProcessAborted.
            var cd12 = Convert.ToString(Convert.ToInt32(errorCode.Substring(3, 1), 16), 2).PadLeft(4, '0').ToCharArray();
            if (cd12[3].ToString() == "1")
            {
                VoltageOverRange = true;
            }
            if (cd12[2].ToString() == "1")
            {
                CurrentOverRange = true;
            }
            if (cd12[1].ToString() == "1")
            {
                RampUpProcessAborted = true;
            }
            if (cd12[0].ToString() == "1")
            {
                DCBiasDitNotRespondToCommand = true;
            }

            // Only the bits worth 2 and 4 are read from this digit.
            var cd34 = Convert.ToString(Convert.ToInt32(errorCode.Substring(2, 1), 16), 2).PadLeft(4, '0').ToCharArray();
            if (cd34[2].ToString() == "1")
            {
                TestSignalCouldNotBeTrimmedToRequiredValue = true;
            }
            if (cd34[1].ToString() == "1")
            {
                ErrorOccurredAfterRampDown = true;
            }

            var cd56 = Convert.ToString(Convert.ToInt32(errorCode.Substring(1, 1), 16), 2).PadLeft(4, '0').ToCharArray();
            if (cd56[3].ToString() == "1")
            {
                CurrentLimitFail = true;
            }
            if (cd56[2].ToString() == "1")
            {
                MeasuredVoltageDidNotGoAwayInTime = true;
            }
            if (cd56[1].ToString() == "1")
            {
                TestInterrupted = true;
            }

            // Codes 1 to 9 map onto Interrupt in declared order, so '3' gives HipotTrip; 0 and A
            // to F leave NoInterrupt.
            int interruptCode = Convert.ToInt32(errorCode.Substring(0, 1), 16);
            if (interruptCode > 0 && interruptCode < 10)
            {
                Interrupt = (Interrupt)interruptCode;
            }
        }
    }
}
