// Example: reads a unit's identity, loads a test program and runs it.
// Usage: Example CONNECTION PROGRAM, where CONNECTION is an IP address or a COM port name.
using System;
using System.Threading;
using ATLib;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 0 when every step succeeds and 1 at the first failed step; args[0] names the
        /// connection and args[1] the program to load.
        /// </summary>
        public static int Main(string[] args)
        {
            // The using block disposes the unit on every exit, including the early returns through
            // Fail.
            using (var unit = new ATCommunication(args[0]))
            {
                Response<string> serialNumber = unit.GetUnitSN();
                // Each response's Status is checked before its Data is used, and a false Status
                // ends the run with that response's message.
                if (!serialNumber.Status) return Fail(serialNumber);
                Response<string> firmware = unit.GetUnitFW();
                if (!firmware.Status) return Fail(firmware);
                Console.WriteLine("Unit {0}, firmware {1}", serialNumber.Data, firmware.Data);

                Response load = unit.ApiLoadProgram(args[1]);
                if (!load.Status) return Fail(load);
                // Passing CancellationToken.None means this run cannot be cancelled from here.
                Response<TestResultSet> run = unit.RunProgram(CancellationToken.None);
                if (!run.Status) return Fail(run);
                Console.WriteLine(run.Data.ProgramName);
                foreach (TestResult result in run.Data.Results)
                {
                    // The last column prints "pass" or "fail" from the result's FailureCause.Pass
                    // flag.
                    Console.WriteLine("{0} {1} {2} {3}", result.TestNumber, result.TestType, result.Result, result.FailureCause.Pass ? "pass" : "fail");
                }
                Console.WriteLine("{0} in {1} s", run.Data.OverallResult, run.Data.Duration.TotalSeconds);
                return 0;
            }
        }

        /// <summary>
        /// Prints the failed response's message and gives the exit code 1 that Main returns.
        /// </summary>
        static int Fail(Response response)
        {
            Console.WriteLine(response.Message);
            return 1;
        }
    }
}
