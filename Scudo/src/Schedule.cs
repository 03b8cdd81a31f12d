/*
 * Keeps a per-user update plan in a small JSON file and mirrors its background preference into a
 * Windows scheduled task that runs the client hourly with a fixed argument. Change and Tick both
 * run under a named local mutex through Exclusive, so a preference edit and a due check in
 * different processes cannot interleave. The scheduled path runs Background, then Tick, then
 * Record. Tick asks Plan.Due whether each check is due, and Record runs the work, stamps a success
 * or error time and saves the plan. Configure saves preferences before touching Task Scheduler,
 * then saves again with the resulting registered state.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Scudo {
    /// <summary>Piano di aggiornamento utente oltre l’avvio interattivo.</summary>
    internal sealed class Schedule {
        /// <summary>
        /// Marks the task action; OwnedTask only accepts a task whose single action passes exactly
        /// this argument.
        /// </summary>
        internal const string Argument = "/scheduled";
        /// <summary>
        /// Due times are milliseconds since the Unix epoch in UTC, so the stored last and error
        /// stamps compare directly with Now.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// One hour in milliseconds, both the retry delay after a failure and the unit for the 24h
        /// and 168h intervals in Due.
        /// </summary>
        private const long Hour = 3600000L;
        private readonly string file;

        /// <summary>Milliseconds since Epoch, the scale of every stamp in Plan.</summary>
        internal static long Now { get { return (long)(DateTime.UtcNow - Epoch).TotalMilliseconds; } }
        internal static string Data { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixvedor", "Scudo"); } }
        private static string Client { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ixvedor Tech", "Scudo", "Shield.exe"); } }
        /// <summary>The name of one user's task; legacy gives the name the older client registered.</summary>
        internal static string TaskName(string sid, bool legacy) { return "Ixvedor Tech - " + (legacy ? "Scudo" : "Shield") + " - Aggiornamenti " + sid; }

        /// <summary>
        /// The directory may not exist yet; Save creates it on first write.
        /// </summary>
        internal Schedule(string directory) { file = Path.Combine(directory, "aggiornamenti.json"); }

        /// <summary>Takes the session's schedule mutex without waiting, so a change and a due check never overlap.</summary>
        internal static Mutex Lock() {
            // The mutex is created unowned; ownership comes only from the non-blocking WaitOne
            // below.
            Mutex mutex = new Mutex(false, @"Local\IxvedorTech.Scudo.Schedule");
            try { if (mutex.WaitOne(0)) return mutex; }
            catch (AbandonedMutexException) { return mutex; }
            mutex.Dispose();
            // A concurrent holder makes the caller fail at once rather than wait.
            throw new IOException("Controllo automatico in corso. Riprova fra poco.");
        }
        internal static T Exclusive<T>(Func<T> action) {
            // The mutex is released before the using block disposes it, and this happens even when
            // action throws.
            using (Mutex mutex = Lock()) { try { return action(); } finally { mutex.ReleaseMutex(); } }
        }

        internal Plan Read() {
            // Without a file the defaults enable both automatic checks, while background,
            // registered, pending and all timestamps stay false or zero.
            if (!File.Exists(file)) return new Plan { auto = true, autoDb = true };
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream)) {
                // Files over 8192 bytes are rejected before deserialization.
                if (stream.Length > 8192) throw new InvalidDataException();
                Plan stored = new JavaScriptSerializer().Deserialize<Plan>(reader.ReadToEnd());
                // A file whose content deserializes to null, such as the JSON text null, is
                // treated as invalid rather than as defaults.
                if (stored == null) throw new InvalidDataException();
                return stored;
            }
        }

        internal void Save(Plan plan) {
            string directory = Path.GetDirectoryName(file);
            Directory.CreateDirectory(directory);
            // Writing is refused when the data directory is a reparse point.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException();
            // A GUID suffix keeps concurrent writers from sharing a temporary file.
            string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(plan), new UTF8Encoding(false));
                // Replace keeps a valid external configuration through copy failures and concurrent readers.
                if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
            } finally { File.Delete(temporary); }
        }

        /// <summary>
        /// If TaskEnabled throws, the first Save has already persisted the new preferences with the
        /// previous registered value.
        /// </summary>
        internal void Configure(Plan plan) { Save(plan); plan.registered = TaskEnabled(plan.Requested); Save(plan); }

        /// <summary>
        /// A scheduler failure is rethrown when the plan file is missing or still records the task
        /// as registered; otherwise it is ignored.
        /// </summary>
        internal void Unregister() {
            try { TaskEnabled(false); }
            catch { if (!File.Exists(file) || Read().registered) throw; }
        }

        private static dynamic OwnedTask(dynamic root, string name, string target) {
            dynamic task;
            // A missing task, reported as FileNotFoundException or as this one COM error code,
            // yields null so callers create it.
            try { task = root.GetTask(name); }
            catch (FileNotFoundException) { return null; }
            catch (COMException error) { if (error.ErrorCode == -2147024894) return null; throw; }
            dynamic definition = task.Definition;
            dynamic actions = definition.Actions;
            // Only a task with exactly one exec action on the expected path and argument counts as
            // ours; any other task under the name raises IOException so it is never deleted or
            // overwritten.
            if ((int)actions.Count == 1 && (int)actions[1].Type == 0 &&
                string.Equals((string)actions[1].Path, target, StringComparison.OrdinalIgnoreCase) &&
                string.Equals((string)actions[1].Arguments, Argument, StringComparison.Ordinal)) return task;
            throw new IOException("Un’altra attività usa lo stesso nome.");
        }

        /// <summary>Deletes the legacy task, if it is ours, and returns the action that registers it again.</summary>
        internal Action DetachLegacy() {
            string sid;
            // The task name and principal use the current user's SID.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) sid = identity.User.Value;
            string name = TaskName(sid, true);
            dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
            try {
                service.Connect();
                dynamic root = service.GetFolder("\\");
                // The legacy task is matched against an executable beside the client.
                dynamic task = OwnedTask(root, name, Path.Combine(Path.GetDirectoryName(Client), "Scudo.exe"));
                if (task == null) return null;
                // The XML is captured before deletion so the returned delegate can re-register the
                // same definition.
                string xml = task.Xml;
                root.DeleteTask(name, 0);
                return delegate { root.RegisterTask(name, xml, 2, sid, null, 3, null); };
            } finally { Marshal.FinalReleaseComObject(service); }
        }

        /// <summary>Creates, updates or deletes the user's task and returns whether Task Scheduler reports it enabled.</summary>
        private static bool TaskEnabled(bool enable) {
            // Enabling with no installed client reports not registered without contacting Task
            // Scheduler.
            if (enable && !File.Exists(Client)) return false;
            string sid;
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) sid = identity.User.Value;
            string name = TaskName(sid, false);
            dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
            try {
                service.Connect();
                dynamic root = service.GetFolder("\\");
                dynamic task = OwnedTask(root, name, Client);
                // Disabling deletes only a task that OwnedTask accepted and always reports false.
                if (!enable) {
                    if (task != null) root.DeleteTask(name, 0);
                    return false;
                }
                // Flag 2 creates a new task and 4 updates the existing one.
                int flags = task == null ? 2 : 4;
                dynamic registered;
                try { registered = root.RegisterTaskDefinition(name, Definition(service, sid, true), flags, sid, null, 3, null); }
                catch (UnauthorizedAccessException) { registered = root.RegisterTaskDefinition(name, Definition(service, sid, false), flags, sid, null, 3, null); }
                // The result is the enabled state Task Scheduler reports back, which becomes
                // plan.registered.
                return (bool)registered.Enabled;
            }
            finally { Marshal.FinalReleaseComObject(service); }
        }
        /// <summary>The task runs Client hourly, and optionally at logon; a start is skipped while a run is going.</summary>
        internal static dynamic Definition(dynamic service, string sid, bool atLogin) {
            dynamic definition = service.NewTask(0);
            definition.RegistrationInfo.Author = "Ixvedor Tech";
            definition.RegistrationInfo.Description = "Shield controlla le scadenze locali. Verifica le firme ogni giorno e il catalogo dell’app ogni sette giorni su ixvedor.example.";
            definition.Principal.UserId = sid;
            // The task runs as the user with an interactive token at normal run level, so it needs
            // no stored password or elevation.
            definition.Principal.LogonType = 3;
            definition.Principal.RunLevel = 0;
            definition.Settings.StartWhenAvailable = true;
            definition.Settings.DisallowStartIfOnBatteries = false;
            definition.Settings.StopIfGoingOnBatteries = false;
            definition.Settings.MultipleInstances = 2;
            // Each run is capped at 45 minutes.
            definition.Settings.ExecutionTimeLimit = "PT45M";
            dynamic clock = definition.Triggers.Create(1);
            // The first start is two minutes ahead in local time and repeats hourly; Plan.Due
            // decides whether a given run does any work.
            clock.StartBoundary = DateTime.Now.AddMinutes(2).ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            clock.Repetition.Interval = "PT1H";
            // The optional logon trigger fires two minutes after that user logs in.
            if (atLogin) { dynamic login = definition.Triggers.Create(9); login.UserId = sid; login.Delay = "PT2M"; }
            dynamic action = definition.Actions.Create(0);
            action.Path = Client;
            action.Arguments = Argument;
            action.WorkingDirectory = Path.GetDirectoryName(Client);
            return definition;
        }

        internal object Snapshot() {
            try {
                Plan plan = Read();
                // An update is flagged only when latest parses as a version newer than the running
                // assembly, so a null or malformed latest gives false.
                long now = Now; Version remote;
                return new { ok = true, plan, appDue = plan.Due(true, now), dbDue = plan.Due(false, now), available = Version.TryParse(plan.latest, out remote) && remote > Assembly.GetExecutingAssembly().GetName().Version };
            } catch { return new { ok = false, message = "Impossibile leggere le preferenze degli aggiornamenti." }; }
        }

        internal object Change(string key, bool value, bool? oldApp, bool? oldDb) {
            return Exclusive(delegate {
                Plan plan = Read();
                switch (key) {
                    case "auto":
                        plan.auto = value;
                        // Turning off automatic app checks also clears automatic install.
                        if (!value) plan.installAuto = false;
                        break;
                    case "autoDb":
                        plan.autoDb = value;
                        break;
                    case "installAuto":
                        // Automatic install can only be switched on while automatic app checks are
                        // on.
                        plan.installAuto = plan.auto && value;
                        break;
                    case "background":
                        plan.background = value;
                        break;
                    case "migrate":
                        // Migration applies only while pending is set; otherwise the current
                        // snapshot is returned without saving or touching the task.
                        if (plan.pending) { plan.auto = oldApp ?? true; plan.autoDb = oldDb ?? true; plan.pending = false; } else return Snapshot();
                        break;
                    default:
                        return new { ok = false, message = "Preferenza non disponibile." };
                }
                // A scheduler failure returns an error object, although preferences may already be
                // saved by Configure's first Save.
                try { Configure(plan); } catch { return new { ok = false, message = "Windows non ha confermato la modifica. Verifica l’Utilità di pianificazione." }; }
                return Snapshot();
            });
        }

        internal object Record(bool app, bool scheduled, Func<object> work) {
            Plan plan = Read();
            // A scheduled call that is not due returns without running work or saving.
            if (scheduled && !plan.Due(app, Now)) return new { skipped = true };
            bool succeeded = false;
            object result;
            try {
                result = work();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // The result is round-tripped through JSON so the ok and latest members of an
                // anonymous object can be read as dictionary entries.
                var values = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(serializer.Serialize(result));
                // Success needs a boolean ok equal to true; a missing or non-boolean ok counts as
                // a failure.
                succeeded = values.ContainsKey("ok") && Equals(values["ok"], true);
                if (app && succeeded && values.ContainsKey("latest")) plan.latest = values["latest"] as string;
                return result;
            } finally {
                // This runs even when work throws, so an exception stamps an error time and starts
                // the one-hour retry delay.
                long now = Now;
                if (app && succeeded) { plan.lastApp = now; plan.lastAppError = 0; }
                else if (app) { plan.lastAppError = now; }
                else if (succeeded) { plan.lastDb = now; plan.lastDbError = 0; }
                else { plan.lastDbError = now; }
                // Save failures from IO or access errors are swallowed so the work's result or
                // exception still reaches the caller.
                try { Save(plan); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>Runs each due check for the scheduled job and returns 1 when one failed, else 0.</summary>
        internal int Tick(Func<object> app, Func<bool> installed, Func<object> db) {
            return Exclusive(delegate {
                Plan plan = Read();
                // Returns 0 without checking when background is off, both auto flags are off, or a
                // migration is pending.
                if (!plan.Requested || plan.pending) return 0;
                int failed = 0;
                if (plan.Due(true, Now)) {
                    // Record saves its own copy of the plan, so failure is detected by re-reading
                    // the file for a nonzero error stamp.
                    try { Record(true, true, app); if (Read().lastAppError != 0) failed = 1; }
                    catch { failed = 1; }
                }
                // installed() is called only when the signature check is due.
                if (plan.Due(false, Now) && installed()) {
                    try { Record(false, true, db); if (Read().lastDbError != 0) failed = 1; }
                    catch { failed = 1; }
                }
                return failed;
            });
        }

        /// <summary>The work of Shield.exe /scheduled, run by the task.</summary>
        internal static int Background() {
            // Returns 2 without checking when this process is not the expected client or runs with
            // administrator rights.
            if (!string.Equals(Assembly.GetExecutingAssembly().Location, Client, StringComparison.OrdinalIgnoreCase)) return 2;
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return 2;
            ClamEngine engine = new ClamEngine(Path.Combine(Data, "ClamAV"));
            return new Schedule(Data).Tick(Updates.Check, () => engine.Status().installed, () => engine.Update(delegate { }, CancellationToken.None));
        }

        /// <summary>
        /// Property names match the JSON keys in aggiornamenti.json.
        /// </summary>
        internal sealed class Plan {
            public bool auto { get; set; }
            public bool autoDb { get; set; }
            public bool installAuto { get; set; }
            public bool background { get; set; }
            public bool registered { get; set; }
            public bool pending { get; set; }
            public long lastApp { get; set; }
            public long lastDb { get; set; }
            public long lastAppError { get; set; }
            public long lastDbError { get; set; }
            public string latest { get; set; }
            /// <summary>
            /// Background work is requested only when background is on and at least one automatic
            /// check is on.
            /// </summary>
            internal bool Requested { get { return background && (auto || autoDb); } }
            internal bool Due(bool app, long now) {
                if (pending || !(app ? auto : autoDb)) return false;
                long last = app ? lastApp : lastDb;
                long error = app ? lastAppError : lastDbError;
                // An invalid forward clock cannot silently disable the schedule.
                if (last > 0 && last <= now && now - last < (app ? 168 : 24) * Hour) return false;
                // An error 30 minutes ago blocks the check, while one 60 minutes or more ago, or a
                // zero or future error stamp, makes it due.
                return error <= 0 || error > now || now - error >= Hour;
            }
        }
    }
}
