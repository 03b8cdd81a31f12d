/*
 * Installs, updates or removes a per-user copy of the app, and does each change so it can be
 * reversed. Run waits for a named mutex that shows the app is not running, then calls Apply. Apply
 * reads the installed version with Installed and extracts the embedded zip into a staging folder
 * with Prepare. It then swaps files through a backup folder and sets the shortcuts, the uninstall
 * registry key and the scheduled task. Each file move, shortcut change and task change pushes its
 * inverse onto one undo stack, which Apply replays in reverse if anything throws. Receipts below
 * 1.0.2 mark an older layout with other executable and shortcut names, which gets extra migration
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace ScudoSetup {
  internal sealed class Deployment {
    private const string Manager="Disinstalla.exe";
    private const string Receipt="Scudo.install";
    private const string ProductId="IxvedorTech.Scudo/";
    private const string Link="Shield - Ixvedor Tech.lnk",OldLink="Scudo - Ixvedor Tech.lnk",OldExe="Scudo.exe";
    private const string KeyName=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\IxvedorTech.Scudo";
    private static readonly Assembly Package=Assembly.GetExecutingAssembly();
    /// <summary>
    /// Payload is the exact set of entries the embedded zip must hold; Payload[0] must stay the
    /// client executable, because Client and Prepare's version check rely on that position.
    /// </summary>
    internal static readonly string[] Payload={"Shield.exe","WebView2Loader.dll","Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","LICENSE.txt","NOTICE.txt","INTER-LICENSE.txt","LUCIDE-LICENSE.txt"};
    /// <summary>
    /// Files adds the uninstaller copy and receipt that Prepare writes, so a staging folder holds
    /// exactly Files; Managed also covers the legacy executable name for checks and cleanup.
    /// </summary>
    private static readonly string[] Files=Payload.Concat(new[]{"Disinstalla.exe","Scudo.install"}).ToArray(), Managed=Files.Concat(new[]{"Scudo.exe"}).ToArray();
    internal readonly string Folder,Client,Desktop,Menu,OldClient,OldDesktop,OldMenu;
    internal readonly Scudo.Schedule Scheduler;private readonly string parent;
    /// <summary>
    /// A null Background keeps the stored plan's background setting; ScheduleError reports a task
    /// that could not be registered after an otherwise successful non-legacy install, which does
    /// not fail Apply.
    /// </summary>
    internal bool? Background;internal bool ScheduleError;
    internal static Version Release{get{return Package.GetName().Version;}}
    internal static string Source{get{return Package.Location;}}
    internal Deployment() : this(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.Programs)) {}
    /// <summary>
    /// Each special folder must be a rooted, non-blank path before anything is derived; parent also
    /// hosts the staging and backup folders, so moves between them stay inside one parent
    /// directory.
    /// </summary>
    private Deployment(string local,string desktop,string menu){foreach(string folder in new[]{local,desktop,menu}) if(string.IsNullOrWhiteSpace(folder)||!Path.IsPathRooted(folder)) throw new IOException("Le cartelle personali di Windows non sono disponibili.");parent=Path.Combine(local,"Programs","Ixvedor Tech");Scheduler=new Scudo.Schedule(Path.Combine(local,"Ixvedor","Scudo"));Folder=Path.Combine(parent,"Scudo");Client=Path.Combine(Folder,Payload[0]);OldClient=Path.Combine(Folder,OldExe);OldDesktop=Path.Combine(desktop,OldLink);OldMenu=Path.Combine(menu,OldLink);Desktop=Path.Combine(desktop,Link);Menu=Path.Combine(menu,Link);}
    private static bool Same(string a,string b){return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// Rejects a path that is a reparse point, such as a junction or symbolic link, so later moves
    /// and deletes act on the folder itself rather than on a redirected target.
    /// </summary>
    private static void CheckPath(string path){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Percorso di installazione reindirizzato. Controlla la cartella di Shield.");}
    /// <summary>
    /// For example, 1.0.1 is legacy, while 1.0.2 and null are not.
    /// </summary>
    private static bool Legacy(Version release){return release!=null&&release<new Version(1,0,2);}
    internal Version Installed(){if(!Directory.Exists(Folder))return null;CheckPath(Folder);if(!Directory.EnumerateFileSystemEntries(Folder).Any())return null;foreach(string name in Managed){string path=Path.Combine(Folder,name);if(File.Exists(path)||Directory.Exists(path))CheckPath(path);}string receipt=Path.Combine(Folder,Receipt);string text=File.Exists(receipt)?File.ReadAllText(receipt):"";Version release;if(!text.StartsWith(ProductId,StringComparison.Ordinal)||!Version.TryParse(text.Substring(ProductId.Length),out release))throw new IOException("La cartella di destinazione non contiene un’installazione riconosciuta di Shield.");string active=Legacy(release)?OldClient:Client;if(Legacy(release)&&File.Exists(Client))throw new IOException("Esiste già un altro Shield.exe nella cartella di destinazione.");if(File.Exists(active)){FileVersionInfo info=FileVersionInfo.GetVersionInfo(active);Version actual=new Version(info.FileMajorPart,info.FileMinorPart,info.FileBuildPart,info.FilePrivatePart);if(Legacy(release)&&(!Legacy(actual)||AssemblyName.GetAssemblyName(active).Name!="Scudo"))throw new IOException("Il programma precedente non corrisponde alla ricevuta di installazione.");if(actual>release)return actual;}return release;}
    /// <summary>
    /// Each entry must be a distinct Payload name of 1 byte to 64 MiB; afterwards none may be
    /// missing, and the client's assembly version must equal this setup's own. The running setup
    /// becomes the uninstaller, and the receipt is written last.
    /// </summary>
    private void Prepare(string stage){HashSet<string> expected=new HashSet<string>(Payload,StringComparer.Ordinal);using(var input=Package.GetManifestResourceStream("Scudo.payload.zip"))using(var zip=new ZipArchive(input,ZipArchiveMode.Read)){foreach(ZipArchiveEntry entry in zip.Entries){if(!expected.Remove(entry.FullName)||entry.Length<1||entry.Length>64*1024*1024)throw new InvalidDataException("Il pacchetto contiene un elemento inatteso.");entry.ExtractToFile(Path.Combine(stage,entry.FullName));}}if(expected.Count!=0||AssemblyName.GetAssemblyName(Path.Combine(stage,Payload[0])).Version!=Release)throw new InvalidDataException("Pacchetto incompleto o versione di Shield incoerente.");File.Copy(Source,Path.Combine(stage,Manager));File.WriteAllText(Path.Combine(stage,Receipt),ProductId+Release);}
    /// <summary>
    /// With save false it only reads: true when the link targets target and has no arguments. Both
    /// COM objects are released in finally blocks even if reading or saving throws.
    /// </summary>
    private bool Shortcut(string path,bool save,string target){dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell",true));try{dynamic link=shell.CreateShortcut(path);try{if(!save)return Same((string)link.TargetPath,target)&&string.IsNullOrEmpty((string)link.Arguments);link.TargetPath=target;link.WorkingDirectory=Folder;link.IconLocation=target+",0";link.Description="Shield · Ixvedor Tech";link.Save();return true;}finally{Marshal.FinalReleaseComObject(link);}}finally{Marshal.FinalReleaseComObject(shell);}}
    private bool OwnsLink(string path,string target){return File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)==0&&Shortcut(path,false,target);}
    internal bool HasDesktop{get{return OwnsLink(Desktop,Client)||OwnsLink(OldDesktop,OldClient);}}
    /// <summary>
    /// A link the app does not own is left alone when disabling but makes enabling throw; an owned
    /// link is kept unchanged when enabling. Deleting saves the bytes first, so undo can recreate
    /// the file with CreateNew. A new link is saved under a random temporary name and then moved
    /// into place, so the final path is never half-written; the temporary file is deleted either
    /// way.
    /// </summary>
    private void SetShortcut(string path,bool enabled,Stack<Action> undo,string oldTarget=null){if(File.Exists(path)){if(!OwnsLink(path,oldTarget??Client)){if(enabled)throw new IOException("Esiste già un collegamento diverso in "+path);return;}if(!enabled){byte[] original=File.ReadAllBytes(path);File.Delete(path);undo.Push(()=>{using(var output=File.Open(path,FileMode.CreateNew,FileAccess.Write,FileShare.None))output.Write(original,0,original.Length);});}return;}if(!enabled)return;string dir=Path.GetDirectoryName(path);Directory.CreateDirectory(dir);string temp=Path.Combine(dir,"Shield-"+Guid.NewGuid().ToString("N")+".lnk");try{Shortcut(temp,true,Client);File.Move(temp,path);undo.Push(()=>File.Delete(path));}finally{File.Delete(temp);}}
    /// <summary>
    /// Refuses a key whose InstallLocation names another folder. previous snapshots the old values:
    /// if writing fails, an absent key is deleted again, otherwise each written value is restored
    /// or removed, and the error is rethrown. EstimatedSize sums Files inside Folder in KiB, so
    /// this must run after the files are in place.
    /// </summary>
    private void Register(bool remove){Dictionary<string,object> previous=new Dictionary<string,object>();using(var old=Registry.CurrentUser.OpenSubKey(KeyName)){if(old!=null){if(!Same(old.GetValue("InstallLocation") as string,Folder))throw new IOException("Windows ha già registrato Shield in una posizione diversa.");foreach(string name in old.GetValueNames())previous[name]=old.GetValue(name);}}if(remove){Registry.CurrentUser.DeleteSubKey(KeyName,false);return;}var values=new Dictionary<string,object>{{"DisplayName","Shield"},{"DisplayVersion",Release.ToString(3)},{"Publisher","Ixvedor Tech"},{"DisplayIcon","\""+Client+"\",0"},{"InstallLocation",Folder},{"NoModify",1},{"NoRepair",1},{"EstimatedSize",(int)(Files.Sum(name=>new FileInfo(Path.Combine(Folder,name)).Length)/1024)},{"UninstallString","\""+Path.Combine(Folder,Manager)+"\" /uninstall"}};try{using(var key=Registry.CurrentUser.CreateSubKey(KeyName))foreach(var value in values)key.SetValue(value.Key,value.Value);}catch{if(previous.Count==0)Registry.CurrentUser.DeleteSubKey(KeyName,false);else using(var key=Registry.CurrentUser.CreateSubKey(KeyName))foreach(string name in values.Keys){if(previous.ContainsKey(name))key.SetValue(name,previous[name]);else key.DeleteValue(name,false);}throw;}}
    /// <summary>
    /// Recording the reverse move lets undo put the file back where it was.
    /// </summary>
    private static void Move(string from,string to,Stack<Action> undo){File.Move(from,to);undo.Push(()=>File.Move(to,from));}
    /// <summary>
    /// Deletes only the known file names, then the directory non-recursively, so a folder with
    /// other content survives; IO and access errors are ignored.
    /// </summary>
    private static void ClearWork(string dir){try{if(!Directory.Exists(dir))return;CheckPath(dir);foreach(string file in Managed)File.Delete(Path.Combine(dir,file));Directory.Delete(dir,false);}catch(IOException){}catch(UnauthorizedAccessException){}}
    /// <summary>
    /// Refuses update or removal with nothing installed, and refuses downgrades or same-version
    /// updates. The task is detached or unregistered before any files move. On a non-legacy update
    /// the desktop link is left as it is; a legacy update keeps one only if an old or new link
    /// existed. The legacy path fails hard on an unconfirmed task and registers the key after it.
    /// On failure the undo steps replay; if any step fails, the backup is kept and its path
    /// reported. Folder deletion succeeds only when the folder is empty.
    /// </summary>
    internal void Apply(bool update,bool remove,bool desktop){Version installed=Installed();bool legacy=Legacy(installed);if(installed==null&&(update||remove))throw new IOException("Shield non risulta installato per questo utente.");if(!remove&&installed!=null&&(Release<installed||(update&&Release==installed)))throw new IOException("Shield è già aggiornato. Non è possibile installare una versione precedente.");Directory.CreateDirectory(parent);CheckPath(parent);string stage=Path.Combine(parent,"Scudo-new-"+Guid.NewGuid().ToString("N"));string backup=Path.Combine(parent,"Scudo-old-"+Guid.NewGuid().ToString("N"));var undo=new Stack<Action>();bool failed=false;try{if(legacy){Action resume=Scheduler.DetachLegacy();if(resume!=null)undo.Push(resume);}else if(remove){try{Scheduler.Unregister();}catch{throw new IOException("Windows non ha confermato la rimozione dell’attività di Shield. Verifica l’Utilità di pianificazione e riprova.");}undo.Push(()=>Scheduler.Configure(Scheduler.Read()));}if(!remove){Directory.CreateDirectory(stage);Prepare(stage);Directory.CreateDirectory(Folder);}Directory.CreateDirectory(backup);if(legacy){if(update)desktop=HasDesktop;SetShortcut(OldMenu,false,undo,OldClient);SetShortcut(OldDesktop,false,undo,OldClient);if(File.Exists(OldClient))Move(OldClient,Path.Combine(backup,OldExe),undo);}if(remove){SetShortcut(Menu,false,undo);SetShortcut(Desktop,false,undo);}foreach(string name in Files){string path=Path.Combine(Folder,name);if(installed!=null&&File.Exists(path))Move(path,Path.Combine(backup,name),undo);if(!remove)Move(Path.Combine(stage,name),path,undo);}if(!remove){SetShortcut(Menu,true,undo);if(!update||legacy)SetShortcut(Desktop,desktop,undo);}if(legacy&&!remove){Scudo.Schedule.Plan previous=Scheduler.Read();Scudo.Schedule.Plan legacyPlan=Scheduler.Read();if(Background!=null)legacyPlan.background=Background.Value;if(installed.Major==0)legacyPlan.pending=true;undo.Push(()=>{try{Scheduler.Unregister();}finally{Scheduler.Save(previous);}});Scheduler.Configure(legacyPlan);if(legacyPlan.Requested&&!legacyPlan.registered)throw new IOException("Windows non ha confermato la nuova attività di Shield.");Register(false);return;}Register(remove);if(!remove)try{Scudo.Schedule.Plan plan=Scheduler.Read();if(Background!=null)plan.background=Background.Value;Scheduler.Configure(plan);ScheduleError=plan.Requested&&!plan.registered;}catch{ScheduleError=true;}}catch{while(undo.Count>0)try{undo.Pop()();}catch{failed=true;}if(failed)throw new IOException("Ripristino incompleto. La copia precedente è in "+backup);throw;}finally{ClearWork(stage);if(!failed)ClearWork(backup);if(remove||installed==null)try{Directory.Delete(Folder,false);}catch(IOException){}catch(UnauthorizedAccessException){}}}
    /// <summary>
    /// Updates retry every 150 ms for up to 30 s while the app holds the mutex; install and removal
    /// give up at once. The mutex is released whether Apply succeeds or throws.
    /// </summary>
    internal void Run(bool update,bool remove,bool desktop){Stopwatch timer=Stopwatch.StartNew();do{bool own;using(var mutex=new Mutex(true,@"Local\IxvedorTech.Scudo.App",out own)){if(own){try{Scudo.Schedule.Exclusive(delegate{Apply(update,remove,desktop);return true;});}finally{mutex.ReleaseMutex();}return;}}if(!update)break;Thread.Sleep(150);}while(timer.Elapsed<TimeSpan.FromSeconds(30));throw new IOException("Chiudi Shield e riprova.");}
    internal static bool RuntimePresent(){string[] roots={@"HKEY_CURRENT_USER\Software\",@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\"};foreach(string root in roots){Version version;if(Version.TryParse(Registry.GetValue(root+@"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}","pv",null) as string,out version)&&version>new Version(0,0,0,0))return true;}return false;}
    /// <summary>
    /// Acts only when running as the installed uninstaller: it copies itself to the temp folder
    /// under a random name and starts that copy with /uninstall, so the installed file is not the
    /// running image. Otherwise it returns false.
    /// </summary>
    internal bool StartTemporaryUninstaller(){if(!Same(Source,Path.Combine(Folder,Manager)))return false;string temp=Path.GetTempPath();string copy=Path.Combine(temp,"Disinstalla-Shield-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(Source,copy);Process.Start(new ProcessStartInfo(copy,"/uninstall"){UseShellExecute=false,WorkingDirectory=temp});return true;}
  }
}
