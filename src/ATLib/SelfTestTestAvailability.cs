namespace ATLib
{
    /// <summary>
    /// Stores the array as passed, with no null or duplicate check.
    /// </summary>
    public class SelfTestTestAvailability
    {
        public SelfTestTestAvailabilityTest[] SelfTestTestAvailabilityTest { get; }

        public SelfTestTestAvailability(SelfTestTestAvailabilityTest[] selfTestTestAvailabilityTest)
        {
            SelfTestTestAvailabilityTest = selfTestTestAvailabilityTest;
        }
    }

    /// <summary>
    /// One option named by Mnemonic; nothing here keeps mnemonics unique.
    /// </summary>
    public class SelfTestTestAvailabilityTest
    {
        public string Mnemonic { get; }

        //Boolean status for if this option is unlocked or not on your test unit
        public bool Unlocked { get; }

        public SelfTestTestAvailabilityTest(string mnemonic, bool unlocked)
        {
            Mnemonic = mnemonic;
            Unlocked = unlocked;
        }
    }
}
