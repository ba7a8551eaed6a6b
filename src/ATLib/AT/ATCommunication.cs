/*
 * Drives a test station over a line-based text link. Each command method opens the shared
 * ICommunication, writes one or more command lines, reads the replies it needs and closes the
 * link. The outcome goes into a Response whose flag and message report success, and exceptions are
 * caught and turned into failed Responses. Long operations (program run, self-test, compensations)
 * read until the station stops reporting busy, and send API_ABORT_A when the CancellationToken
 * fires. Their Async forms run the same method on the thread pool. Private helpers turn the
 * collected reply text or XML into result objects. Nothing here serializes calls, so overlapping
 * calls on one instance would open, write to and close the same link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace ATLib
{
    public class ATCommunication : IDisposable
    {

        /// <summary>
        /// The single link used by every method. It is chosen in the constructor and released only
        /// through Dispose.
        /// </summary>
        readonly ICommunication _comms;

        /// <summary>
        /// Any connection string containing "COM" anywhere (ordinal, case-sensitive) gets an
        /// RS232Comm, and every other string gets an IPComm. The whole string is passed on
        /// unchanged, so "COM3" selects RS232Comm with "COM3". A null string throws here, because
        /// the constructor has no catch.
        /// </summary>
        public ATCommunication(string ConnectionType)
        {
            if (ConnectionType.Contains("COM")) _comms = new RS232Comm(ConnectionType);
            else _comms = new IPComm(ConnectionType);
        }

        #region Communications
        /// <summary>
        /// Writes the new mode as its integer value, then reads it back with the query. The parsed
        /// reply is returned whether or not it matches, so callers see the mode the station
        /// reports.
        /// </summary>
        public Response<Mode> SetMode(Mode mode)
        {
            try
            {
                _comms.Open();

                // No reply is read after the set command. The single line read below is taken as
                // the answer to the query that follows it.
                _comms.WriteLine(":SRVR:COM:MODE " + (int)mode);
                _comms.WriteLine(":SRVR:COM:MODE?");
                string resp = _comms.ReadLine();
                int getMode = Int32.Parse(resp);

                _comms.Close();
                // The check compares text, not numbers: mode value 1 needs the reply "1" exactly.
                // Int32.Parse accepts surrounding spaces, so " 1" parses but still reports
                // failure, and a non-numeric reply throws into the catch.
                if (resp == Convert.ToString((int)mode))
                {
                    return new Response<Mode>(true, "Mode changed successfully.", (Mode)getMode);
                }
                else
                {
                    return new Response<Mode>(false, "Mode change failed.", (Mode)getMode);
                }
            }
            catch (Exception e)
            {
                _comms.Close();
                // On an exception the requested mode is returned, not a value read from the
                // station.
                return new Response<Mode>(false, "Mode change failed. Error: " + e.Message, mode);
            }
        }

        /// <summary>
        /// Uses the same write-then-query check as SetMode. The echoed address must equal the
        /// requested string exactly, including case and spacing. The catch returns an empty string.
        /// </summary>
        public Response<string> SetServerAddress(string address)
        {
            try
            {
                _comms.Open();

                _comms.WriteLine(":SRVR:COM:ADDR " + address);
                _comms.WriteLine(":SRVR:COM:ADDR?");
                string getAddress = _comms.ReadLine();

                _comms.Close();
                if (getAddress == address)
                {
                    return new Response<string>(true, "Server address changed successfully.", getAddress);
                }
                else
                {
                    return new Response<string>(false, "Server address change failed.", getAddress);
                }
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response<string>(false, "Server address change failed. Error: " + e.Message, "");
            }
        }
        #endregion

        #region Doing Tests
        /// <summary>
        /// Only writes the load request and reads nothing back. Success here means the line was
        /// written without an exception, not that the station found the program.
        /// </summary>
        public Response LoadProgram(string programName)
        {
            try
            {
                _comms.Open();
                _comms.WriteLine("S_REQ_LOAD_PROG_A, " + programName);
                _comms.Close();
                return new Response(true, "Program loaded successfully.");
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response(false, "Failed loading program. Error: " + e.Message);
            }
        }

        /// <summary>
        /// Waits for one reply line. Of the possible replies, only the exact text A_NO_PROG_A
        /// counts as failure; any other text, busy markers included, is reported as a successful
        /// load.
        /// </summary>
        public Response ApiLoadProgram(string programName)
        {
            try
            {
                _comms.Open();
                _comms.WriteLine("API_S_REQ_LOAD_PROG_A, " + programName);
                string data = _comms.ReadLine();
                _comms.Close();

                if (data == "A_NO_PROG_A") return new Response(false, "Error. No Program Found!");
                else return new Response(true, "Program Load Successful");
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response(false, "Failed loading program. Error: " + e.Message);
            }
        }

        /// <summary>
        /// Runs RunProgram on a thread-pool thread. The token is not given to Task.Run; it is
        /// observed only inside RunProgram.
        /// </summary>
        public async Task<Response<TestResultSet>> RunProgramAsync(CancellationToken token)
        {
            return await Task.Run(() => RunProgram(token));
        }

        /// <summary>
        /// Starts the loaded program and collects every non-busy reply line until a line whose
        /// second comma field is "2" arrives. It then sorts the collected lines by record type:
        /// A_RES_E,1 for the title, A_RES_E,0 for each test and A_RES_E,2 for the overall result.
        /// Cancellation only sends an abort, so the loop still waits for the station's terminating
        /// line.
        /// </summary>
        public Response<TestResultSet> RunProgram(CancellationToken token)
        {
            List<TestResult> testResults = new List<TestResult>();
            TestResultSet testResultSet = null;

            try
            {
                _comms.Open();
                _comms.WriteLine("API_RUN_A");
                StringBuilder datastr = new StringBuilder();
                bool abortSent = false;

                bool notFinished = true;
                while (notFinished)
                {
                    // The loop has no time limit of its own. It ends only on a terminating line or
                    // when ReadLine throws.
                    string read = _comms.ReadLine();

                    if (read == "A_BUSY_API" || read == "A_BUSY_E")
                    {
                        //If the station is still doing stuff. Keep looping.
                        notFinished = true;
                        // The abort is written at most once, on the first busy line seen after
                        // cancellation. If the station sends no further busy line, no abort is
                        // sent.
                        if (token.IsCancellationRequested && !abortSent)
                        {
                            //Abort Program
                            _comms.WriteLine("API_ABORT_A");
                            abortSent = true;
                        }
                    }
                    else
                    {
                        // Busy markers are dropped from the collected text. Every other line,
                        // including the terminator, is kept for parsing.
                        datastr.AppendLine(read);
                    }

                    // The termination check runs on every line, busy ones included. A read that is
                    // empty or only line breaks leaves no entries, so Last() throws and the run
                    // ends in the catch. For example, "A_RES_E,2,12.5,PASSED,0" has "2" as its
                    // second field and stops the loop, as would any other line with "2" in that
                    // position.
                    string lastLine = read.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Last();
                    string[] lastLineData = lastLine.Split(',');
                    if (lastLineData.Length > 1)
                    {
                        if (lastLineData[1] == "2") notFinished = false;
                    }
                }

                // The link is closed before parsing. A parse error below still reaches the catch,
                // which closes it again.
                _comms.Close();
                string resultString = datastr.ToString();

                //Loop through data and add to respective lists for parsing
                List<string> resultList = resultString.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Lines are classified by substring match, so a record prefix is recognized
                // anywhere in a line. AppendLine adds Environment.NewLine, so splitting on "\n"
                // can leave a trailing "\r" on each entry.
                List<string> valuesList = resultList.Where(x => x.Contains("A_RES_E,1,")).ToList();
                List<string> resList = resultList.Where(x => x.Contains("A_RES_E,0,")).ToList();
                List<string> overallList = resultList.Where(x => x.Contains("A_RES_E,2,")).ToList();

                //Get Title from results string. Basically only title option is necessary to update.
                string title = string.Empty;
                // When several title records arrive the last one wins, and with none the title
                // stays empty. The title is the third field, so "A_RES_E,1,name" gives "name".
                foreach (string s in valuesList)
                {
                    title = s.Split(',')[2];
                }

                //Parse each line
                foreach (string res in resList)
                {
                    // The fields are: [2] the 1-based test number, stored 0-based; [3] name; [4]
                    // measurement code; [5] hex failure flags; [6] error code; [7] result; [8]
                    // polarity. For example, "A_RES_E,0,3,name,A,4,0,1.25,+" gives test 2, AC,
                    // ResultTooLow and 1.25. A line with fewer than nine fields throws into the
                    // catch, which discards all results.
                    string[] split = res.Split(',');

                    int testNumber = int.Parse(split[2]) - 1;
                    string testName = split[3];
                    MeasurementType measurementType = ParseMeasurementType(split[4]);
                    FailureCause failureCause = new FailureCause(split[5]);
                    ErrorCode errorCode = new ErrorCode(split[6]);
                    // Invariant culture keeps "." as the decimal separator whatever the machine's
                    // locale.
                    double result = double.Parse(split[7], CultureInfo.InvariantCulture.NumberFormat);
                    Polarity polarity = ParsePolarity(split[8]);

                    testResults.Add(new TestResult(testNumber, testName, measurementType, failureCause, errorCode, result, polarity));
                }

                //Get Overall Results from string
                TimeSpan duration = new TimeSpan();
                // These defaults stand when no A_RES_E,2 line was received: ABORTED, zero duration
                // and 0 retries.
                OverallResult overallResult = OverallResult.ABORTED;
                int retryCount = 0;

                // Field [2] is the duration in seconds, [3] the verdict and [4] the retry count.
                // With several overall lines, the last one wins.
                foreach (string res in overallList)
                {
                    string[] split = res.Split(',');
                    // The seconds are parsed as float and then converted through decimal, which
                    // rounds to seven significant digits. So "0.1" yields exactly 0.1 s rather
                    // than 0.100000001490116 s.
                    duration = TimeSpan.FromSeconds((double)new decimal(float.Parse(split[2], CultureInfo.InvariantCulture.NumberFormat)));
                    overallResult = ParseOverallResult(split[3]);
                    //retryCount = # of retries the station had done for the same product.
                    retryCount = Convert.ToInt32(split[4]);
                }

                // Results keep the arrival order of the A_RES_E,0 lines; TestNumber is not used to
                // sort them.
                testResultSet = new TestResultSet(title, testResults.ToArray(), overallResult, duration, retryCount);

                // Cancellation is checked after parsing. A token cancelled even after the
                // terminating line arrived still yields success false with "Aborted", with the
                // parsed set attached.
                if (token.IsCancellationRequested)
                {
                    return new Response<TestResultSet>(false, "Aborted", testResultSet);
                }
                else
                {
                    return new Response<TestResultSet>(true, "Data run program successfully.", testResultSet);
                }

            }
            catch (Exception e)
            {
                _comms.Close();
                // Failures carry a null set, so the flag must be checked before the set is used.
                return new Response<TestResultSet>(false, e.Message, null);
            }
        }

        /// <summary>
        /// Only the exact codes "A" and "D" are recognized. Anything else, including lower case or
        /// surrounding spaces, maps to NoMeasurementType.
        /// </summary>
        private MeasurementType ParseMeasurementType(string measurementType)
        {
            switch (measurementType)
            {
                case "A":
                    return MeasurementType.ACMeasurement;
                case "D":
                    return MeasurementType.DCMeasurement;
                default:
                    return MeasurementType.NoMeasurementType;
            }
        }

        /// <summary>
        /// Only the exact texts "+" and "-" are recognized. Any other text, such as "+ " or an
        /// empty field, becomes DontCare.
        /// </summary>
        private Polarity ParsePolarity(string polarity)
        {
            switch (polarity) {
                case "+":
                    return Polarity.Positive;
                case "-":
                    return Polarity.Negative;
                default:
                    return Polarity.DontCare;
            }
        }

        /// <summary>
        /// Upper-casing with the current culture lets "passed" and "Passed" match. Unknown verdicts
        /// become ABORTED, the same value used when no verdict arrives.
        /// </summary>
        private OverallResult ParseOverallResult(string overallResult)
        {
            switch (overallResult.ToUpper())
            {
                case "PASSED":
                    return OverallResult.PASSED;
                case "FAILED":
                    return OverallResult.FAILED;
                case "RETRIED":
                    return OverallResult.RETRIED;
                default:
                    return OverallResult.ABORTED;
            }
        }
        #endregion

        #region Information Gathering
        /// <summary>
        /// Returns the third comma field of the *IDN? reply, trimmed: "a,b, SN1 ,d" gives "SN1". A
        /// reply with fewer than three fields throws into the catch, which returns an empty string.
        /// </summary>
        public Response<string> GetUnitSN()
        {
            try
            {
                _comms.Open();
                _comms.WriteLine("*IDN?");
                string data = _comms.ReadLine().Split(',')[2].Trim();
                _comms.Close();
                return new Response<string>(true, "Serial number received.", data);
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response<string>(false, "Failed getting serial number. Error: " + e.Message, "");
            }
        }

        /// <summary>
        /// Uses the same *IDN? query as GetUnitSN but returns the fourth field, so the reply needs
        /// at least four fields.
        /// </summary>
        public Response<string> GetUnitFW()
        {
            try
            {
                _comms.Open();
                _comms.WriteLine("*IDN?");
                string data = _comms.ReadLine().Split(',')[3].Trim();
                _comms.Close();
                return new Response<string>(true, "Firmware version received.", data);
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response<string>(false, "Failed getting firmware version. Error: " + e.Message, "");
            }
        }

        /// <summary>
        /// Brackets the CPU revision query with :HAL:ALLOW and :HAL:DISALLOW. Once a reply is read,
        /// DISALLOW is written before the reply is converted, so a non-numeric reply still sends it
        /// before throwing. Failure returns 0.
        /// </summary>
        public Response<int> GetUnitHWVersion()
        {
            try
            {
                _comms.Open();
                _comms.WriteLine(":HAL:ALLOW 1337");
                _comms.WriteLine(":HW:CPU:REV?");
                string data = _comms.ReadLine();
                _comms.WriteLine(":HAL:DISALLOW");
                int version = Convert.ToInt32(data);
                _comms.Close();
                return new Response<int>(true, "Hardware version received.", version);
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response<int>(false, "Failed getting hardware version. Error: " + e.Message, 0);
            }
        }

        /// <summary>
        /// Convert.ToDateTime parses with the current culture, so the same reply can give different
        /// dates under different regional settings. Failure returns DateTime.MinValue.
        /// </summary>
        public Response<DateTime> GetCalibrationDate()
        {
            try
            {
                _comms.Open();
                _comms.WriteLine(":CAL:DATE?");
                var data = Convert.ToDateTime(_comms.ReadLine());
                _comms.Close();
                return new Response<DateTime>(true, "Calibration date received.", data);
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response<DateTime>(false, "Failed getting calibration date. Error: " + e.Message, DateTime.MinValue);
            }
        }

        /// <summary>
        /// The :SAFE? reply is inverted: 1 reports the interlock as not closed (false), and any
        /// other integer, such as 0, reports it as closed (true). Failure also returns false, with
        /// the success flag false, so the flag is what tells an error from an open interlock.
        /// </summary>
        public Response<bool> IsInterlockClosed()
        {
            try
            {
                _comms.Open();
                _comms.WriteLine(":HAL:ALLOW 1337");
                _comms.WriteLine(":SAFE?");
                var response = int.Parse(_comms.ReadLine()) == 1;
                // Here the reply is parsed before :HAL:DISALLOW is written, so a non-numeric reply
                // reaches the catch without DISALLOW being sent.
                _comms.WriteLine(":HAL:DISALLOW");
                _comms.Close();

                var interlockStatus = !response;
                return new Response<bool>(true, "Safety status received.", interlockStatus);
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response<bool>(false, "Failed getting safety status. Error: " + e.Message, false);
            }
        }
        #endregion

        #region Update
        /// <summary>
        /// A write-only update: no reply is read, so success only means the line was written. The
        /// returned value is the input echoed back, and the text is appended to the command as is.
        /// </summary>
        public Response<string> SetBatch(string batch)
        {
            try
            {
                _comms.Open();
                _comms.WriteLine(":GUI:BATCH:UPDATE " + batch);
                _comms.Close();
                return new Response<string>(true, "Set batch successful.", batch);
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response<string>(false, "Failed setting batch. Error: " + e.Message, "");
            }
        }

        /// <summary>
        /// Follows the same write-only pattern as SetBatch, using :GUI:OPER:UPDATE.
        /// </summary>
        public Response<string> SetOperator(string oper)
        {
            try
            {
                _comms.Open();
                _comms.WriteLine(":GUI:OPER:UPDATE " + oper);
                _comms.Close();
                return new Response<string>(true, "Set operator successful.", oper);
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response<string>(false, "Failed setting operator. Error: " + e.Message, "");
            }
        }

        /// <summary>
        /// Follows the same write-only pattern as SetBatch, using :GUI:SER:UPDATE.
        /// </summary>
        public Response<string> SetSerialNumber(string SerialNumber)
        {
            try
            {
                _comms.Open();
                _comms.WriteLine(":GUI:SER:UPDATE " + SerialNumber);
                _comms.Close();
                return new Response<string>(true, "Set serial number successful.", SerialNumber);
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response<string>(false, "Failed setting serial number. Error: " + e.Message, "");
            }
        }

        /// <summary>
        /// Sends a program file line by line as API_PROG_A,flag,text records: flag 1 for the first
        /// line, 2 for the last line sent and 0 in between. Only the flag-2 record waits for an
        /// answer. Success needs a captured reply exactly equal to A_ACK_PROG_E.
        /// </summary>
        public Response DownloadProgram(string FilePath)
        {
            try
            {
                _comms.Open();
                List<string> commands = new List<string>();
                // Splitting keeps empty entries and the loop stops one short of the end, so only
                // lines followed by a newline are sent. With a "\r\n" newline, "a\r\nb\r\nc\r\n"
                // sends "API_PROG_A,1,a", "API_PROG_A,0,b" and "API_PROG_A,2,c". A one-line file
                // gives a single flag-1 record and no flag-2 record, so no acknowledgement is
                // awaited and the call fails.
                string[] lines = File.ReadAllText(FilePath).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

                for (int i = 0; i < lines.Length - 1; i++)
                {
                    if (i == 0) commands.Add(string.Format("API_PROG_A,{0},{1}", 1, lines[i]));
                    else if (i + 1 == lines.Length - 1) commands.Add(string.Format("API_PROG_A,{0},{1}", 2, lines[i]));
                    else commands.Add(string.Format("API_PROG_A,{0},{1}", 0, lines[i]));
                }

                string response = "";

                foreach (string s in commands)
                {
                    try
                    {
                        try
                        {
                            // A write failure stops sending, and the call then returns on whatever
                            // reply was captured so far.
                            _comms.WriteLine(s);
                        }
                        catch (Exception)
                        {
                            //Port has gone unavailable break and return current state
                            break;
                        }

                        //Wait for the acknowledgement until the unit has been silent for 5 seconds
                        Stopwatch silence = Stopwatch.StartNew();
                        // The first two conditions skip records flagged 1 or 0, so only the flag-2
                        // record waits. The wait ends after five seconds with no incoming line,
                        // each received line restarting the timer. Replies to earlier records are
                        // read and passed over here.
                        while (!s.Contains("API_PROG_A,1,") && !s.Contains("API_PROG_A,0,") && silence.Elapsed < TimeSpan.FromSeconds(5))
                        {
                            // Available() is polled with 10 ms sleeps, so ReadLine is only called
                            // when data is waiting.
                            if (_comms.Available() > 0)
                            {
                                string data = _comms.ReadLine();
                                silence.Restart();

                                // Busy markers are skipped, and a line is captured when it
                                // contains A_ACK_PROG_E. The final check uses equality, so a
                                // captured line with any extra text still fails.
                                if (s.Contains("API_PROG_A,2") && !data.Contains("A_BUSY_E") && !data.Contains("A_BUSY_API") && data.Contains("A_ACK_PROG_E"))
                                {
                                    response = data;
                                    // This break leaves only the wait. The flag-2 record is the
                                    // last command, so sending is over anyway.
                                    break;
                                }
                            }
                            else Thread.Sleep(10);
                        }
                    }
                    catch
                    {
                        // A read error also ends the sending loop rather than the call; the result
                        // then depends on the reply captured so far.
                        break;
                    }
                }
                _comms.Close();

                if (response == "A_ACK_PROG_E") return new Response(true, "Programs downloaded successfully.");
                else return new Response(false, "Failed downloading programs.");
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response(false, "Failed downloading programs. Error: " + e.Message);
            }
        }
        #endregion

        #region Self Tests
        /// <summary>
        /// A thread-pool wrapper around RunSelfTest. The token is not given to Task.Run.
        /// </summary>
        public async Task<Response<SelfTestResultSet>> RunSelfTestAsync(CancellationToken token)
        {
            return await Task.Run(() => RunSelfTest(token));
        }

        /// <summary>
        /// Starts the standard self-test and polls its status until the station reports "0". It
        /// then requests the XML report, reads it up to the closing tag, loads it and maps it with
        /// SelfTestResults. The success flag means the self-test finished and its report was
        /// parsed, not that it passed; the pass or fail outcome is in the message.
        /// </summary>
        public Response<SelfTestResultSet> RunSelfTest(CancellationToken token)
        {
            try
            {
                _comms.Open();
                string data = string.Empty;
                _comms.WriteLine(":SLF:TST:STD");
                // The one-second sleep follows each status read, so even an immediate "0" costs a
                // second. Any reply other than exactly "0" keeps polling, with no limit on
                // attempts.
                while (data != "0")
                {
                    _comms.WriteLine(":SLF:TST:STAT");
                    data = _comms.ReadLine();
                    Thread.Sleep(1000);
                    // On cancellation the abort is sent and "0" is forced to leave the loop. The
                    // method then returns "Aborted" with no result set.
                    if (token.IsCancellationRequested)
                    {
                        _comms.WriteLine("API_ABORT_A");
                        data = "0";
                    }
                }

                if (token.IsCancellationRequested)
                {
                    _comms.Close();
                    return new Response<SelfTestResultSet>(false, "Aborted", null);
                }
                else
                {
                    string result = string.Empty;
                    string line = string.Empty;
                    StringBuilder builder = new StringBuilder();
                    _comms.WriteLine(":SLF:TST:XML");

                    // The closing tag must arrive alone on a line with no surrounding spaces, or
                    // reading continues. A cancel during the report sends the abort and stops
                    // reading, leaving a partial document to be loaded.
                    while (line != "</selftest>")
                    {
                        line = _comms.ReadLine();
                        builder.AppendLine(line);
                        // Only the tags are removed from the raw line. The comparison below
                        // therefore matches only when the line holds nothing but the tags and the
                        // value.
                        if (line.Contains("<overallpass>")) result = line.Replace("<overallpass>", "").Replace("</overallpass>", "");
                        if (token.IsCancellationRequested)
                        {
                            _comms.WriteLine("API_ABORT_A");
                            line = "</selftest>";
                        }
                    }
                    _comms.Close();

                    string selftestXML = builder.ToString();
                    var xmlDocument = new XmlDocument();
                    // A null resolver keeps LoadXml from fetching any external DTD or entity the
                    // report refers to.
                    xmlDocument.XmlResolver = null;
                    xmlDocument.LoadXml(selftestXML);
                    SelfTestResultSet selfTestResultSet = SelfTestResults(xmlDocument);
                    string message = string.Empty;
                    // A case-insensitive match on the overallpass text. SelfTestResults evaluates
                    // the same element separately, with a case-sensitive "Pass" check.
                    if (string.Equals(result, "PASS", StringComparison.OrdinalIgnoreCase))
                    {
                        message = "Self-test pass.";
                    }
                    else
                    {
                        message = "Self-test fail.";
                    }

                    // A cancel that arrives while or after the report was read still returns
                    // "Aborted", but with the parsed set.
                    if (token.IsCancellationRequested)
                    {
                        return new Response<SelfTestResultSet>(false, "Aborted", selfTestResultSet);
                    }
                    else
                    {
                        return new Response<SelfTestResultSet>(true, message, selfTestResultSet);
                    }
                }
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response<SelfTestResultSet>(false, "Self-test failed. Error: " + e.Message, null);
            }
        }

        /// <summary>
        /// Maps the self-test report onto the result objects. Each single-valued field comes from
        /// the first element with that tag name anywhere in the document. An empty element keeps
        /// the default: -1 for numbers, empty strings, default DateTime, Mode.RS232 and false. A
        /// missing tag makes nodeList[0] null and throws NullReferenceException, which RunSelfTest
        /// turns into a failed Response.
        /// </summary>
        private SelfTestResultSet SelfTestResults(XmlDocument xmlDocument)
        {
            string serialNumber = String.Empty;
            string firmwareVersion = String.Empty;
            string keyCode = String.Empty;
            string trialCode = String.Empty;
            int trialDays = -1;
            DateTime calibrationDate = new DateTime();
            int hardwareVersion = -1;
            string buildRevision = String.Empty;
            int cpld1 = -1;
            int cpld2 = -1;
            int cpld3 = -1;
            int cpld4 = -1;
            Mode mode = Mode.RS232;
            int partsTested = -1;
            int testsRun = -1;
            DateTime startTime = new DateTime();
            bool overallPass = false;

            XmlNodeList nodeList = xmlDocument.GetElementsByTagName("serialnumber");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                serialNumber = nodeList[0].InnerText;
            }

            nodeList = xmlDocument.GetElementsByTagName("firmwareversion");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                firmwareVersion = nodeList[0].InnerText;
            }

            nodeList = xmlDocument.GetElementsByTagName("keycode");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                keyCode = nodeList[0].InnerText;
            }

            nodeList = xmlDocument.GetElementsByTagName("trialcode");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                trialCode = nodeList[0].InnerText;
            }

            nodeList = xmlDocument.GetElementsByTagName("trialdays");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                // The text "None" maps to -1, the same value used for an empty element. Any other
                // text must be an integer.
                if (nodeList[0].InnerText == "None") trialDays = -1;
                else trialDays = Convert.ToInt32(nodeList[0].InnerText);
            }

            nodeList = xmlDocument.GetElementsByTagName("caldate");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                // DateTime.Parse follows the current culture, so day and month order depends on
                // regional settings. starttime below is parsed the same way.
                calibrationDate = DateTime.Parse(nodeList[0].InnerText);
            }

            nodeList = xmlDocument.GetElementsByTagName("hwrev");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                hardwareVersion = Convert.ToInt32(nodeList[0].InnerText);
            }

            nodeList = xmlDocument.GetElementsByTagName("buildrev");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                buildRevision = nodeList[0].InnerText;
            }

            nodeList = xmlDocument.GetElementsByTagName("cpld1");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                cpld1 = Convert.ToInt32(nodeList[0].InnerText);
            }

            nodeList = xmlDocument.GetElementsByTagName("cpld2");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                cpld2 = Convert.ToInt32(nodeList[0].InnerText);
            }

            nodeList = xmlDocument.GetElementsByTagName("cpld3");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                cpld3 = Convert.ToInt32(nodeList[0].InnerText);
            }

            nodeList = xmlDocument.GetElementsByTagName("cpld4");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                cpld4 = Convert.ToInt32(nodeList[0].InnerText);
            }

            nodeList = xmlDocument.GetElementsByTagName("servercomms");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                // Only the exact text "TCP/IP" selects TCP. Any other non-empty value selects
                // RS232.
                if (nodeList[0].InnerText == "TCP/IP") mode = Mode.TCP;
                else mode = Mode.RS232;
            }

            nodeList = xmlDocument.GetElementsByTagName("partstested");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                partsTested = Convert.ToInt32(nodeList[0].InnerText);
            }

            nodeList = xmlDocument.GetElementsByTagName("testsrun");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                testsRun = Convert.ToInt32(nodeList[0].InnerText);
            }

            nodeList = xmlDocument.GetElementsByTagName("starttime");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                startTime = DateTime.Parse(nodeList[0].InnerText);
            }

            nodeList = xmlDocument.GetElementsByTagName("overallpass");
            if (nodeList[0].InnerText != null && nodeList[0].InnerText != "")
            {
                // This check is case-sensitive: only "Pass" sets true, while "PASS" or "pass"
                // leave it false.
                overallPass = nodeList[0].InnerText == "Pass";
            }

            #region Diagnostics
            // Diagnostics are read as parallel lists: the i-th ProgramName pairs with the i-th
            // Timestamp, TotalCount and so on, across the whole document. The ProgramName count
            // drives the loop, so a shorter companion list yields a null node and throws.
            XmlNodeList programNameNodeList = xmlDocument.GetElementsByTagName("ProgramName");
            XmlNodeList timeStampNodeList = xmlDocument.GetElementsByTagName("Timestamp");
            XmlNodeList totalCountNodeList = xmlDocument.GetElementsByTagName("TotalCount");
            XmlNodeList failCountNodeList = xmlDocument.GetElementsByTagName("FailCount");
            XmlNodeList lifetimeNodeList = xmlDocument.GetElementsByTagName("Lifetime");
            XmlNodeList lrcNodeList = xmlDocument.GetElementsByTagName("LRC");
            XmlNodeList trcNodeList = xmlDocument.GetElementsByTagName("TRC");
            XmlNodeList rpcNodeList = xmlDocument.GetElementsByTagName("RPC");
            XmlNodeList crccNodeList = xmlDocument.GetElementsByTagName("CRCC");
            XmlNodeList crcsNodeList = xmlDocument.GetElementsByTagName("CRCS");
            XmlNodeList crceNodeList = xmlDocument.GetElementsByTagName("CRCE");
            XmlNodeList dsprNodeList = xmlDocument.GetElementsByTagName("DSPR");

            List<SelfTestProgram> selfTestPrograms = new List<SelfTestProgram>();
            for (int i = 0; i < programNameNodeList.Count; i++)
            {
                string programName = programNameNodeList[i].InnerText;
                // Timestamp and Lifetime are parsed as long and the rest as int; non-numeric text
                // throws.
                long timeStamp = long.Parse(timeStampNodeList[i].InnerText);
                int totalCount = Convert.ToInt32(totalCountNodeList[i].InnerText);
                int failCount = Convert.ToInt32(failCountNodeList[i].InnerText);
                long lifetime = long.Parse(lifetimeNodeList[i].InnerText);
                int lrc = Convert.ToInt32(lrcNodeList[i].InnerText);
                int trc = Convert.ToInt32(trcNodeList[i].InnerText);
                int rpc = Convert.ToInt32(rpcNodeList[i].InnerText);
                int crcc = Convert.ToInt32(crccNodeList[i].InnerText);
                int crcs = Convert.ToInt32(crcsNodeList[i].InnerText);
                int crce = Convert.ToInt32(crceNodeList[i].InnerText);
                int dspr = Convert.ToInt32(dsprNodeList[i].InnerText);
                selfTestPrograms.Add(new SelfTestProgram(programName, timeStamp, totalCount, failCount, lifetime, lrc, trc, rpc, crcc, crcs, crce, dspr));
            }
            #endregion Diagnostics

            #region Test Availability
            // Availability uses the same positional pairing. Each mnemonic takes the unlocked
            // value at the same index, read by bool.Parse, which accepts true or false in any
            // letter case, so "1" throws.
            XmlNodeList mnemonicNodeList = xmlDocument.GetElementsByTagName("mnemonic");
            XmlNodeList unlockedNodeList = xmlDocument.GetElementsByTagName("unlocked");

            List<SelfTestTestAvailabilityTest> selfTestTestAvailabilityList = new List<SelfTestTestAvailabilityTest>();
            for (int i = 0; i < mnemonicNodeList.Count; i++)
            {
                string mnemonicName = mnemonicNodeList[i].InnerText;
                bool unlocked = bool.Parse(unlockedNodeList[i].InnerText);
                selfTestTestAvailabilityList.Add(new SelfTestTestAvailabilityTest(mnemonicName, unlocked));
            }
            #endregion Test Availability

            #region Test Result
            // Test results pair by position too, driven by the count of testtype elements. The
            // search covers the whole document, so the indexes line up only while these tag names
            // appear nowhere but in test entries.
            XmlNodeList testTypeNodeList = xmlDocument.GetElementsByTagName("testtype");
            XmlNodeList titleNodeList = xmlDocument.GetElementsByTagName("title");
            XmlNodeList testIdNodeList = xmlDocument.GetElementsByTagName("test_id");
            XmlNodeList passNodeList = xmlDocument.GetElementsByTagName("pass");
            XmlNodeList upperLimitNodeList = xmlDocument.GetElementsByTagName("upperlimit");
            XmlNodeList lowerLimitNodeList = xmlDocument.GetElementsByTagName("lowerlimit");
            XmlNodeList resultNodeList = xmlDocument.GetElementsByTagName("result");
            XmlNodeList timeNodeList = xmlDocument.GetElementsByTagName("time_ms");
            XmlNodeList frequencyNodeList = xmlDocument.GetElementsByTagName("frequency");
            XmlNodeList unitsNodeList = xmlDocument.GetElementsByTagName("units");
            XmlNodeList rebootNodeList = xmlDocument.GetElementsByTagName("reboot");
            XmlNodeList notesNodeList = xmlDocument.GetElementsByTagName("notes");

            List<SelfTestResult> selfTestResultList = new List<SelfTestResult>();
            for (int i = 0; i < testTypeNodeList.Count; i++)
            {
                string testType = testTypeNodeList[i].InnerText;
                string title = titleNodeList[i].InnerText;
                int testId = Convert.ToInt32(testIdNodeList[i].InnerText);
                // Pass is true only for the exact text "Pass".
                bool pass = passNodeList[i].InnerText == "Pass";
                double upperLimit = double.Parse(upperLimitNodeList[i].InnerText, CultureInfo.InvariantCulture.NumberFormat);
                double lowerLimit = double.Parse(lowerLimitNodeList[i].InnerText, CultureInfo.InvariantCulture.NumberFormat);
                double result = double.Parse(resultNodeList[i].InnerText, CultureInfo.InvariantCulture.NumberFormat);
                // The time_ms text gets the same float-to-decimal rounding as the run duration and
                // is then passed to TimeSpan.FromSeconds, so "250" gives 250 seconds.
                TimeSpan time = TimeSpan.FromSeconds((double)new decimal(float.Parse(timeNodeList[i].InnerText, CultureInfo.InvariantCulture.NumberFormat)));
                double frequency = double.Parse(frequencyNodeList[i].InnerText, CultureInfo.InvariantCulture.NumberFormat);
                string units = unitsNodeList[i].InnerText;
                int reboot = Convert.ToInt32(rebootNodeList[i].InnerText);
                string notes = notesNodeList[i].InnerText;
                selfTestResultList.Add(new SelfTestResult(testType, title, testId, pass, upperLimit, lowerLimit, result, time, frequency, units, reboot, notes));
            }
            #endregion Test Result
            SelfTestDiagnostics selfTestDiagnostics = new SelfTestDiagnostics(selfTestPrograms.ToArray());
            SelfTestTestAvailability selfTestTestAvailability = new SelfTestTestAvailability(selfTestTestAvailabilityList.ToArray());

            // Diagnostics and availability sit inside the unit information, while start time, pass
            // flag and test results sit on the set itself.
            return new SelfTestResultSet(new SelfTestUnitInformation(serialNumber, firmwareVersion, keyCode, trialCode,
                                                             trialDays, calibrationDate, hardwareVersion, buildRevision,
                                                             cpld1, cpld2, cpld3, cpld4, selfTestDiagnostics,
                                                             selfTestTestAvailability, mode, partsTested, testsRun),
                                                             startTime, overallPass, selfTestResultList.ToArray());
        }
        #endregion

        #region Compensations
        /// <summary>
        /// A thread-pool wrapper; the token is only observed inside ExecuteSCCompensation.
        /// </summary>
        public async Task<Response> ExecuteSCCompensationAsync(CancellationToken token)
        {
            return await Task.Run(() => ExecuteSCCompensation(token));
        }

        /// <summary>
        /// Sends the short-circuit compensation command and reads until the first line that is not
        /// a busy marker. That line's third comma field, trimmed and compared case-insensitively
        /// with PASS, decides the result, so "x,y, pass" succeeds. A final line with fewer than
        /// three fields throws into the catch. A cancelled token returns "Aborted" without looking
        /// at the final line.
        /// </summary>
        public Response ExecuteSCCompensation(CancellationToken token)
        {
            try
            {
                _comms.Open();

                _comms.WriteLine("API_SCOMP_A");
                string data = string.Empty;
                bool abortSent = false;

                bool notFinished = true;
                while (notFinished)
                {
                    data = _comms.ReadLine();

                    if (data == "A_BUSY_API" || data == "A_BUSY_E")
                    {
                        //If the station is still doing stuff. Keep looping.
                        notFinished = true;
                        // The abort is sent once, on the first busy line after cancellation. The
                        // loop still waits for a non-busy line before returning.
                        if (token.IsCancellationRequested && !abortSent)
                        {
                            //Abort Program
                            _comms.WriteLine("API_ABORT_A");
                            abortSent = true;
                        }
                    }
                    else
                    {
                        notFinished = false;
                    }
                }

                _comms.Close();

                if (token.IsCancellationRequested)
                {
                    return new Response(false, "Aborted");
                }
                else
                {
                    string response = data.Split(',')[2].Trim();
                    if (string.Equals(response, "PASS", StringComparison.OrdinalIgnoreCase))
                    {
                        return new Response(true, "Short-circuit compensation successful.");
                    }
                    else
                    {
                        return new Response(false, "Short-circuit compensation failed.");
                    }
                }
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response(false, "Short-circuit compensation failed. Error: " + e.Message);
            }
        }

        public async Task<Response> ExecuteOCCompensationAsync(CancellationToken token)
        {
            return await Task.Run(() => ExecuteOCCompensation(token));
        }

        /// <summary>
        /// Follows the same flow as ExecuteSCCompensation, using the API_OCOMP_A command; only the
        /// command and messages differ.
        /// </summary>
        public Response ExecuteOCCompensation(CancellationToken token)
        {
            try
            {
                _comms.Open();

                _comms.WriteLine("API_OCOMP_A");
                string data = string.Empty;
                bool abortSent = false;

                bool notFinished = true;
                while (notFinished)
                {
                    data = _comms.ReadLine();

                    if (data == "A_BUSY_API" || data == "A_BUSY_E")
                    {
                        //If the station is still doing stuff. Keep looping.
                        notFinished = true;
                        if (token.IsCancellationRequested && !abortSent)
                        {
                            //Abort Program
                            _comms.WriteLine("API_ABORT_A");
                            abortSent = true;
                        }
                    }
                    else
                    {
                        notFinished = false;
                    }
                }

                _comms.Close();

                if (token.IsCancellationRequested)
                {
                    return new Response(false, "Aborted");
                }
                else
                {
                    string response = data.Split(',')[2].Trim();
                    if (string.Equals(response, "PASS", StringComparison.OrdinalIgnoreCase))
                    {
                        return new Response(true, "Open-circuit compensation successful.");
                    }
                    else
                    {
                        return new Response(false, "Open-circuit compensation failed.");
                    }
                }
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response(false, "Open-circuit compensation failed. Error: " + e.Message);
            }
        }

        public async Task<Response> ExecuteLCCompensationAsync(CancellationToken token)
        {
            return await Task.Run(() => ExecuteLCCompensation(token));
        }

        /// <summary>
        /// Follows the same flow as ExecuteSCCompensation, using the API_LCOMP_A command; only the
        /// command and messages differ.
        /// </summary>
        public Response ExecuteLCCompensation(CancellationToken token)
        {
            try
            {
                _comms.Open();

                _comms.WriteLine("API_LCOMP_A");
                string data = string.Empty;
                bool abortSent = false;

                bool notFinished = true;
                while (notFinished)
                {
                    data = _comms.ReadLine();

                    if (data == "A_BUSY_API" || data == "A_BUSY_E")
                    {
                        //If the station is still doing stuff. Keep looping.
                        notFinished = true;
                        if (token.IsCancellationRequested && !abortSent)
                        {
                            //Abort Program
                            _comms.WriteLine("API_ABORT_A");
                            abortSent = true;
                        }
                    }
                    else
                    {
                        notFinished = false;
                    }
                }

                _comms.Close();

                if (token.IsCancellationRequested)
                {
                    return new Response(false, "Aborted");
                }
                else
                {
                    string response = data.Split(',')[2].Trim();
                    if (string.Equals(response, "PASS", StringComparison.OrdinalIgnoreCase))
                    {
                        return new Response(true, "Load compensation successful.");
                    }
                    else
                    {
                        return new Response(false, "Load compensation failed.");
                    }
                }
            }
            catch (Exception e)
            {
                _comms.Close();
                return new Response(false, "Load compensation failed. Error: " + e.Message);
            }
        }
        #endregion

        #region IDisposable Support
        /// <summary>
        /// Ensures _comms is disposed at most once, however often Dispose is called.
        /// </summary>
        private bool DisposedValue;

        /// <summary>
        /// With disposing false nothing is released and only the flag is set. This class calls it
        /// only with true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!DisposedValue)
            {
                if (disposing)
                {
                    _comms.Dispose();
                }
                DisposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

    }
}
