/*
 * Keeps a per-user JSON plan of automatic-check settings and timestamps, and mirrors it into a
 * Task Scheduler task that runs the client with the scheduled argument. Plan.Due compares the
 * stored millisecond timestamps from Now against fixed intervals and a one-hour retry back-off.
 * Configure saves the plan, then adds or removes the task through TaskEnabled, then saves again
 * with the outcome. OwnedTask guards every task change, so that a same-named task with other
 * actions is never overwritten or deleted. Lock and Exclusive let one process at a time in the
 * session do this work.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.Threading;
namespace Scudo
{
    internal sealed class Schedule
    {
        internal const string Argument = "/scheduled";
        private const long Hour = 3600000;
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Milliseconds since the Unix epoch, in UTC; every timestamp in Plan uses this scale.
        /// </summary>
        internal static long Now { get { return (long)(DateTime.UtcNow - Epoch).TotalMilliseconds; } }
        internal static string Data { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixvedor", "Scudo"); } }
        private static string Client { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ixvedor Tech", "Scudo", "Shield.exe"); } }
        private readonly string file;
        internal sealed class Plan
        {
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
            /// True only when background runs are wanted and at least one of the two automatic
            /// checks is on.
            /// </summary>
            internal bool Requested { get { return background && (auto || autoDb); } }
            /// <summary>
            /// app selects the app check (7-day interval) or the database check (24-hour interval);
            /// a pending plan or a disabled check is never due.
            /// </summary>
            internal bool Due(bool app, long now)
            {
                if (pending || !(app ? auto : autoDb)) { return false; }
                long success = app ? lastApp : lastDb;
                long failure = app ? lastAppError : lastDbError;
                long interval = (app ? 168L : 24L) * Hour;
                // A success within the interval blocks the check; for example, with lastDb twenty
                // hours ago the 24-hour check waits. A zero or future timestamp is ignored, so the
                // check goes ahead.
                if (success > 0 && success <= now && now - success < interval) { return false; }
                // After a failure the next attempt waits one hour; for example, lastDbError thirty
                // minutes ago gives false even if the last success was 25 hours ago.
                return failure <= 0 || failure > now || now - failure >= Hour;
            }
        }
        internal Schedule(string directory) { file = Path.Combine(directory, "aggiornamenti.json"); }
        internal static string TaskName(string sid, bool legacy)
        {
            return "Ixvedor Tech - " + (legacy ? "Scudo" : "Shield") + " - Aggiornamenti " + sid;
        }
        /// <summary>
        /// Tries the session-local named mutex without waiting; an abandoned mutex still counts as
        /// acquired, and a busy one raises IOException.
        /// </summary>
        internal static Mutex Lock()
        {
            var mutex = new Mutex(false, @"Local\IxvedorTech.Scudo.Schedule");
            try { if (mutex.WaitOne(0)) { return mutex; } }
            catch (AbandonedMutexException) { return mutex; }
            mutex.Dispose();
            throw new IOException("Controllo automatico in corso. Riprova fra poco.");
        }
        internal static T Exclusive<T>(Func<T> action)
        {
            // Releases ownership before the using block disposes the handle, even when action
            // throws.
            using (var mutex = Lock()) { try { return action(); } finally { mutex.ReleaseMutex(); } }
        }
        internal Plan Read()
        {
            // With no file yet, both checks default to on and every other field to false, zero or
            // null.
            if (!File.Exists(file)) { return new Plan { auto = true, autoDb = true }; }
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete)) using (var reader = new StreamReader(stream))
            {
                // Files over 8 KB are refused before they are parsed.
                if (stream.Length > 8192) { throw new InvalidDataException(); }
                var stored = new JavaScriptSerializer().Deserialize<Plan>(reader.ReadToEnd());
                // JSON that holds only null deserializes to null, and this is treated as invalid
                // data.
                if (stored == null) { throw new InvalidDataException(); }
                return stored;
            }
        }
        internal void Save(Plan plan)
        {
            string folder = Path.GetDirectoryName(file);
            Directory.CreateDirectory(folder);
            // Refuses to write when the data folder is a junction or symbolic link.
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) { throw new IOException(); }
            string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(plan), new UTF8Encoding(false));
                // The temporary file sits in the same folder, so the target is replaced whole,
                // never half-written. Once moved, the temporary no longer exists, and File.Delete
                // raises no error for a missing file.
                if (File.Exists(file)) { File.Replace(temporary, file, null); } else { File.Move(temporary, file); }
            }
            finally { File.Delete(temporary); }
        }
        /// <summary>
        /// The first Save keeps the settings even if the task call throws; the second records
        /// whether the task really ended up enabled.
        /// </summary>
        internal void Configure(Plan plan) { Save(plan); plan.registered = TaskEnabled(plan.Requested); Save(plan); }
        internal void Unregister()
        {
            try { TaskEnabled(false); }
            catch { if (!File.Exists(file) || Read().registered) { throw; } }
        }
        private static dynamic OwnedTask(dynamic root, string name, string target)
        {
            dynamic existing;
            // Returns null when no task has that name; the COM error code is handled as the
            // FileNotFoundException case is.
            try { existing = root.GetTask(name); }
            catch (FileNotFoundException) { return null; }
            catch (COMException exception) { if (exception.ErrorCode == -2147024894) { return null; } throw; }
            int count = (int)existing.Definition.Actions.Count;
            // Task Scheduler collections start at 1. The task counts as ours only with exactly one
            // exec action whose path matches (case-insensitive) and whose arguments equal Argument
            // exactly.
            if (count != 1 || (int)existing.Definition.Actions[1].Type != 0
                || !string.Equals((string)existing.Definition.Actions[1].Path,
                target, StringComparison.OrdinalIgnoreCase)
                || (string)existing.Definition.Actions[1].Arguments != Argument)
            { throw new IOException("Un’altra attività usa lo stesso nome."); }
            return existing;
        }
        internal Action DetachLegacy()
        {
            string sid;
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            { sid = identity.User.Value; }
            string name = TaskName(sid, true);
            dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
            try
            {
                service.Connect();
                dynamic root = service.GetFolder(@"\");
                dynamic task = OwnedTask(root, name, Path.Combine(Path.GetDirectoryName(Client), "Scudo.exe"));
                if (task == null) { return null; }
                // The XML is read before deletion, so the returned delegate can recreate the older
                // task under the same name and user.
                string xml = task.Xml;
                root.DeleteTask(name, 0);
                return delegate { root.RegisterTask(name, xml, 2, sid, null, 3, null); };
            }
            finally { Marshal.FinalReleaseComObject(service); }
        }
        private static bool TaskEnabled(bool enable)
        {
            // Enabling without an installed client registers nothing and reports false.
            if (enable && !File.Exists(Client)) { return false; }
            string sid; using (var identity = WindowsIdentity.GetCurrent()) { sid = identity.User.Value; }
            string name = TaskName(sid, false);
            dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
            try
            {
                service.Connect();
                dynamic root = service.GetFolder(@"\");
                dynamic task = OwnedTask(root, name, Client);
                if (!enable)
                {
                    if (task != null) { root.DeleteTask(name, 0); }
                    return false;
                }
                // Creates when no owned task exists, updates otherwise.
                int mode = task == null ? 2 : 4;
                dynamic registered;
                try { registered = root.RegisterTaskDefinition(name,
                    Definition(service, sid, true), mode, sid, null, 3, null); }
                catch (UnauthorizedAccessException)
                {
                    // If the logon trigger is refused, registration is retried with only the
                    // hourly trigger.
                    registered = root.RegisterTaskDefinition(name,
                        Definition(service, sid, false), mode, sid, null, 3, null);
                }
                return (bool)registered.Enabled;
            }
            finally { Marshal.FinalReleaseComObject(service); }
        }
        internal static object Definition(dynamic service, string sid, bool atLogin)
        {
            dynamic definition = service.NewTask(0);
            definition.RegistrationInfo.Author = "Ixvedor Tech";
            definition.RegistrationInfo.Description = "Shield controlla le scadenze locali. Verifica le firme ogni giorno e il catalogo dell’app ogni sette giorni su ixvedor.it.";
            definition.Principal.UserId = sid; definition.Principal.LogonType = 3; definition.Principal.RunLevel = 0;
            definition.Settings.StartWhenAvailable = true; definition.Settings.DisallowStartIfOnBatteries = false;
            definition.Settings.StopIfGoingOnBatteries = false; definition.Settings.MultipleInstances = 2;
            definition.Settings.ExecutionTimeLimit = "PT45M";
            dynamic clock = definition.Triggers.Create(1);
            // Local time with no offset, two minutes from now, so the first run falls soon after
            // registration.
            clock.StartBoundary = DateTime.Now.AddMinutes(2).ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            clock.Repetition.Interval = "PT1H";
            // Adds a logon trigger for the same user, delayed two minutes after sign-in.
            if (atLogin) { var logon = definition.Triggers.Create(9); logon.UserId = sid; logon.Delay = "PT2M"; }
            var action = definition.Actions.Create(0); action.Path = Client;
            action.Arguments = Argument;
            action.WorkingDirectory = Path.GetDirectoryName(Client);
            return definition;
        }
    }
}
