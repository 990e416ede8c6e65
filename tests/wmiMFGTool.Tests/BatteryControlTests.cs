/*
 * Runs BatteryControl's cycle logic in-process. Each test writes a control file with STATE,
 * SERIALNUMBER and CYCLECOUNT lines into the device folder. It then runs a step with the console
 * captured and checks three results: the static BatteryTestState, the state writes parsed from the
 * printed text, and the control file left on disk. The constructor points the tool's static paths
 * into a freshly emptied folder. xunit builds a new instance for each test, so every test starts
 * from that state. The last test runs a whole /BATTERYCYCLE pass through the non-public Main.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace wmiMFGTool.Tests
{
    /// <summary>
    /// The battery cycle test in-process. The device answers the battery info read with 34h, so
    /// the charge stays at the BatteryCharge that a test sets.
    /// </summary>
    public class BatteryControlTests
    {
        /// <summary>
        /// The instance is new for each test, but BatteryTestState, BatteryCharge and the file
        /// paths are static. They carry over between tests unless reset.
        /// </summary>
        private readonly BatteryControl bc = new BatteryControl();

        public BatteryControlTests()
        {
            // Device.Write deletes and recreates the folder, so no control, run or done file
            // survives from a previous test. The 1.1F reply is what the Main test prints as
            // battery 0 charging and battery 1 not detected.
            Device.Write("1.07=!34", "1.1F=01-FF-00-00");
            BatteryControl.controlFile = Path.Combine(Device.Folder, "batteryControl.ini");
            BatteryControl.logFile = Path.Combine(Device.Folder, "battery.log");
            BatteryControl.runFile = Path.Combine(Device.Folder, "batCycleRun.flg");
            BatteryControl.doneFile = Path.Combine(Device.Folder, "batCycle.don");
            Program.setupFile = Path.Combine(Device.Folder, "wmimfgtool.ini");
            // DEBUG and testCycle are reset here because the setup test changes them to false and
            // Full.
            Program.DEBUG = true;
            BatteryControl.testCycle = "Partial";
        }

        /// <summary>
        /// The finally block restores the runner's console even when the action throws. In that
        /// case the captured text is not returned.
        /// </summary>
        static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// The battery state writes in order, as battery:state (99 is the system).
        /// </summary>
        static string Writes(string output)
        {
            // For example, printed lines for battery 99 state 1 and then battery 1 state 2 give
            // "99:1 1:2". Output with no state writes gives the empty string that the CHARGING3
            // row at 30 expects.
            return String.Join(" ", Regex.Matches(output, @"Battery (\d+) State set to (\d+)").Cast<Match>()
                                          .Select(m => m.Groups[1].Value + ":" + m.Groups[2].Value));
        }

        /// <summary>
        /// Each row gives the cycle, the starting STATE, the charge, the expected next state and
        /// the writes. Charge pairs such as 94 and 95, or 5 and 6, sit on either side of a switch
        /// point. For example, FULL CHARGING1 at 95 moves to DISCHARGING1, while at 94 it stays and
        /// only writes battery 1 state 1.
        /// </summary>
        [Theory]
        [InlineData("FULL", "CHARGING1", 94, "CHARGING1", "1:1")]
        [InlineData("FULL", "CHARGING1", 95, "DISCHARGING1", "99:1 1:2")]
        [InlineData("FULL", "DISCHARGING1", 6, "DISCHARGING1", "99:1 1:2")]
        [InlineData("FULL", "DISCHARGING1", 5, "CHARGING2", "99:0 1:1")]
        [InlineData("FULL", "CHARGING2", 39, "CHARGING2", "99:0 1:1")]
        [InlineData("FULL", "CHARGING2", 40, "DONE", "99:0 99:2")]
        [InlineData("FULL", "CHARGING3", 60, "DONE", "99:0 99:2")]
        [InlineData("FULL", "CHARGING2", 61, "DISCHARGING2", "99:1 1:2")]
        [InlineData("FULL", "DISCHARGING2", 61, "DISCHARGING2", "99:1 1:2")]
        [InlineData("FULL", "DISCHARGING2", 39, "CHARGING3", "99:0 1:1")]
        [InlineData("FULL", "CHARGING3", 30, "CHARGING3", "")]
        [InlineData("PARTIAL", "CHARGING1", 94, "CHARGING1", "99:0 1:1")]
        [InlineData("PARTIAL", "CHARGING1", 95, "DISCHARGING1", "99:1 1:2")]
        [InlineData("PARTIAL", "DISCHARGING1", 95, "DISCHARGING1", "99:1 1:2")]
        [InlineData("PARTIAL", "DISCHARGING1", 60, "DONE", "99:0 99:2")]
        [InlineData("PARTIAL", "DISCHARGING2", 40, "DONE", "99:0 99:2")]
        [InlineData("PARTIAL", "DISCHARGING2", 39, "CHARGING2", "99:0 1:1")]
        [InlineData("PARTIAL", "CHARGING2", 61, "DISCHARGING2", "99:1 1:2")]
        public void CycleStep_MovesToTheNextStateAndSendsItsWrites(string cycle, string state, int charge, string next, string writes)
        {
            // The control file is rewritten for every row with CRLF line ends. Only STATE varies
            // between rows.
            File.WriteAllText(BatteryControl.controlFile, "STATE=" + state + "\r\nSERIALNUMBER=S1\r\nCYCLECOUNT=3\r\n");
            BatteryControl.BatteryCharge = charge;
            string output = Capture(() =>
            {
                if (cycle == "FULL")
                    bc.CycleBatteryFull(1);
                else
                    bc.CycleBatteryPartial(1);
            });
            Assert.Equal(next, BatteryControl.BatteryTestState);
            Assert.Equal(writes, Writes(output));
            // The check uses StartsWith, so only the first line, STATE with the new value and a
            // CRLF, is checked. The other lines may be written back in any form.
            Assert.StartsWith("STATE=" + next + "\r\n", File.ReadAllText(BatteryControl.controlFile));
        }

        [Fact]
        public void InitilizeTest_StartsANewControlFileAtCharging1_AndResumesAnExistingOne()
        {
            // No control file exists yet, so CHARGING1 is expected. The second call writes a file
            // first and expects its state and cycle count of 7 to be kept rather than reset.
            Capture(() => { bc.initilizeTest(0); bc.GetTestStatus(0); });
            Assert.Equal("CHARGING1", BatteryControl.BatteryTestState);

            File.WriteAllText(BatteryControl.controlFile, "STATE=DISCHARGING2\r\nSERIALNUMBER=S1\r\nCYCLECOUNT=7\r\n");
            Capture(() => { bc.initilizeTest(0); bc.GetTestStatus(0); });
            Assert.Equal("DISCHARGING2", BatteryControl.BatteryTestState);
            Assert.Equal(7, BatteryControl.BatteryCycleCount);
        }

        [Fact]
        public void InitilizeTest_ClearsTheDoneFlagAndKeepsTheRunFlag()
        {
            File.WriteAllText(BatteryControl.doneFile, "done");
            File.WriteAllText(BatteryControl.runFile, "running");
            // The done flag must be removed while a run flag that already exists stays.
            Capture(() => bc.initilizeTest(0));
            Assert.False(File.Exists(BatteryControl.doneFile));
            Assert.True(File.Exists(BatteryControl.runFile));
        }

        [Fact]
        public void LoadSetup_ReadsSecondsAsMilliseconds_DebugAndTestCycle()
        {
            // The ';' line must be skipped. Times given in seconds come back multiplied by 1000,
            // so 2 gives 2000 and 60 gives 60000.
            File.WriteAllLines(Program.setupFile, new[] { "; setup", "ScanTime=2", "chargeChangeTimeThreshold=60", "DEBUG=false", "testCycle=Full" });
            try
            {
                bc.loadSetup();
                Assert.Equal(2000, BatteryControl.ScanTime);
                Assert.Equal(60000, BatteryControl.chargeChangeTimeThreshold);
                Assert.False(Program.DEBUG);
                Assert.Equal("Full", BatteryControl.testCycle);
            }
            finally
            {
                // Both values are static, so they are put back to 30000 ms and five minutes
                // (300000 ms) for the tests that follow.
                BatteryControl.ScanTime = 30000;
                BatteryControl.chargeChangeTimeThreshold = 5 * 60 * 1000;
            }
        }

        [Fact]
        public void BatteryCycleSwitch_EndsWithTheDoneFlagWhenTheFirstStepReachesDone()
        {
            // testCycle is Partial from the constructor. A partial DISCHARGING1 step already ends
            // at charge 60 in the theory, and 50 is used here, so the first step is expected to
            // reach DONE.
            File.WriteAllText(BatteryControl.controlFile, "STATE=DISCHARGING1\r\nSERIALNUMBER=S1\r\nCYCLECOUNT=3\r\n");
            BatteryControl.BatteryCharge = 50;
            // Main is looked up as a non-public static method. Its string array is wrapped in an
            // object array because Invoke takes one element per parameter.
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            string output = Capture(() => main.Invoke(null, new object[] { new[] { "/BATTERYCYCLE" } }));
            Assert.True(File.Exists(BatteryControl.doneFile));
            Assert.False(File.Exists(BatteryControl.runFile));
            Assert.Contains("Battery 0 - Charging", output);
            Assert.Contains("Battery 1 - Not Detected", output);
        }
    }
}
