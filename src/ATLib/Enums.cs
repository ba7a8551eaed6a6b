/*
 * Enumerations shared across the library for test outcomes, connection mode, polarity, measurement
 * type and the interrupt cause decoded from an instrument error code.
 */
namespace ATLib
{
    public enum OverallResult
    {
        PASSED,
        FAILED,
        ABORTED,
        RETRIED
    }

    public enum Mode
    {
        /// <summary>
        /// Explicit values: RS232 is 0, so a default Mode is RS232.
        /// </summary>
        TCP = 1,
        RS232 = 0
    }

    public enum Polarity
    {
        Positive,
        Negative,
        DontCare
    }

    public enum MeasurementType
    {
        ACMeasurement,
        DCMeasurement,
        NoMeasurementType
    }

    public enum Interrupt
    {
        NoInterrupt,
        SafetyInterlock,
        ExcessivePower,
        HipotTrip,
        UserStop,
        Overvoltage,
        ClassDOverload,
        Overtemperature,
        AuxiliaryFault,
        UnitReboot
    }
}
