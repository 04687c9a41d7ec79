/*
 * Runs a set of file tools as keyed jobs: a scan builds a preview of rows, metrics and warnings
 * and may store a plan, and a later apply call on a new key takes that plan over and carries it
 * out. Jobs sit in one dictionary guarded by a lock, and a new scan or apply is refused while any
 * job is still running. Status, cancel, release and page calls read or flag a job while its own
 * call is still working on it. Each scan records every file's size and write time, and later reads
 * or moves recheck them. Copied files, segments and rejoined files are written to a temporary
 * file, checked with SHA-256 and only then moved to their final name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;


internal class Bridge {
  /// <summary>
  /// Jobs keyed by the caller's key; every read and write of the dictionary happens under
  /// lock(fileJobs), and at most 8 jobs are kept.
  /// </summary>
  private readonly Dictionary<string, FJob> fileJobs = new Dictionary<string, FJob>();
  /// <summary>
  /// Only actions starting with "files." reach the tools, and only when Edition.Group is "files" or
  /// "all"; every other request throws.
  /// </summary>
  public object Dispatch(string action, Dictionary<string, object> a) {
    if (action.StartsWith("files.") && (Edition.Group == "files" || Edition.Group == "all")) return Files(action, a);
    throw new InvalidOperationException("Azione non disponibile.");
  }
  /// <summary>
  /// Returns the value's ToString(), or the fallback when the key is missing or maps to null; for
  /// example a numeric 5 becomes "5".
  /// </summary>
  private static string FVal(Dictionary<string, object> a, string key, string fallback="") {
    object value;
    return a.TryGetValue(key, out value) && value != null ? value.ToString() : fallback;
  }
  /// <summary>
  /// A missing key parses the fallback, so the fallback must lie in range; non-integers and
  /// out-of-range values throw, for example limit "5000" against max 1000.
  /// </summary>
  private static int FInt(Dictionary<string, object> a, string key, int fallback, int min, int max) {
    int value; if (!int.TryParse(FVal(a,key,fallback.ToString()), out value) || value<min || value>max) throw new ArgumentException("Valore non valido. Usa un intero da "+min+" a "+max+"."); return value;
  }
  /// <summary>
  /// Short actions are answered inside the lock; scan and apply only register their job there and
  /// then run outside it, so status and cancel calls can reach the job while it works.
  /// </summary>
  private object Files(string action, Dictionary<string, object> a) {
    if (action=="files.special") return FSpecial();
    // Every action except files.special needs a key of 1 to 64 letters, digits or hyphens.
    string key=FVal(a,"key",""); if (!Regex.IsMatch(key,"^[A-Za-z0-9-]{1,64}$")) throw new ArgumentException("Operazione non valida.");
    FJob j;
    lock (fileJobs) {
      fileJobs.TryGetValue(key,out j);
      // Unknown keys give null; Step and File are volatile so the worker's latest values are read.
      if (action=="files.status") return j==null ? null : new {step=j.Step,file=j.File,done=j.Done,total=j.Total};
      // Both actions return true even for an unknown key. Cancel sets the flag that Check turns
      // into an exception; release removes an idle job at once, or marks a running one so the
      // finally block of its own call removes it.
      if (action=="files.cancel" || action=="files.release") { if (j!=null) { if (action=="files.cancel") j.Cancel=true; else if (!j.Running) fileJobs.Remove(key); else j.Release=true; } return true; }
      if (action=="files.page") {
        if (j==null || j.Running) throw new InvalidOperationException("Analisi non disponibile. Ripeti il controllo.");
        int offset=FInt(a,"offset",0,0,int.MaxValue), limit=FInt(a,"limit",20,1,1000);
        string q=FVal(a,"q","").Trim(), choice=FVal(a,"choice","");
        // Matches is rebuilt only when the query or choice changes. Query and Choice start null,
        // so the first page always builds it. A row matches when its category equals the choice
        // and any cell contains the query, ignoring case.
        if (q!=j.Query || choice!=j.Choice) { j.Matches=(choice=="" && q=="" ? j.Rows : j.Rows.Where(r=>(choice=="" || j.Category(r)==choice) && (q=="" || r.Any(s=>s.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0))).ToList()); j.Query=q; j.Choice=choice; }
        // The offset is clamped to the match count: with 25 matches, offset 40 and limit 20, first
        // is 25 and the page is empty.
        int first=Math.Min(j.Matches.Count,offset);
        return new {count=j.Matches.Count,rows=j.Matches.GetRange(first,Math.Min(limit,j.Matches.Count-first))};
      }
      if (action!="files.scan" && action!="files.apply") throw new ArgumentException("Operazione sconosciuta.");
      // For apply, the plan moves from the previous preview job to the new one, and the old job's
      // Apply and Plan are cleared, so a preview can be applied only once. When 8 jobs are stored,
      // the first key the dictionary enumerates is dropped.
      if (j!=null || fileJobs.Values.Any(v=>v.Running)) throw new InvalidOperationException("È già in corso un'operazione. Attendi il completamento."); j=new FJob(); if (action=="files.apply") { FJob old; if (!fileJobs.TryGetValue(FVal(a,"previous",""),out old) || old.Apply=="" || old.Plan==null) throw new InvalidOperationException("Esegui di nuovo l’anteprima prima di continuare."); j.Plan=old.Plan; old.Apply=""; old.Plan=null; } if (fileJobs.Count>=8) fileJobs.Remove(fileJobs.Keys.First()); fileJobs.Add(key,j);
    }
    // A cancelled run returns the summary of a fresh job titled as interrupted. Any failure marks
    // the job for release, and finally clears Running and removes released jobs under the lock.
    try { if (action=="files.scan") FScan(a,j); else FExecute(j); return j.Summary(); }
    catch (OperationCanceledException) { j.Release=true; return new FJob{Title="Analisi interrotta"}.Summary(); }
    catch { j.Release=true; throw; }
    finally { lock (fileJobs) { j.Running=false; if (j.Release) fileJobs.Remove(key); } }
  }
  // Percorsi speciali del sistema dell'utente.
  private static object FSpecial() {
    var result=new Dictionary<string,string>{
      {"Desktop",Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)},
      {"Documenti",Environment.GetFolderPath(Environment.SpecialFolder.Personal)},
      {"Immagini",Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)},
      {"Musica",Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)},
      {"Video",Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)}};
    // Asks the shell for the known folder with this ID. A return of 0 means success, and the
    // returned string memory is freed in the finally block.
    IntPtr download; Guid downloads=new Guid("374DE290-123F-4565-9164-39C4925E467B");
    if (SHGetKnownFolderPath(downloads,16384,IntPtr.Zero,out download)==0) {
      try { result.Add("Download",Marshal.PtrToStringUni(download)); }
      finally { Marshal.FreeCoTaskMem(download); }
    }
    // Only folders that exist are returned, as label and path pairs.
    return result.Where(r=>Directory.Exists(r.Value)).Select(r=>new {label=r.Key,path=r.Value}).ToArray();
  }
  /// <summary>
  /// Date holds UTC last-write ticks; Day turns them into a local yyyy-MM-dd string, which rename
  /// patterns and the organizer's year and month folders use.
  /// </summary>
  private sealed class FItem { public string Src,Rel,Dest; public long Size,Date; public bool Directory; public string Day { get { return new DateTime(Date,DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd"); } } }
  /// <summary>
  /// Kind selects the executor; Root is the output folder, or the rejoined file for a join;
  /// PartSize and Hash are used only by split and join.
  /// </summary>
  private sealed class FPlan { public string Kind,Root; public long PartSize; public string Hash; public bool Rename; public List<FItem> Items=new List<FItem>(); }
  /// <summary>
  /// Index written beside the segments and read back by the join preview; SHA256 is the digest of
  /// the whole original file.
  /// </summary>
  private sealed class FManifest { public int Version { get; set; } public string Name { get; set; } public long Size { get; set; } public long PartSize { get; set; } public string SHA256 { get; set; } }
  private sealed class FJob {
    /// <summary>
    /// These flags and strings are written by one thread and read by others through status and
    /// cancel.
    /// </summary>
    public volatile bool Running=true,Cancel,Release; public volatile string Step="Preparazione",File="";
    /// <summary>
    /// A non-empty Apply means Plan is ready to execute; FScan and FExecute set the label.
    /// </summary>
    public string Title="",Output="",Apply="";
    public long Done,Total;
    public List<string[]> Rows=new List<string[]>();
    /// <summary>
    /// One 256 KiB buffer per job, shared by every stream operation of that job, since its reads
    /// run one after another.
    /// </summary>
    public readonly byte[] Buffer=new byte[262144];
    public FPlan Plan;
    public string[] Columns;
    /// <summary>
    /// Column index used to group rows into choices; -1 disables the choices list.
    /// </summary>
    public int Facet=-1;
    public string FacetName;
    public List<object> Sources=new List<object>(),Metrics=new List<object>();
    public List<string> Warnings=new List<string>();
    public int Problems;
    public List<string[]> Matches;
    public string Query,Choice;
    /// <summary>
    /// Problems counts every warning, but only the first 20 messages are kept.
    /// </summary>
    public void Warn(string message) { Problems++; if (Warnings.Count<20) Warnings.Add(message); }
    public void Check() { if (Cancel) throw new OperationCanceledException(); }
    /// <summary>
    /// Resets progress counters for a new phase; Total is in bytes or items depending on the
    /// caller.
    /// </summary>
    public void Begin(string label,long total) { Done=0; Total=total; File=""; Step=label; }
    public void Number(string label,object value) { Metrics.Add(new {label,value,bytes=false}); }
    public void Size(string label,long value) { Metrics.Add(new {label,value,bytes=true}); }
    public object Summary() {
      // Choices list each category with its row count, and only when a facet column is set.
      var categories=Facet<0 ? null : Rows.GroupBy(r=>Category(r)).Select(g=>new {value=g.Key,count=g.Count()}).ToArray();
      return new {title=Title,output=Output,apply=Apply,columns=Columns,facet=FacetName,choices=categories,sources=Sources,count=Rows.Count,metrics=Metrics,warnings=Warnings,problems=Problems};
    }
    public string Category(string[] row) {
      if (Facet<0) return row[0];
      // Every "Errore · message" cell falls into one "Errore" category, so differing messages
      // don't create separate choices.
      string value=row[Facet]; return value.StartsWith("Errore · ",StringComparison.Ordinal) ? "Errore" : value;
    }
  }
  [DllImport("shell32.dll",SetLastError=false)]
  private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid,uint flags,IntPtr token,out IntPtr path);
  /// <summary>
  /// Used only for sectors per cluster and bytes per sector, to get the cluster size.
  /// </summary>
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
  private static extern bool GetDiskFreeSpace(string root,out uint sectors,out uint perSector,out uint free,out uint clusters);
  /// <summary>
  /// FBlocked marks links and content that is not stored locally; paths carrying either attribute
  /// are refused.
  /// </summary>
  private const long FMiB = 1048576; private const FileAttributes FBlocked = FileAttributes.ReparsePoint | FileAttributes.Offline;
  /// <summary>
  /// Accepts only a drive letter, a colon and a separator, with no later colon, so UNC paths and
  /// stream names fail. GetFullPath resolves ".." segments. Network drives are refused, and
  /// trailing separators are trimmed except on a root such as "C:\".
  /// </summary>
  private static string FLocal(string path) {
    if (!Regex.IsMatch(path,@"^[A-Za-z]:[\\/]") || path.Substring(2).Contains(":")) throw new IOException("Scegli un file o una cartella su un’unità locale.");
    path=Path.GetFullPath(path);
    if (new DriveInfo(Path.GetPathRoot(path)).DriveType==DriveType.Network) throw new IOException("Le unità di rete non sono supportate.");
    return path.Length<=3 ? path : path.TrimEnd(Path.DirectorySeparatorChar);
  }
  private static bool FOutside(string parent,string other) {
    // The trailing separator stops sibling prefixes matching: "C:\Foto2\" does not start with
    // "C:\Foto\", so it is outside. Equal paths count as inside.
    string p=parent.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,o=other.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
    return !o.StartsWith(p,StringComparison.OrdinalIgnoreCase);
  }
  private static void FPlainPath(string path) {
    // Checks the path and each ancestor up to the root; GetDirectoryName of a root returns null,
    // which ends the loop.
    for (; !string.IsNullOrEmpty(path); path = Path.GetDirectoryName(path))
      if ((File.GetAttributes(path) & FBlocked)!=0) throw new IOException("Collegamento o contenuto non disponibile localmente: "+path);
  }
  private static void FName(string name) {
    // Rejects empty names, names over 255 characters, trailing dots or spaces, invalid characters
    // and reserved device names, even with an extension such as "NUL.txt" or "com1 .log".
    if (string.IsNullOrWhiteSpace(name) || name.Length>255 || name.TrimEnd('.',' ')!=name || name.IndexOfAny(Path.GetInvalidFileNameChars())>=0 || Regex.IsMatch(name,@"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³]|CONIN\$|CONOUT\$) *(\.|$)",RegexOptions.IgnoreCase)) throw new IOException("Nome non valido per Windows: "+name);
  }
  private static void FFreeName(string path) { FName(Path.GetFileName(path)); if (File.Exists(path) || Directory.Exists(path)) throw new IOException("Esiste già un file o una cartella con questo nome: "+path); }
  /// <summary>
  /// Snapshots size and UTC write time so FRecheck can detect later changes.
  /// </summary>
  private static FItem FDescribe(string path,string relative) {
    var info=new FileInfo(path); if ((info.Attributes & FBlocked)!=0 || !info.Exists) throw new IOException("File non disponibile: "+path);
    return new FItem {Src=path,Rel=relative,Date=info.LastWriteTimeUtc.Ticks,Size=info.Length};
  }
  private static void FRecheck(FItem item) {
    // Runs before each read or move; any change in existence, size or write time since the scan
    // aborts that item.
    FPlainPath(item.Src); var info=new FileInfo(item.Src);
    if (!info.Exists || info.LastWriteTimeUtc.Ticks!=item.Date || info.Length!=item.Size) throw new IOException("È cambiato dall’anteprima. Ripeti il controllo: "+item.Src);
  }
  /// <summary>
  /// Only these exception types become per-item warnings; any other exception propagates and ends
  /// the whole operation.
  /// </summary>
  private static bool FAccessError(Exception e) { return e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException; }
  /// <summary>
  /// Depth-first walk with an explicit stack; errors on one entry or folder are warned and skipped.
  /// </summary>
  private static List<FItem> FWalk(FJob j,string root,bool recurse,bool keepDirs) {
    var rows=new List<FItem>();
    var pending=new Stack<string>(); pending.Push(root); string rootPrefix=root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
    while (pending.Count>0) {
      j.Check(); string folder=pending.Pop(); j.File=folder;
      try {
        FPlainPath(folder);
        foreach (var item in new DirectoryInfo(folder).EnumerateFileSystemInfos()) {
          // Done is reset only by Begin, which FScan calls once, so the 250000 limit covers all
          // sources and the copy-verify target together.
          j.Check(); if (j.Done>=250000) throw new InvalidOperationException("Troppi elementi per una singola analisi. Seleziona meno cartelle o una sottocartella.");
          try {
            // With recurse false, subfolders are skipped, so renaming touches only the top level.
            if (item is DirectoryInfo && !recurse) continue;
            if ((item.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint | FileAttributes.Offline))!=0) { j.Warn("Escluso (di sistema, nascosto, collegamento o solo online): "+item.FullName); continue; }
            // Entries are relative to the walked root, for example "C:\Foto\a\b.jpg" under
            // "C:\Foto" gives "a\b.jpg".
            string relative=item.FullName.Substring(rootPrefix.Length);
            // keepDirs records folders as items so backups recreate empty folders too.
            if (item is DirectoryInfo) { pending.Push(item.FullName); if (keepDirs) rows.Add(new FItem {Src=item.FullName,Rel=relative,Directory=true}); }
            else rows.Add(FDescribe(item.FullName,relative));
            j.Done++;
          } catch (Exception e) { if (!FAccessError(e)) throw; j.Warn(item.FullName+" · "+e.Message); }
        }
      } catch (Exception e) { if (!FAccessError(e)) throw; j.Warn(folder+" · "+e.Message); }
    }
    // Sorting by relative path ignoring case gives a stable order for rows, numbering and copying.
    rows.Sort((x,y)=>StringComparer.OrdinalIgnoreCase.Compare(x.Rel,y.Rel));
    return rows;
  }
  /// <summary>
  /// Sums sizes rounded up to whole clusters: with 4096-byte clusters a 5000-byte file needs 8192
  /// and an empty file needs 0. If the cluster query fails, raw byte counts are used. Returns true
  /// only when everything fits and no file breaks a FAT size limit.
  /// </summary>
  private static bool FCapacity(FJob j, string target, IEnumerable<long> sizes, bool report) {
    var drive=new DriveInfo(Path.GetPathRoot(target));
    long free=drive.AvailableFreeSpace, needed=0;
    uint sectors,bytesPerSector,freeClusters,clusters;
    long cluster=GetDiskFreeSpace(drive.Name,out sectors,out bytesPerSector,out freeClusters,out clusters) ? (long)sectors*bytesPerSector : 1;
    string format=drive.DriveFormat; int tooLarge=0;
    foreach (var value in sizes) {
      needed+=((value+cluster-1)/cluster)*cluster;
      // Files over 4294967295 bytes are counted as too large only on FAT or FAT32.
      if (value>uint.MaxValue && (format=="FAT32" || format=="FAT")) tooLarge++;
    }
    if (report) { j.Size("Spazio stimato",needed); j.Size("Libero · "+format,free); if (needed<=free) j.Size("Libero dopo la copia",free-needed); else j.Size("Spazio mancante",needed-free); }
    if (needed>free) j.Warn("Spazio libero insufficiente nell’unità scelta.");
    if (tooLarge>0) j.Warn(tooLarge+" file superano il limite di 4 GB dell’unità "+format+". Usa File Splitter oppure scegli un’altra unità.");
    return tooLarge==0 && needed<=free;
  }
  private static void FScan(Dictionary<string,object> a,FJob j) {
    // Backup and PC transfer share one path, recording folders and prefixing each source with its
    // own label.
    string tool=FVal(a,"id",""); bool backup=tool=="easy-backup" || tool=="trasloco-pc", rename=tool=="rename";
    // The duplicate finder, and renaming the originals in place, take no target.
    string target=(tool=="duplicate-finder" || (rename && FVal(a,"mode","")=="original")) ? "" : FLocal(FVal(a,"target",""));
    if (target!="") { FPlainPath(target); if (!Directory.Exists(target)) throw new IOException("Scegli una cartella di destinazione disponibile."); }
    if (tool=="file-split") { FSplitPlan(a,j,target); return; }
    var sources=((System.Collections.IEnumerable)a["sources"]).Cast<object>().Select(o=>FLocal(o.ToString())).ToList();
    if (sources.Count==0 || sources.Count>100) throw new ArgumentException("Scegli da 1 a 100 cartelle.");
    if ((rename || tool=="copy-verify") && sources.Count!=1) throw new ArgumentException("Scegli una singola cartella.");
    var all=new List<FItem>(); var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); j.Begin("Analisi degli elementi",0);
    for (int n=0;n<sources.Count;n++) {
      string src=sources[n]; FPlainPath(src); if (!Directory.Exists(src)) throw new IOException("Cartella non disponibile: "+src);
      // Sources may not repeat or contain each other: "D:\Foto" and "D:\Foto\2020" are rejected,
      // in either order.
      foreach (var other in sources.Take(n)) if (!FOutside(src,other) || !FOutside(other,src)) throw new IOException("Hai già selezionato questa cartella o una sua sottocartella.");
      // The target may not lie inside a source; for copy-verify a source may not lie inside the
      // target either. The space check is exempt.
      if (target!="" && (!FOutside(src,target) || ((tool=="copy-verify") && !FOutside(target,src)))) if (tool!="usb-space") throw new IOException("Scegli una destinazione separata dalla cartella di origine.");
      var rows=FWalk(j,src,!rename,backup);
      if (backup || tool=="usb-space" || tool=="folder-organizer") j.Sources.Add(new {path=src,count=rows.Count(f=>!f.Directory),bytes=rows.Sum(f=>f.Size)});
      if (backup) {
        // A drive root "E:\" is labelled "Disco E". Equal labels get a suffix: a second "Foto"
        // becomes "Foto (2)".
        string label=src.Length==3 ? "Disco "+src.Substring(0,1) : Path.GetFileName(src), folder=label; int n2=2;
        while (!names.Add(folder)) folder=label+" ("+n2+++")";
        // Prefixing keeps each source under its own top-level folder in the copy.
        foreach (var item in rows) item.Rel=Path.Combine(folder,item.Rel);
        // The source root itself becomes a directory item, so its labelled folder is created.
        all.Add(new FItem {Src=src,Rel=folder,Directory=true});
      }
      all.AddRange(rows);
    }
    int files=all.Count(f=>!f.Directory); long bytes=all.Sum(f=>f.Size);
    j.Number("File rilevati",files);
    if (tool=="duplicate-finder") { FDups(j,all); return; }
    if (tool=="copy-verify") { FCompare(j,all,FWalk(j,target,true,false)); return; }
    // Rows list files largest first, with each file's type and whether it exceeds the FAT limit.
    if (tool=="usb-space") { j.Size("Dimensione file",bytes); bool ok=FCapacity(j,target,all.Select(f=>f.Size),true); j.Title=files==0 ? "Nessun file da copiare" : (!ok ? "La copia non entrerebbe nell’unità" : (j.Problems>0 ? "C’è spazio per i file analizzati. Controlla le esclusioni" : "C’è spazio per i file analizzati")); j.Columns=new[]{"File","Dimensione in byte","Tipo","Dimensione su FAT32"}; j.Facet=2; j.FacetName="Tipo"; foreach (var f in all.OrderByDescending(f=>f.Size)) j.Rows.Add(new[] {f.Src,f.Size.ToString(),FCategory(f.Src),f.Size>uint.MaxValue ? "Oltre il limite" : "Entro il limite"}); return; }
    if (!backup && !rename && tool!="folder-organizer") throw new ArgumentException("Strumento non riconosciuto.");
    j.Size("Dimensione file",bytes); if (files==0) { j.Title="Nessun file disponibile"; return; }
    // sources[0] is the root only for in-place rename, which allows a single source.
    FCopyPlan(a,j,all,sources[0],target,tool);
  }
  /// <summary>
  /// Reads exactly size bytes into the hash and, when given, the output; a file that ends early
  /// throws. Done advances by bytes read.
  /// </summary>
  private static void FStream(FJob j,Stream input,Stream output,HashAlgorithm hash,long size) {
    byte[] buffer=j.Buffer;
    while (size>0) {
      j.Check(); int read=input.Read(buffer,0,(int)Math.Min(size,buffer.Length)); if (read==0) throw new EndOfStreamException("File incompleto.");
      hash.TransformBlock(buffer,0,read,null,0); if (output!=null) output.Write(buffer,0,read); size-=read; j.Done+=read;
    }
  }
  /// <summary>
  /// Finishes the hash and returns uppercase hex without dashes, the format the index check
  /// expects.
  /// </summary>
  private static string FDigest(HashAlgorithm hash) { hash.TransformFinalBlock(new byte[0],0,0); return BitConverter.ToString(hash.Hash).Replace("-",""); }
  private static string FHash(FJob j,FItem item) { return FHash(j,item,null); }
  /// <summary>
  /// With a copy stream, the bytes that are hashed are the same ones written, so the copy and its
  /// expected digest come from one read.
  /// </summary>
  private static string FHash(FJob j,FItem item,Stream copy) { j.Check(); j.File=item.Src; FRecheck(item); using (var input=File.OpenRead(item.Src)) using (var sha=SHA256.Create()) { FStream(j,input,copy,sha,item.Size); return FDigest(sha); } }
  private static void FDups(FJob j,List<FItem> items) {
    // Only sizes shared by two or more files can hold duplicates, so only those files are hashed,
    // largest sizes first.
    var groups=items.GroupBy(f=>f.Size).Where(g=>g.Count()>1).OrderByDescending(g=>g.Key).ToList();
    j.Begin("Confronto SHA-256",groups.Sum(g=>g.Key*g.Count()));
    int groupsFound=0,extra=0; long wasted=0;
    j.Columns=new[] {"Gruppo","File identico","Byte","SHA-256","Copie nel gruppo"}; j.FacetName="Gruppo";
    foreach (var group in groups) {
      var byHash=new Dictionary<string,List<FItem>>();
      foreach (var item in group) {
        try { string h=FHash(j,item); if (!byHash.ContainsKey(h)) byHash.Add(h,new List<FItem>()); byHash[h].Add(item); }
        catch (Exception e) { if (!FAccessError(e)) throw; j.Warn(item.Src+" · "+e.Message); }
      }
      foreach (var match in byHash.Where(h=>h.Value.Count>1)) {
        // Three identical 10 MB files give one group, 2 extra copies and 20 MB of repeated data.
        groupsFound++; extra+=match.Value.Count-1; wasted+=(match.Value.Count-1)*group.Key;
        foreach (var item in match.Value) j.Rows.Add(new[] {groupsFound.ToString(),item.Src,group.Key.ToString(),match.Key,match.Value.Count.ToString()});
      }
    }
    j.Number("Gruppi",groupsFound); j.Number("Copie aggiuntive",extra); j.Size("Dati ripetuti",wasted); j.Title=groupsFound==0 ? "Nessun duplicato fra i file letti" : "File con lo stesso contenuto";
  }
  private static void FCompare(FJob j,List<FItem> first,List<FItem> second) {
    j.Begin("Verifica SHA-256",first.Sum(f=>f.Size)+second.Sum(f=>f.Size));
    // Copy files are matched to originals by relative path ignoring case; entries left over at the
    // end exist only in the copy.
    var remaining=second.ToDictionary(f=>f.Rel,StringComparer.OrdinalIgnoreCase); int same=0,mismatch=0,missing=0,unread=0;
    j.Columns=new[] {"Esito","Percorso relativo","Originale (byte)","Copia (byte)"}; j.Facet=0; j.FacetName="Esito";
    foreach (var item in first) {
      j.Check(); FItem copy; string result;
      // Files not hashed still add their bytes to Done, so progress can reach Total. Identical
      // files produce no row.
      if (!remaining.TryGetValue(item.Rel,out copy)) { missing++; result="Mancante"; j.Done+=item.Size; }
      else { remaining.Remove(item.Rel); try { if (item.Size!=copy.Size) { j.Done+=item.Size+copy.Size; result="Dimensione diversa"; mismatch++; } else if (FHash(j,item)!=FHash(j,copy)) { result="Contenuto diverso"; mismatch++; } else { same++; continue; } } catch (Exception e) { if (!FAccessError(e)) throw; j.Warn(item.Rel+" · "+e.Message); result="Non letto"; unread++; } }
      j.Rows.Add(new[] {result,item.Rel,item.Size.ToString(),copy==null ? "" : copy.Size.ToString()});
    }
    foreach (var item in remaining.Values) j.Rows.Add(new[] {"Solo nella copia",item.Rel,"",item.Size.ToString()});
    j.Number("Identici",same); j.Number("Mancanti",missing); j.Number("Diversi",mismatch); j.Number("Solo nella copia",remaining.Count); if (unread>0) j.Number("Non letti",unread);
    // Any row means differences. Otherwise warnings give a partial check, and zero matches means
    // nothing was comparable.
    j.Title=j.Rows.Count>0 ? "Differenze rilevate" : (j.Problems>0 ? "Controllo parziale" : (same==0 ? "Nessun file confrontabile" : "Tutti i file corrispondono"));
  }
  private static string FCategory(string name) {
    // The extension is lowercased, so "IMG.JPG" gives "jpg" and "Immagini".
    string ext=Path.GetExtension(name).TrimStart('.').ToLowerInvariant(); if (ext=="") return "Senza estensione";
    string[] groups={"Immagini","jpg jpeg png webp bmp tif tiff gif svg heic heif avif raw dng","Video","avi mp4 mov m4v flv mpg mpeg mkv webm mts wmv","Audio","flac mp3 wav ogg wma aac m4a","Archivi","zip gz tar rar 7z bz2 xz","Documenti","doc docx pdf txt xls xlsx ods odt ppt pptx csv rtf epub md"};
    // Padding both sides with spaces matches whole words only, so an extension "g" does not match
    // "jpg".
    for (int i=0;i<groups.Length;i+=2) if ((" "+groups[i+1]+" ").Contains(" "+ext+" ")) return groups[i];
    return "Altro";
  }
  /// <summary>
  /// Name is the label, local time as yyyy-MM-dd HHmmss and four hex characters from a new GUID, so
  /// repeated runs get separate folders.
  /// </summary>
  private static string FNewFolder(string target,string name) { return Path.Combine(target,name+" "+DateTime.Now.ToString("yyyy-MM-dd HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,4)); }
  private static void FCopyPlan(Dictionary<string,object> a,FJob j,List<FItem> items,string root,string target,string kind) {
    bool rename=kind=="rename", organize=kind=="folder-organizer";
    // Renaming changes the originals only with no target; otherwise renamed copies go to a new
    // folder.
    var p=new FPlan {Kind=kind,Rename=rename && target==""};
    string folderLabel=rename ? "Rinominati" : (organize ? "Ordinati" : (kind=="trasloco-pc" ? "PC Transfer" : "Backup"));
    string destination=p.Rename ? root : FNewFolder(target,folderLabel);
    string pattern=FVal(a,"pattern","{nome}-{n}"); if (rename && (pattern.Length>120 || pattern.Trim()=="")) throw new ArgumentException("Inserisci un modello di nome valido.");
    // Numbers are zero-padded to digits: 7 with 3 digits gives "007", while 1234 keeps all four.
    string order=FVal(a,"order","name"); int sequence=FInt(a,"start",1,0,999999),digits=FInt(a,"digits",3,1,8);
    // Date order sorts by write time; otherwise the walk's path order is kept.
    if (rename && order=="date") items=items.OrderBy(f=>f.Date).ToList();
    string groupBy=FVal(a,"group","type-date"); int planned=0,invalid=0; var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var groupUse=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
    j.Columns=new[] {"Origine",p.Rename ? "Nuovo nome" : "Copia relativa","Esito"}; j.Facet=2; j.FacetName="Esito";
    foreach (var item in items) {
      j.Check(); string outName=item.Rel, current=Path.GetFileName(item.Rel), result="Pronto";
      try {
        if (rename) {
          string stem=Path.GetFileNameWithoutExtension(current), ext=Path.GetExtension(current);
          string number=(sequence++).ToString("D"+digits);
          // With pattern "{nome}-{n}", file "mare.jpg", start 1 and 3 digits the name is
          // "mare-001.jpg". The extension is always kept, and spaces are trimmed before it.
          outName=Regex.Replace(pattern,@"\{(nome|data|n)\}",m=>m.Value=="{nome}" ? stem : (m.Value=="{n}" ? number : item.Day)).Trim()+ext;
          FName(outName);
        }
        if (organize) {
          // Day "yyyy-MM-dd" becomes a year folder with a month folder inside, from characters 0
          // to 3 and 5 to 6.
          string category=FCategory(current), day=Path.Combine(item.Day.Substring(0,4),item.Day.Substring(5,2));
          // Accepted groupings are type, date and date-type; any other value puts type first and
          // date inside it.
          string groupPath=groupBy=="type" ? category : (groupBy=="date" ? day : (groupBy=="date-type" ? Path.Combine(day,category) : Path.Combine(category,day)));
          string key=outName=Path.Combine(groupPath,current); int n;
          if (!groupUse.TryGetValue(key,out n)) n=1;
          while (names.Contains(outName)) outName=Path.Combine(groupPath,Path.GetFileNameWithoutExtension(current)+" ("+(++n)+")"+Path.GetExtension(current));
          groupUse[key]=n; if (n>1) result="Nome adattato";
        }
        item.Dest=Path.Combine(destination,outName);
        // Folders must stay under 248 characters and files under 260; for copies a file's folder
        // may be at most 242.
        if (item.Dest.Length>=(item.Directory ? 248 : 260) || (!p.Rename && !item.Directory && Path.GetDirectoryName(item.Dest).Length>242)) throw new IOException("Percorso di destinazione troppo lungo");
        // Output names are unique ignoring case; a clash is an error for that item.
        if (!names.Add(outName)) throw new IOException("Nome ripetuto. Aggiungi {n} al modello");
        // A name that stays the same is left out of the plan; in-place renames need a free name.
        if (p.Rename && string.Equals(item.Dest,item.Src,StringComparison.OrdinalIgnoreCase)) { result="Invariato"; }
        else { if (p.Rename) FFreeName(item.Dest); p.Items.Add(item); if (!item.Directory) planned++; }
      } catch (Exception e) { if (!FAccessError(e) && !(e is ArgumentException)) throw; invalid++; j.Warn(item.Src+" · "+e.Message); result="Errore · "+e.Message; }
      // Rows show files and any folder that failed.
      if (!item.Directory || result.StartsWith("Errore")) j.Rows.Add(new[] {item.Src,outName,result});
    }
    p.Root=destination; j.Output=destination; j.Number(p.Rename ? "Da rinominare" : "Da copiare",planned); j.Title="Anteprima";
    // Space is checked for copies, over every scanned item including failed ones.
    bool capacity=p.Rename || FCapacity(j,target,items.Select(f=>f.Size),true);
    if (invalid>0 || !capacity) { j.Title="Correggi i problemi prima di procedere"; return; }
    if (planned==0) { j.Title="Tutti i nomi restano invariati"; return; }
    // A plan is stored only when there are no errors, the copy fits and at least one change is
    // planned.
    j.Plan=p; j.Apply=p.Rename ? "Rinomina gli originali" : (kind=="easy-backup" ? "Crea backup" : (kind=="trasloco-pc" ? "Prepara il trasferimento" : "Crea le copie"));
  }
  /// <summary>
  /// Part 1 is "parte-00001.bin"; five digits keep the names in order.
  /// </summary>
  private static string FPart(int i) { return "parte-"+i.ToString("D5")+".bin"; }
  private static void FSplitPlan(Dictionary<string,object> a,FJob j,string target) {
    bool join=FVal(a,"mode","")=="join"; string source=FLocal(FVal(a,"source","")); FPlainPath(source); var file=FDescribe(source,Path.GetFileName(source));
    var p=new FPlan {Kind=join ? "join" : "split"};
    j.Columns=join ? new[] {"Segmento","Dimensione prevista in byte","Esito"} : new[] {"Segmento","Dimensione in byte"};
    if (join) { j.Facet=2; j.FacetName="Esito"; }
    long size; FManifest man=null;
    if (join) {
      // The join index must have the .usplit.json suffix and be at most 8192 bytes.
      if (file.Size>8192 || !source.EndsWith(".usplit.json",StringComparison.OrdinalIgnoreCase)) throw new IOException("Seleziona l’indice .usplit.json creato da File Splitter.");
      try { man=new JavaScriptSerializer().Deserialize<FManifest>(File.ReadAllText(source)); } catch (Exception) { throw new IOException("L’indice non è valido."); }
      // The hash must be 64 uppercase hex characters, as FDigest writes it.
      if (man==null || man.Version!=1 || man.Size<1 || man.Size>214695936000000 || man.PartSize<FMiB || man.PartSize>4293918720 || !Regex.IsMatch(man.SHA256 ?? "","^[0-9A-F]{64}$")) throw new IOException("Contenuto dell’indice non valido.");
      // The rejoined file goes into the target under the name stored in the index, and that name
      // must be free.
      FName(man.Name); p.Root=Path.Combine(target,man.Name); FFreeName(p.Root); p.PartSize=man.PartSize; p.Hash=man.SHA256; size=man.Size;
    } else {
      // Part size is whole MiB: 100 gives 104857600 bytes.
      size=file.Size; if (size==0) throw new IOException("Il file è vuoto."); p.Root=FNewFolder(target,"Parti"); p.PartSize=FInt(a,"mb",100,1,4095)*FMiB; p.Items.Add(file);
    }
    // Ceiling division counts parts: 250 MiB in 100 MiB parts gives 3; over 50000 parts is
    // refused.
    if ((size+p.PartSize-1)/p.PartSize>50000) throw new IOException("Troppi segmenti. Scegli una dimensione maggiore.");
    var sizes=new List<long>(); long offset=0;
    while (offset<size) {
      // Only the last part is shorter: 250 MiB gives 100, 100 and 50 MiB.
      j.Check(); string part=FPart(sizes.Count+1); long expected=Math.Min(size-offset,p.PartSize); string result="Dimensione corretta";
      if (join) {
        // Parts are read from the index's own folder and must match the size the index predicts.
        try { var item=FDescribe(Path.Combine(Path.GetDirectoryName(source),part),part); if (item.Size!=expected) result="Dimensione errata"; else p.Items.Add(item); }
        catch (Exception e) { if (!FAccessError(e)) throw; result="Mancante o inaccessibile"; }
        if (result!="Dimensione corretta") j.Warn(part+" · "+result);
      }
      sizes.Add(expected); j.Rows.Add(join ? new[] {part,expected.ToString(),result} : new[] {part,expected.ToString()}); offset+=p.PartSize;
    }
    j.Title=join ? "Anteprima ricomposizione" : "Anteprima suddivisione"; j.Number("Segmenti",sizes.Count); j.Size("File intero",size);
    // Any missing or wrong part blocks the plan.
    if (j.Problems>0) { j.Title="Ripristina le parti indicate prima di ricomporre il file"; return; }
    // Splitting also needs room for the index, counted as 8192 bytes; joining needs the whole
    // file.
    j.Output=p.Root; if (!FCapacity(j,target,join ? new[] {size} : sizes.Concat(new[] {8192L}),true)) return;
    j.Plan=p; j.Apply=join ? "Ricomponi e verifica" : "Crea segmenti e indice";
  }
  /// <summary>
  /// Checks the parent, requires a free name, creates the folder, then checks the new folder
  /// itself.
  /// </summary>
  private static void FOutputDir(string dir) { FPlainPath(Path.GetDirectoryName(dir)); FFreeName(dir); Directory.CreateDirectory(dir); FPlainPath(dir); }
  /// <summary>
  /// Writes to a random .tmp file in the destination folder, forces it to disk, verifies it and
  /// moves it into place. If any step fails after the temp file exists, it is deleted; after the
  /// move keep is false, so the result stays.
  /// </summary>
  private static void FTempFile(string destination,Action<string,FileStream> writer,Action<string> verify) {
    string folder=Path.GetDirectoryName(destination), temp=Path.Combine(folder,Guid.NewGuid().ToString("N").Substring(0,12)+".tmp");
    bool keep=false; FPlainPath(folder); FFreeName(destination);
    try { using (var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { keep=true; writer(temp,output); output.Flush(true); } FPlainPath(temp); verify(temp); File.Move(temp,destination); keep=false; }
    finally { if (keep && File.Exists(temp)) { FPlainPath(temp); File.Delete(temp); } }
  }
  private static void FSegments(FJob j,FPlan p) {
    // Total is the original file's size for a split, or the sum of part sizes for a join.
    bool join=p.Kind=="join"; long size=p.Items.Sum(f=>f.Size); j.Begin(join ? "Ricomposizione e verifica" : "Creazione dei segmenti",size); j.Output=p.Root;
    using (var hash=SHA256.Create()) {
      if (join) {
        // One hash runs over all parts in order; the verify step compares it to the index, then
        // rereads the temp file and hashes it again.
        FTempFile(p.Root,(path,output)=> { foreach (var f in p.Items) { FRecheck(f); j.File=f.Rel; using (var input=File.OpenRead(f.Src)) FStream(j,input,output,hash,f.Size); } },path => {
          if (FDigest(hash)!=p.Hash) throw new IOException("I segmenti non corrispondono all’indice. Controlla la copia.");
          j.Begin("Controllo del file ricomposto",size); if (FHash(j,FDescribe(path,""))!=p.Hash) throw new IOException("Il file ricomposto non ha superato la verifica."); }); j.Title="File ricomposto e verificato";
      } else {
        // One input stream is read in order, each part taking the next PartSize bytes, while the
        // same hash builds the digest of the whole file.
        var source=p.Items[0]; FRecheck(source); FOutputDir(p.Root); int number=0;
        using (var input=File.OpenRead(source.Src))
          for (long offset=0; offset<size; offset+=p.PartSize) {
            // The lambda runs inside FTempFile before the loop moves on, so it reads the current
            // offset.
            j.File=FPart(++number); FTempFile(Path.Combine(p.Root,j.File),(path,output)=>FStream(j,input,output,hash,Math.Min(size-offset,p.PartSize)),path => { });
          }
        var man=new FManifest {Version=1,Name=source.Rel,Size=size,PartSize=p.PartSize,SHA256=FDigest(hash)};
        // CreateNew refuses an existing index; the text is written as UTF-8 without a byte order
        // mark.
        using (var output=new FileStream(Path.Combine(p.Root,"indice.usplit.json"),FileMode.CreateNew,FileAccess.Write,FileShare.None))
        using (var writer=new StreamWriter(output,new System.Text.UTF8Encoding(false))) writer.Write(new JavaScriptSerializer().Serialize(man));
        j.Title="Segmenti e indice creati"; j.Number("Segmenti",number);
      }
    }
    j.Size("File intero",size);
  }
  /// <summary>
  /// The first pass checks every item before any move, so a changed file or taken name stops the
  /// run before anything is renamed.
  /// </summary>
  private static void FRename(FJob j,FPlan p) {
    j.Begin("Verifica dei nomi",p.Items.Count);
    foreach (var f in p.Items) { j.Check(); FRecheck(f); FFreeName(f.Dest); j.Done++; }
    // The undo plan swaps source and target for each completed move; Rename true sends it back
    // through FRename.
    var undo=new FPlan {Kind="undo",Root=p.Root,Rename=true}; j.Begin("Rinomina",p.Items.Count); j.Output=p.Root; j.Columns=new[] {"Nome iniziale","Nuovo nome"};
    foreach (var f in p.Items) {
      // Cancel is checked between moves without throwing, so moves already done keep their undo
      // entries.
      if (j.Cancel) break; j.File=f.Src;
      try { FRecheck(f); File.Move(f.Src,f.Dest); undo.Items.Add(new FItem {Src=f.Dest,Dest=f.Src,Size=f.Size,Date=f.Date}); j.Rows.Add(new[] {f.Src,Path.GetFileName(f.Dest)}); j.Done++; }
      catch (Exception e) { if (!FAccessError(e)) throw; j.Warn(f.Src+" · "+e.Message); break; }
    }
    // Done counts completed moves, so Invariati is the number of plan items not moved.
    j.Title=j.Done!=p.Items.Count ? "Rinomina interrotta" : (p.Kind=="undo" ? "Nomi ripristinati" : "Rinomina completata"); j.Number("Rinominati",j.Done); j.Number("Invariati",p.Items.Count-j.Done);
    // Undo is offered only for forward renames, not for an undo run.
    if (j.Done>0 && p.Kind!="undo") { j.Plan=undo; j.Apply="Ripristina i nomi iniziali"; }
  }
  private static void FExecute(FJob j) {
    // The plan is taken from the job and cleared, so it runs only once.
    FPlan p=j.Plan; j.Plan=null;
    try {
      if (p.Kind=="join" || p.Kind=="split") { FSegments(j,p); return; }
      if (p.Rename) { FRename(j,p); return; }
      // Space is checked again, without adding metrics, since the disk may have changed since the
      // preview.
      if (!FCapacity(j,Path.GetDirectoryName(p.Root),p.Items.Select(f=>f.Size),false)) { j.Title="Copia non avviata. Ricontrolla il disco di destinazione"; return; }
      // Total is twice the bytes because each file is read once to copy and once to verify.
      FOutputDir(p.Root); j.Output=p.Root; j.Begin("Copia e verifica SHA-256",p.Items.Sum(f=>f.Size)*2); j.Columns=new[] {"Origine","Percorso relativo","Esito","SHA-256"}; j.Facet=2; j.FacetName="Esito";
      int verified=0; long copiedBytes=0;
      foreach (var item in p.Items) {
        if (j.Cancel) break;
        try {
          // The destination folder must lie inside the output root.
          string parent=item.Directory ? item.Dest : Path.GetDirectoryName(item.Dest); if (FOutside(p.Root,parent)) throw new IOException("Percorso di destinazione non valido.");
          string folder=p.Root; FPlainPath(folder);
          // Folders are created one level at a time; each name is validated, and each created
          // folder must not be a link.
          foreach (var component in parent.Substring(p.Root.Length).Split(new[]{Path.DirectorySeparatorChar},StringSplitOptions.RemoveEmptyEntries)) { FName(component); folder=Path.Combine(folder,component); Directory.CreateDirectory(folder); if ((File.GetAttributes(folder) & FBlocked)!=0) throw new IOException("Collegamento non ammesso: "+folder); }
          if (item.Directory) continue;
          string expected=null;
          // The expected digest comes from the read that writes the copy; verify hashes the temp
          // file again and sets the original write time before the move.
          FTempFile(item.Dest,(path,stream)=> { expected=FHash(j,item,stream); },path => {
            if (FHash(j,FDescribe(path,""))!=expected) throw new IOException("La copia non ha superato il controllo."); File.SetLastWriteTimeUtc(path,new DateTime(item.Date,DateTimeKind.Utc)); });
          verified++; copiedBytes+=item.Size; j.Rows.Add(new[] {item.Src,item.Dest.Substring(p.Root.Length+1),"Verificata",expected});
        } catch (OperationCanceledException) { break; } catch (Exception e) { if (!FAccessError(e)) throw; j.Warn(item.Src+" · "+e.Message); j.Rows.Add(new[] {item.Src,item.Dest.Substring(p.Root.Length+1),"Errore · "+e.Message,""}); if ((e.HResult & 0xffff)==112 || (e.HResult & 0xffff)==39) break; }
      }
      // If the low 16 bits of HResult are 112 or 39, the loop stops instead of trying the next
      // file. A cancel thrown from any step reaches the outer catch, which warns that split
      // segments are incomplete and clears the output of a cancelled join.
      j.Title=j.Cancel ? "Copia interrotta" : (j.Problems>0 ? "Copia parziale" : "Copie verificate"); j.Number("File verificati",verified); j.Number("Non copiati nel piano",p.Items.Count(f=>!f.Directory)-verified); j.Size("Dati copiati",copiedBytes);
    } catch (OperationCanceledException) { j.Title="Operazione interrotta"; if (p.Kind=="split") j.Warn("Gli eventuali segmenti già creati sono incompleti. Ripeti la suddivisione."); if (p.Kind=="join") j.Output=""; }
  }
}
