/*
 * Read-only holders for per-program self-test diagnostics. SelfTestDiagnostics wraps an array of
 * SelfTestProgram records, and each record is built from a name, a timestamp, totals and several
 * counters.
 */
namespace ATLib
{
    public class SelfTestDiagnostics
    {
        public SelfTestProgram[] SelfTestProgram { get; }

        public SelfTestDiagnostics(SelfTestProgram[] selfTestProgram)
        {
            // The caller's array reference is kept, so later changes to that array show through
            // here, and null is accepted.
            SelfTestProgram = selfTestProgram;
        }
    }

    public class SelfTestProgram
    {
        //Program specific data
        public string ProgramName { get; }
        public long TimeStamp { get; }

        //Totals
        public int TotalCount { get; }
        public int FailCount { get; }
        public long LifeTime { get; }

        public int LRC { get; }
        public int TRC { get; }
        public int RPC { get; }
        public int CRCC { get; }
        public int CRCS { get; }
        public int CRCE { get; }

        public int DSPR { get; }

        /// <summary>
        /// Twelve positional parameters, many of them int, set the properties one to one, so
        /// swapping two int arguments compiles without error.
        /// </summary>
        public SelfTestProgram(string programName, long timeStamp, int totalCount, int failCount, long lifeTime, int lRC, int tRC, int rPC, int cRCC, int cRCS, int cRCE, int dSPR)
        {
            ProgramName = programName;
            TimeStamp = timeStamp;
            TotalCount = totalCount;
            FailCount = failCount;
            LifeTime = lifeTime;
            LRC = lRC;
            TRC = tRC;
            RPC = rPC;
            CRCC = cRCC;
            CRCS = cRCS;
            CRCE = cRCE;
            DSPR = dSPR;
        }
    }
}
