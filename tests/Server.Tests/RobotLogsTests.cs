/*
 * Exercises Manager's log and lawn-option calls against a robot the shared fixture connects. Each
 * test makes a request, waits for the published response event and checks what it carries. The
 * fixture is shared through the Manager collection, so events are cleared before each request to
 * keep an earlier response from satisfying the wait.
 */
using Server.API;
using Server.Events;
using System.Linq;
using Xunit;

namespace Server.Tests
{
    [Collection("Manager")]
    public class RobotLogsTests
    {
        readonly ManagerFixture fixture;

        public RobotLogsTests(ManagerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Waits for the next log response and then clears the events, so the next call to this
        /// helper cannot return the same event again and each request consumes one response.
        /// </summary>
        OperationLogResponseEvent Published_logs()
        {
            OperationLogResponseEvent logs = fixture.Wait_for<OperationLogResponseEvent>();
            fixture.Clear_events();
            return logs;
        }

        [Fact]
        public void Logs_are_read_and_erased()
        {
            fixture.Connect_robot("RC");
            fixture.Clear_events();
            Manager.Get_operation_log_data();
            OperationLogResponseEvent logs = Published_logs();
            // The event codes are compared in row order, so the rows must come back ordered 1, 2,
            // 3.
            Assert.Equal(new[] { 1, 2, 3 }, logs.Operation_events_log.Select(row => row.Event_code));
            Assert.Equal(4, logs.Operation_events_log[2].Value);
            Assert.Equal(2, logs.Battery_run_time_log.Count);

            // Erasing the operation log must leave the battery run-time log untouched, so its rows
            // are compared with the ones read before the erase.
            Manager.Erase_operation_log_data();
            OperationLogResponseEvent erased = Published_logs();
            Assert.Empty(erased.Operation_events_log);
            Assert.Equal(logs.Battery_run_time_log, erased.Battery_run_time_log);

            // Erasing the battery log as well leaves both logs empty.
            Manager.Erase_battery_run_time_log_data();
            erased = Published_logs();
            Assert.Empty(erased.Operation_events_log);
            Assert.Empty(erased.Battery_run_time_log);
        }

        [Fact]
        public void Lawn_options_are_read_and_changed()
        {
            fixture.Connect_robot("RS");
            fixture.Clear_events();
            Manager.Get_lawn_options_data();
            LawnOptionsResponseEvent options = fixture.Wait_for<LawnOptionsResponseEvent>();
            // The height is raised by 5 and working days set to 127 so the read-back differs from
            // the values first read; `with` gives changed copies that Assert.Equal compares by
            // value below.
            LawnOptionsInfo info = options.Lawn_options_info with { Mowing_height = options.Lawn_options_info.Mowing_height + 5, Working_days = 127 };
            // 1 - Enabled flips a 0/1 flag, e.g. 0 becomes 1 and 1 becomes 0.
            LawnOptionsAlternativeInfo alternative_info = options.Lawn_options_alternative_info with { Enabled = 1 - options.Lawn_options_alternative_info.Enabled };

            Assert.True(Manager.Send_lawn_options_data(info));
            Assert.True(Manager.Send_lawn_options_data(alternative_info));
            fixture.Clear_events();
            Manager.Get_lawn_options_data();
            options = fixture.Wait_for<LawnOptionsResponseEvent>();
            Assert.Equal(info, options.Lawn_options_info);
            Assert.Equal(alternative_info, options.Lawn_options_alternative_info);
            // The table rows are expected in this order: main area, height, edge cut and working
            // days, then the alternative's enabled flag, height and working days.
            Assert.Equal(new[] { info.Lawn_area, info.Mowing_height, info.Edge_cut, 127, alternative_info.Enabled, alternative_info.Mowing_height, alternative_info.Working_days },
                options.Lawn_options_table.Select(row => row.Value));
        }
    }
}
