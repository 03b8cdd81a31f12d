/*
 * Exercises Schedule, whose plan is saved under the fixture root. Plan.Due decides from flags and
 * millisecond timestamps whether a check is due. Tick runs the app and database callbacks and
 * stores their outcomes in the plan. Record wraps a single run, Change applies a named preference,
 * and Snapshot reports the state as JSON.
 */
using System;
using System.IO;
using Xunit;

namespace Scudo.Tests {
    public class ScheduleTests {
        /// <summary>
        /// One hour in milliseconds, the unit the plan timestamps use here.
        /// </summary>
        private const long Hour = 3600000L;

        [Fact]
        public void DueFollowsIntervalsRetryDelayAndWrongClocks() {
            // Due's first argument selects the check: true pairs with auto and lastApp, false with
            // autoDb and lastDb.
            long now = Schedule.Now;
            Assert.True(new Schedule.Plan { auto = true }.Due(true, now));
            Assert.False(new Schedule.Plan { auto = false, autoDb = true }.Due(true, now));
            Assert.False(new Schedule.Plan { auto = true, pending = true }.Due(true, now));
            // An app check done 100 hours ago is still not due, while a database check 25 hours
            // old is.
            Assert.False(new Schedule.Plan { auto = true, lastApp = now - 100 * Hour }.Due(true, now));
            Assert.True(new Schedule.Plan { autoDb = true, lastDb = now - 25 * Hour }.Due(false, now));
            // A lastApp 5 hours in the future, from a clock set back, counts as due rather than
            // blocking checks until then.
            Assert.True(new Schedule.Plan { auto = true, lastApp = now + 5 * Hour }.Due(true, now));
            // An error half an hour ago holds off a retry, while an error a full hour ago allows
            // one.
            Assert.False(new Schedule.Plan { auto = true, lastAppError = now - Hour / 2 }.Due(true, now));
            Assert.True(new Schedule.Plan { auto = true, lastAppError = now - Hour }.Due(true, now));
        }

        [Fact]
        public void TickRunsDueWorkRecordsItsOutcomeAndSkipsWhatIsNotDue() {
            using (var f = new Fixture()) {
                var schedule = new Schedule(f.Root);
                int apps = 0, dbs = 0;
                // With the default plan nothing is enabled, so the callbacks are not run and the
                // result is 0.
                Assert.Equal(0, schedule.Tick(() => { apps++; return null; }, () => true, () => { dbs++; return null; }));
                Assert.Equal(0, apps);
                schedule.Save(new Schedule.Plan { auto = true, autoDb = true, background = true });
                // The app result's latest is stored in the plan. Afterwards Snapshot reports
                // available as true, and dbs is still 0 after this tick, whose middle callback
                // returns false.
                Assert.Equal(0, schedule.Tick(() => { apps++; return new { ok = true, latest = "9.0.0" }; }, () => false, () => { dbs++; return null; }));
                Schedule.Plan plan = schedule.Read();
                Assert.Equal("9.0.0", plan.latest);
                Assert.True(plan.lastApp > 0);
                Assert.Equal(true, Fixture.Json(schedule.Snapshot())["available"]);
                // lastApp was just stamped, so the app check is not due and apps stays at 1. The
                // database callback runs, and its ok = false makes Tick return 1 and stamps
                // lastDbError.
                Assert.Equal(1, schedule.Tick(() => { apps++; return null; }, () => true, () => { dbs++; return new { ok = false }; }));
                Assert.Equal(1, apps);
                Assert.Equal(1, dbs);
                Assert.True(schedule.Read().lastDbError > 0);
                // Record stamps lastAppError and then lets the callback's exception propagate.
                Assert.Throws<InvalidOperationException>(() => schedule.Record(true, false, () => { throw new InvalidOperationException(); }));
                Assert.True(schedule.Read().lastAppError > 0);
                Assert.Equal(true, Fixture.Json(schedule.Record(false, true, () => null))["skipped"]);
            }
        }

        [Fact]
        public void PreferencesKeepAutomaticInstallTiedToAutomaticChecks() {
            using (var f = new Fixture()) {
                var schedule = new Schedule(f.Root);
                schedule.Save(new Schedule.Plan { auto = true, installAuto = true, pending = true });
                // An unknown preference name gives back a message instead of throwing.
                Assert.Equal("Preferenza non disponibile.", Fixture.Json(schedule.Change("altro", true, null, null))["message"]);
                // "migrate" with these values turns off auto and clears pending, while autoDb ends
                // up on.
                schedule.Change("migrate", false, false, true);
                Schedule.Plan plan = schedule.Read();
                Assert.False(plan.auto || plan.pending);
                Assert.True(plan.autoDb);
                // installAuto cannot be switched on while auto is off, but once auto is on the
                // same call takes effect.
                schedule.Change("installAuto", true, null, null);
                Assert.False(schedule.Read().installAuto);
                schedule.Change("auto", true, null, null);
                schedule.Change("installAuto", true, null, null);
                Assert.True(schedule.Read().installAuto);
                // A plan file holding JSON null makes Snapshot report ok as false instead of
                // throwing.
                File.WriteAllText(Path.Combine(f.Root, "aggiornamenti.json"), "null");
                Assert.Equal(false, Fixture.Json(schedule.Snapshot())["ok"]);
            }
        }
    }
}
