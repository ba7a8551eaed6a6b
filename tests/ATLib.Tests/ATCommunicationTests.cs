using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ATDevice;
using Xunit;

namespace ATLib.Tests
{
    public class ATCommunicationTests : IClassFixture<UnitFixture>
    {
        readonly UnitFixture _unit;
        /// <summary>
        /// Created in the cancelled state, so every Async call given it sees cancellation from its
        /// start.
        /// </summary>
        static readonly CancellationToken Cancelled = new CancellationToken(true);

        public ATCommunicationTests(UnitFixture unit)
        {
            _unit = unit;
        }

        /// <summary>
        /// Host strings here and device paths in the RS232 test go to the same constructor.
        /// </summary>
        static ATCommunication Connect() => new ATCommunication("127.0.0.1");

        [Fact]
        public void ReadsIdentityCalibrationAndInterlock()
        {
            using (var at = Connect())
            {
                Assert.Equal("AT012345", at.GetUnitSN().Data);
                Assert.Equal("1.04", at.GetUnitFW().Data);
                Assert.Equal(4, at.GetUnitHWVersion().Data);
                Assert.Equal(new DateTime(2026, 3, 15), at.GetCalibrationDate().Data);
                Response<bool> interlock = at.IsInterlockClosed();
                Assert.True(interlock.Status);
                Assert.True(interlock.Data);
            }
        }

        [Fact]
        public void SetsServerCommsCheckedByReadBack()
        {
            using (var at = Connect())
            {
                Response<Mode> mode = at.SetMode(Mode.RS232);
                Assert.True(mode.Status, mode.Message);
                Assert.Equal(Mode.RS232, mode.Data);
                Response<string> address = at.SetServerAddress("10.0.0.9");
                Assert.True(address.Status, address.Message);
                Assert.Equal("10.0.0.9", address.Data);
            }
        }

        [Fact]
        public void UpdatesBatchOperatorAndSerialNumber()
        {
            using (var at = Connect())
            {
                Assert.True(at.SetBatch("B42").Status);
                Assert.True(at.SetOperator("Ann").Status);
                Assert.True(at.SetSerialNumber("SN7").Status);
            }
            // Checked after the connection is disposed; Received spins for up to 2 s until the
            // line shows up in the log.
            Assert.True(_unit.Received(":GUI:BATCH:UPDATE B42"));
            Assert.True(_unit.Received(":GUI:OPER:UPDATE Ann"));
            Assert.True(_unit.Received(":GUI:SER:UPDATE SN7"));
        }

        [Fact]
        public void LoadsProgramsAndReportsAMissingOne()
        {
            using (var at = Connect())
            {
                Assert.True(at.LoadProgram("TX1").Status);
                Assert.True(_unit.Received("S_REQ_LOAD_PROG_A, TX1"));
                Response load = at.ApiLoadProgram("TX1");
                Assert.True(load.Status, load.Message);
                Response missing = at.ApiLoadProgram("NONE");
                Assert.False(missing.Status);
                Assert.Equal("Error. No Program Found!", missing.Message);
            }
        }

        [Fact]
        public async Task RunsTheLoadedProgramAndAbortsByTheToken()
        {
            using (var at = Connect())
            {
                Assert.True(at.ApiLoadProgram("TX1").Status);
                Response<TestResultSet> run = at.RunProgram(CancellationToken.None);
                Assert.True(run.Status, run.Message);
                TestResultSet set = run.Data;
                Assert.Equal("TX1 mains transformer", set.ProgramName);
                Assert.Equal(new[] { 0, 1 }, Array.ConvertAll(set.Results, r => r.TestNumber));
                TestResult resistance = set.Results[0], turns = set.Results[1];
                Assert.Equal("R", resistance.TestType);
                Assert.Equal(MeasurementType.DCMeasurement, resistance.MeasurementType);
                Assert.True(resistance.FailureCause.Pass);
                Assert.Equal(12.5, resistance.Result);
                Assert.Equal(Polarity.Positive, resistance.Polarity);
                Assert.Equal(MeasurementType.ACMeasurement, turns.MeasurementType);
                // Flags are decoded by the rules RuleTests pins down.
                Assert.True(turns.FailureCause.ErrorCode && turns.FailureCause.ResultTooLow);
                Assert.True(turns.ErrorCode.CurrentOverRange);
                Assert.Equal(0.0021, turns.Result);
                Assert.Equal(Polarity.Negative, turns.Polarity);
                Assert.Equal(OverallResult.FAILED, set.OverallResult);
                Assert.Equal(TimeSpan.FromSeconds(1.5), set.Duration);
                Assert.Equal(1, set.RetryCount);

                Response<TestResultSet> aborted = await at.RunProgramAsync(Cancelled);
                Assert.False(aborted.Status);
                Assert.Equal("Aborted", aborted.Message);
                Assert.Equal(OverallResult.ABORTED, aborted.Data.OverallResult);
            }
        }

        [Fact]
        public void DownloadsAProgramFile()
        {
            string file = Path.GetTempFileName();
            // Three lines, so the first, a middle and the last line each get their own flag.
            File.WriteAllText(file, "PROG T2\nSTEP 1\nEND\n");
            using (var at = Connect())
            {
                Response download = at.DownloadProgram(file);
                Assert.True(download.Status, download.Message);
            }
            Assert.True(_unit.Received("API_PROG_A,1,PROG T2"));
            Assert.True(_unit.Received("API_PROG_A,0,STEP 1"));
            Assert.True(_unit.Received("API_PROG_A,2,END"));

            // The silent listener accepts but never answers, so the 15 s bound turns a hang into a
            // failure, and the download must end with Status false.
            using (var at = new ATCommunication(UnitFixture.Silent))
            {
                Task<Response> unanswered = Task.Run(() => at.DownloadProgram(file));
                Assert.True(unanswered.Wait(15000), "no answer to the last line kept the download waiting");
                Assert.False(unanswered.Result.Status);
            }
            File.Delete(file);
        }

        [Fact]
        public async Task RunsTheSelfTestAndAbortsByTheToken()
        {
            using (var at = Connect())
            {
                Response<SelfTestResultSet> selfTest = at.RunSelfTest(CancellationToken.None);
                Assert.True(selfTest.Status, selfTest.Message);
                Assert.Equal("Self-test pass.", selfTest.Message);
                SelfTestUnitInformation info = selfTest.Data.SelfTestUnitInformation;
                Assert.Equal("AT012345", info.SerialNumber);
                Assert.Equal(-1, info.TrialDays);
                Assert.Equal(4, info.HardwareRevision);
                Assert.Equal(Mode.TCP, info.ServerComms);
                Assert.Equal(240, info.TestsRun);
                SelfTestProgram[] programs = info.SelfTestDiagnostics.SelfTestProgram;
                Assert.Equal(new[] { "TX1", "TX2" }, Array.ConvertAll(programs, p => p.ProgramName));
                Assert.Equal(6, programs[0].DSPR);
                SelfTestTestAvailabilityTest[] availability = info.SelfTestTestAvailability.SelfTestTestAvailabilityTest;
                Assert.Equal(new[] { true, false }, Array.ConvertAll(availability, a => a.Unlocked));
                SelfTestResult[] results = selfTest.Data.SelfTestResult;
                Assert.Equal(new[] { 1, 2 }, Array.ConvertAll(results, r => r.TestNumber));
                Assert.Equal("Source current", results[1].Title);
                Assert.Equal(50, results[1].Frequency);
                Assert.True(results[1].Pass);

                // Clears earlier lines so that the API_ABORT_A checked below comes from this
                // aborted run.
                _unit.Forget();
                Response<SelfTestResultSet> aborted = await at.RunSelfTestAsync(Cancelled);
                Assert.False(aborted.Status);
                Assert.Equal("Aborted", aborted.Message);
                Assert.True(_unit.Received("API_ABORT_A"));
                // Listen serves one client at a time, so this second connection is answered only
                // once the stream of the first ends; the test thus expects the abort to have
                // closed it.
                Task<Response<string>> next = Task.Run(() => { using (var other = Connect()) return other.GetUnitSN(); });
                Assert.True(next.Wait(5000), "the aborted self-test kept the link open");
                Assert.True(next.Result.Status, next.Result.Message);
            }
        }

        [Fact]
        public async Task CompensatesAndAbortsByTheToken()
        {
            // The fixture is shared by the class, so lines logged by earlier tests are cleared
            // first.
            _unit.Forget();
            using (var at = Connect())
            {
                // Each compensation gets the busy lines and then the reply unit.txt holds under
                // the command name, and the load reply is expected to be read as a failure.
                Assert.Equal("Short-circuit compensation successful.", at.ExecuteSCCompensation(CancellationToken.None).Message);
                Assert.Equal("Open-circuit compensation successful.", at.ExecuteOCCompensation(CancellationToken.None).Message);
                Response load = at.ExecuteLCCompensation(CancellationToken.None);
                Assert.False(load.Status);
                Assert.Equal("Load compensation failed.", load.Message);
                Assert.True(_unit.Received("API_SCOMP_A") && _unit.Received("API_OCOMP_A") && _unit.Received("API_LCOMP_A"));
                foreach (Func<CancellationToken, Task<Response>> compensation in new Func<CancellationToken, Task<Response>>[] { at.ExecuteSCCompensationAsync, at.ExecuteOCCompensationAsync, at.ExecuteLCCompensationAsync })
                {
                    // Cleared before each call so that every abort must send its own API_ABORT_A.
                    _unit.Forget();
                    Assert.Equal("Aborted", (await compensation(Cancelled)).Message);
                    Assert.True(_unit.Received("API_ABORT_A"));
                }
            }
        }

        [Fact]
        public void ReadsTheSerialNumberOverRS232()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string port = Path.Combine(folder, "COM7");
            // socat links two raw pseudo-terminals with echo off, one at COM7 for ATCommunication
            // and one at COM7-unit for the unit.
            using (Process socat = Process.Start("socat", $"pty,link={port},raw,echo=0 pty,link={port}-unit,raw,echo=0"))
            {
                // The links appear only once socat is running, so the test waits up to 5 s for
                // both.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(port) && File.Exists(port + "-unit"), 5000));
                // A separate Unit with a null log serves the serial end, so Received cannot check
                // lines here.
                var unit = new Unit(UnitFixture.Folder, TextWriter.Null);
                Task.Run(() => unit.Serve(port + "-unit"));
                using (var at = new ATCommunication(port))
                {
                    Response<string> serialNumber = at.GetUnitSN();
                    Assert.True(serialNumber.Status, serialNumber.Message);
                    Assert.Equal("AT012345", serialNumber.Data);
                }
                // socat is killed before the folder holding its links is deleted.
                socat.Kill();
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ReportsAnUnreachableUnit()
        {
            // The fixture listens on no port at this address, so the connection is expected to be
            // refused and the error text to follow the fixed prefix.
            using (var at = new ATCommunication("127.0.0.2"))
            {
                Response<string> serialNumber = at.GetUnitSN();
                Assert.False(serialNumber.Status);
                Assert.StartsWith("Failed getting serial number. Error: ", serialNumber.Message);
                Assert.Contains("refused", serialNumber.Message);
            }

            using (var at = new ATCommunication(UnitFixture.Silent))
            {
                // The silent listener accepts and stays quiet; within 15 s the call must give up
                // with Status false.
                Task<Response<string>> unanswered = Task.Run(() => at.GetUnitSN());
                Assert.True(unanswered.Wait(15000), "a unit that never answers kept the call waiting");
                Assert.False(unanswered.Result.Status);
            }
        }
    }
}
