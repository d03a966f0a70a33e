/*
 * Covers the helper's error handling and its other start modes, each run as a separate process.
 * The cases are request errors in the default session, the --probe-direct and --amd-temperature
 * modes, and an unknown argument. Each test checks both the records written and the exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Rendaren.SensorHelper.Tests
{
    public class HelperModeTests
    {
        /// <summary>
        /// Written with doubled backslashes because it is pasted into a JSON string, where each
        /// pair decodes to the single backslash of the device path.
        /// </summary>
        internal const string AmdDevice = @"PCI\\VEN_1002&DEV_73BF&SUBSYS_0E3A1002&REV_C1\\0000&03&00&0";

        [Fact]
        public void Request_errors_are_reported_and_the_session_goes_on()
        {
            using (var helper = new HelperProcess(""))
            {
                helper.Next();
                // Each request is paired with the error code it must produce and the id echoed
                // back, null where the input had no id; none of these errors ends the session.
                var requests = new[]
                {
                    Tuple.Create("{not json", "invalid_json", (object)null),
                    Tuple.Create("[1,2]", "invalid_request", (object)null),
                    Tuple.Create("{\"id\":1}", "missing_command", (object)1),
                    Tuple.Create("{\"id\":2,\"command\":\"dance\"}", "unknown_command", (object)2),
                    Tuple.Create("{\"id\":3,\"command\":\"subscribe\",\"interval_ms\":999}", "invalid_interval", (object)3),
                    Tuple.Create("{\"id\":4,\"command\":\"subscribe\",\"interval_ms\":600001}", "invalid_interval", (object)4),
                    Tuple.Create("{\"id\":5,\"command\":\"subscribe\",\"interval_ms\":\"soon\"}", "invalid_interval", (object)5),
                };
                // The same process answers every bad request in turn, which shows the session
                // carries on after each non-fatal error.
                foreach (var request in requests)
                {
                    helper.Send(request.Item1);
                    var error = helper.Next();
                    Assert.Equal(new object[] { "error", request.Item2, request.Item3, false }, new[] { error["type"], error["code"], error["id"], error["fatal"] });
                }
                // 600000 is accepted as the upper end of the interval range, while 600001 above
                // was refused.
                helper.Send("{\"id\":6,\"command\":\"subscribe\",\"interval_ms\":600000}");
                Assert.Equal(600000, helper.Next()["interval_ms"]);
                helper.Send("{\"id\":7,\"command\":\"subscribe\",\"interval_ms\":1000}");
                // NextOfType skips the sample that the 600000 ms subscription sends right after
                // its acknowledgement; 1000 is accepted as the lower end, while 999 was refused.
                Assert.Equal(1000, helper.NextOfType("subscribed")["interval_ms"]);
                // 65537 spaces plus the newline make a request over the size limit. That error is
                // fatal, yet the process still exits with 0.
                helper.Send(new string(' ', 65537));
                var fatal = helper.NextOfType("error");
                Assert.Equal(new object[] { "request_too_large", true }, new[] { fatal["code"], fatal["fatal"] });
                Assert.Equal(0, helper.Exit());
            }
        }

        [Fact]
        public void Probe_direct_without_the_pawnio_device_exits_13()
        {
            using (var helper = new HelperProcess("--probe-direct"))
            {
                var result = helper.Next();
                // Without the PawnIo device the probe reports pawnio_device_unavailable together
                // with the backend version, and exits with 13.
                Assert.Equal(new object[] { "direct_probe", "pawnio_device_unavailable", "0.9.6.0" }, new[] { result["type"], result["status"], result["backend_version"] });
                Assert.Equal(13, helper.Exit());
            }
        }

        [Fact]
        public void Amd_temperature_without_a_driver_reports_each_reader()
        {
            using (var helper = new HelperProcess("--amd-temperature"))
            {
                // One request runs the three readers in order. Each writes a record naming its
                // source before the final result, which lists all three attempts.
                helper.Send("{\"request_id\":\"r1\",\"device_id\":\"" + AmdDevice + "\"}");
                Assert.Equal(new object[] { "amd_adl", "amd_adlx", "amd_wddm" }, Enumerable.Range(0, 3).Select(index => helper.Next()["source"]).ToArray());
                var result = helper.Next();
                Assert.Equal(new object[] { "unavailable", "r1" }, new[] { result["status"], result["request_id"] });
                Assert.Equal(3, ((object[])result["attempts"]).Length);
                // A device id with another vendor, and then a line that is not JSON, each give
                // request_error; the mode keeps reading until input is closed and then exits with
                // 0.
                helper.Send("{\"request_id\":\"r2\",\"device_id\":\"PCI\\\\VEN_10DE&DEV_2204\\\\4&1&0&0008\"}");
                Assert.Equal("request_error", helper.Next()["status"]);
                helper.Send("not json");
                Assert.Equal("request_error", helper.Next()["status"]);
                helper.CloseInput();
                Assert.Equal(0, helper.Exit());
            }
        }

        [Fact]
        public void An_unknown_argument_is_a_fatal_error_with_exit_64()
        {
            using (var helper = new HelperProcess("--bogus"))
            {
                var error = helper.Next();
                // The unknown argument is the first record written, with a null id, marked fatal,
                // and the process exits with 64.
                Assert.Equal(new object[] { "error", "invalid_arguments", null, true }, new[] { error["type"], error["code"], error["id"], error["fatal"] });
                Assert.Equal(64, helper.Exit());
            }
        }
    }
}
