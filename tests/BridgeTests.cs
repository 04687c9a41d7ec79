/*
 * Calls Bridge.Dispatch as the start does, with argument dictionaries and results read back
 * through JavaScriptSerializer, in a temporary folder holding a "C:" folder that stands for drive C.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Tests Bridge.Dispatch directly: each test builds a private folder tree, runs "files.scan" under
/// a key to get a preview, then reads it back with "files.page" or acts on it with "files.apply",
/// whose "previous" argument names the preview's key. The constructor and Dispose swap the
/// process's current directory around every test. The helpers hide the argument dictionaries and
/// the JSON round trip, so assertions see only plain dictionaries, object arrays and strings.
/// </summary>
public sealed class BridgeTests : IDisposable {
  /// <summary>
  /// A new GUID per instance gives every test its own folder; previous holds the directory to
  /// return to.
  /// </summary>
  private readonly string home=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")), previous=Environment.CurrentDirectory;
  private readonly Bridge bridge=new Bridge();
  public BridgeTests() { Directory.CreateDirectory(Path.Combine(home,"C:")); Environment.CurrentDirectory=home; }
  /// <summary>
  /// The current directory is restored before the recursive delete, so the deleted folder is no
  /// longer the one in use.
  /// </summary>
  public void Dispose() { Environment.CurrentDirectory=previous; Directory.Delete(home,true); }

  /// <summary>
  /// Creates any missing parent folders and returns the full path, which some tests reuse to set
  /// dates or overwrite the content with bytes.
  /// </summary>
  private string Put(string path,string text) { path=Path.Combine(home,path); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path,text); return path; }
  /// <summary>
  /// Pairs alternate name and value, so an odd count throws. The result is serialized and read
  /// back, so anonymous objects become Dictionary&lt;string,object&gt;, arrays become object[], and
  /// a null result stays null, as files.status gives when nothing runs.
  /// </summary>
  private object Call(string action,params object[] pairs) {
    var a=new Dictionary<string,object>(); for (int i=0;i<pairs.Length;i+=2) a[(string)pairs[i]]=pairs[i+1];
    var json=new JavaScriptSerializer(); object result=bridge.Dispatch(action,a); return result==null ? null : json.DeserializeObject(json.Serialize(result));
  }
  /// <summary>
  /// The key names the stored preview that later calls refer to; id picks the tool, and the extra
  /// pairs are appended unchanged.
  /// </summary>
  private Dictionary<string,object> Scan(string key,string tool,params object[] pairs) { return (Dictionary<string,object>)Call("files.scan",new object[] {"key",key,"id",tool}.Concat(pairs).ToArray()); }
  private Dictionary<string,object> Apply(string key,string previous) { return (Dictionary<string,object>)Call("files.apply","key",key,"previous",previous); }
  /// <summary>
  /// Reads the first 1000 rows unless the pairs override offset or limit; each row becomes a string
  /// array, so tests index columns as r[0], r[1], r[2].
  /// </summary>
  private List<string[]> Rows(string key,params object[] pairs) { return ((object[])((Dictionary<string,object>)Call("files.page",new object[] {"key",key,"limit",1000}.Concat(pairs).ToArray()))["rows"]).Select(r=>((object[])r).Cast<string>().ToArray()).ToList(); }
  /// <summary>
  /// Convert.ToInt64 accepts whichever numeric type the serializer produced; First throws if no
  /// metric has that label.
  /// </summary>
  private static long Metric(Dictionary<string,object> summary,string label) { return Convert.ToInt64(((object[])summary["metrics"]).Cast<Dictionary<string,object>>().First(m=>(string)m["label"]==label)["value"]); }
  /// <summary>
  /// Any exception type is accepted; only its message is compared, since that text is what the
  /// client shows.
  /// </summary>
  private static string Error(Action call) { return Assert.ThrowsAny<Exception>(call).Message; }
  /// <summary>
  /// Strips the folder and one separator, then sorts, so assertions compare relative paths in a
  /// fixed order.
  /// </summary>
  private static string[] Files(string folder) { return Directory.GetFiles(folder,"*",SearchOption.AllDirectories).Select(f=>f.Substring(folder.Length+1)).OrderBy(f=>f).ToArray(); }

  [Fact] public void SpecialListsExistingFolders() {
    string saved=Environment.GetEnvironmentVariable("HOME"); Directory.CreateDirectory(Path.Combine(home,"Downloads"));
    // HOME points at the test folder so the "Downloads" folder created here is the one found, and
    // the finally block puts the old value back.
    try { Environment.SetEnvironmentVariable("HOME",home); var special=((object[])Call("files.special")).Cast<Dictionary<string,object>>().ToList();
      Assert.Contains(special,f=>(string)f["label"]=="Download" && (string)f["path"]==Path.Combine(home,"Downloads")); Assert.All(special,f=>Assert.True(Directory.Exists((string)f["path"]))); }
    finally { Environment.SetEnvironmentVariable("HOME",saved); }
  }

  [Fact] public void BackupCopiesEachSourceUnderItsLabel() {
    // The empty folder "vuota" checks that empty folders are copied as well as files.
    Put("C:/Foto/a.jpg","foto"); Put("C:/Foto/sub/b.txt","testo"); Put("C:/Docs/d.pdf","doc"); Directory.CreateDirectory(Path.Combine(home,"C:/Docs/vuota")); Directory.CreateDirectory(Path.Combine(home,"C:/Out"));
    var preview=Scan("p","easy-backup","sources",new[] {"C:/Foto","C:/Docs"},"target","C:/Out"); Assert.Equal("Crea backup",preview["apply"]);
    var done=Apply("a","p"); string output=(string)done["output"];
    Assert.Equal("Copie verificate",done["title"]); Assert.Equal(3,Metric(done,"File verificati"));
    // Each source keeps its own folder name at the top of the output.
    Assert.Equal(new[] {"Docs/d.pdf","Foto/a.jpg","Foto/sub/b.txt"},Files(output)); Assert.True(Directory.Exists(Path.Combine(output,"Docs/vuota")));
    Assert.Equal("testo",File.ReadAllText(Path.Combine(output,"Foto/sub/b.txt")));
  }

  [Fact] public void TransferLabelsSameNamedSourcesApart() {
    Put("C:/a/Foto/1.jpg","1"); Put("C:/b/Foto/2.jpg","2"); Directory.CreateDirectory(Path.Combine(home,"C:/Out"));
    var preview=Scan("p","trasloco-pc","sources",new[] {"C:/a/Foto","C:/b/Foto"},"target","C:/Out");
    // Both sources are named Foto, so the second one gets " (2)"; column 1 is the destination
    // path.
    Assert.Equal("Prepara il trasferimento",preview["apply"]); Assert.Equal(new[] {"Foto/1.jpg","Foto (2)/2.jpg"},Rows("p").Select(r=>r[1]));
  }

  [Fact] public void RenameInPlaceUndoAndToTarget() {
    Put("C:/Foto/mare.jpg","m"); Put("C:/Foto/sole.jpg","s"); Directory.CreateDirectory(Path.Combine(home,"C:/Out"));
    // The default counter starts at 1 with three digits, in name order: mare-001, sole-002.
    Scan("p","rename","sources",new[] {"C:/Foto"},"mode","original","pattern","{nome}-{n}");
    Assert.Equal("Rinomina completata",Apply("a","p")["title"]); Assert.Equal(new[] {"mare-001.jpg","sole-002.jpg"},Files(Path.Combine(home,"C:/Foto")));
    // Applying with previous "a" undoes the rename done by apply "a".
    Assert.Equal("Nomi ripristinati",Apply("u","a")["title"]); Assert.Equal(new[] {"mare.jpg","sole.jpg"},Files(Path.Combine(home,"C:/Foto")));
    // With a target the renamed copies go there, start 7 and digits 2 give 07 and 08, and the
    // originals keep their names.
    Scan("c","rename","sources",new[] {"C:/Foto"},"target","C:/Out","pattern","{n} {nome}","start",7,"digits",2);
    Assert.Equal(new[] {"07 mare.jpg","08 sole.jpg"},Files((string)Apply("d","c")["output"])); Assert.Equal(new[] {"mare.jpg","sole.jpg"},Files(Path.Combine(home,"C:/Foto")));
  }

  [Fact] public void DuplicateFinderGroupsIdenticalFilesOnly() {
    // c.txt has the same length (6 bytes) as the pair but different content, so it must not join
    // the group.
    Put("C:/F/a.txt","uguale"); Put("C:/F/sub/b.txt","uguale"); Put("C:/F/c.txt","divers");
    var result=Scan("p","duplicate-finder","sources",new[] {"C:/F"});
    // One group of two 6-byte files; the single extra copy accounts for 6 repeated bytes.
    Assert.Equal(1,Metric(result,"Gruppi")); Assert.Equal(6,Metric(result,"Dati ripetuti"));
    Assert.Equal(new[] {"a.txt","sub/b.txt"},Rows("p").Select(r=>r[1].Substring(Path.Combine(home,"C:/F/").Length)));
  }

  [Fact] public void CopyVerifyReportsMissingDifferentAndExtra() {
    // diff.txt differs only in its last byte, so equal length is not taken as a match.
    Put("C:/O/same.txt","x"); Put("C:/O/gone.txt","x"); Put("C:/O/diff.txt","abc"); Put("C:/K/same.txt","x"); Put("C:/K/diff.txt","abd"); Put("C:/K/extra.txt","e");
    var result=Scan("p","copy-verify","sources",new[] {"C:/O"},"target","C:/K");
    Assert.Equal("Differenze rilevate",result["title"]); Assert.Equal(1,Metric(result,"Identici"));
    Assert.Equal(new[] {"Contenuto diverso diff.txt","Mancante gone.txt","Solo nella copia extra.txt"},Rows("p").Select(r=>r[0]+" "+r[1]));
  }

  [Fact] public void UsbSpaceRoundsToBlocksAndListsLargestFirst() {
    Put("C:/F/big.jpg",new string('x',5000)); Put("C:/F/small.txt","y"); Directory.CreateDirectory(Path.Combine(home,"C:/Usb"));
    var result=Scan("p","usb-space","sources",new[] {"C:/F"},"target","C:/Usb");
    // With 4096-byte blocks, 5000 bytes takes two blocks (8192) and 1 byte takes one (4096), 12288
    // in all.
    Assert.Equal("C’è spazio per i file analizzati",result["title"]); Assert.Equal(8192+4096,Metric(result,"Spazio stimato"));
    // Rows give size and category, the larger file first.
    Assert.Equal(new[] {"5000 Immagini","1 Documenti"},Rows("p").Select(r=>r[1]+" "+r[2]));
  }

  [Fact] public void FolderOrganizerSortsByTypeAndDate() {
    // The upper-case extension and the file in a subfolder check that type matching ignores case
    // and that the output is flat.
    File.SetLastWriteTime(Put("C:/F/a.JPG","a"),new DateTime(2021,3,15,12,0,0)); File.SetLastWriteTime(Put("C:/F/sub/b.mp3","b"),new DateTime(2020,11,2,12,0,0)); Directory.CreateDirectory(Path.Combine(home,"C:/Out"));
    Scan("t","folder-organizer","sources",new[] {"C:/F"},"target","C:/Out","group","type");
    Assert.Equal(new[] {"Audio/b.mp3","Immagini/a.JPG"},Files((string)Apply("ta","t")["output"]));
    Scan("d","folder-organizer","sources",new[] {"C:/F"},"target","C:/Out","group","date-type");
    // date-type nests year, then two-digit month, then type, taken from the last write time.
    Assert.Equal(new[] {"2020/11/Audio/b.mp3","2021/03/Immagini/a.JPG"},Files((string)Apply("da","d")["output"]));
  }

  [Fact] public void SplitThenJoinRebuildsTheFile() {
    // 2 MiB plus 100 bytes, split at 1 MB, gives parts of 1 MiB, 1 MiB and 100 bytes, hence 3
    // segments.
    var bytes=new byte[2*1048576+100]; new Random(1).NextBytes(bytes); File.WriteAllBytes(Put("C:/F/x.bin",""),bytes); Directory.CreateDirectory(Path.Combine(home,"C:/Parts")); Directory.CreateDirectory(Path.Combine(home,"C:/Back"));
    Assert.Equal(3,Metric(Scan("s","file-split","mode","split","source","C:/F/x.bin","target","C:/Parts","mb",1),"Segmenti"));
    string parts=(string)Apply("sa","s")["output"]; Assert.Equal(new[] {"indice.usplit.json","parte-00001.bin","parte-00002.bin","parte-00003.bin"},Files(parts));
    // The index path is made relative to home, which is the current directory.
    string index=Path.Combine(parts,"indice.usplit.json").Substring(home.Length+1);
    Assert.Equal("Ricomponi e verifica",Scan("j","file-split","mode","join","source",index,"target","C:/Back")["apply"]);
    Assert.Equal("File ricomposto e verificato",Apply("ja","j")["title"]); Assert.Equal(bytes,File.ReadAllBytes(Path.Combine(home,"C:/Back/x.bin")));
    // The third part is overwritten with other content and the rebuilt file is removed before the
    // next scan.
    File.WriteAllText(Path.Combine(parts,"parte-00003.bin"),"corto"); File.Delete(Path.Combine(home,"C:/Back/x.bin"));
    var refused=Scan("w","file-split","mode","join","source",index,"target","C:/Back");
    // The preview offers no apply action and marks the third part's row with a size error.
    Assert.Equal("",refused["apply"]); Assert.Equal("Dimensione errata",Rows("w")[2][2]);
  }

  [Fact] public void StatusCancelAndBusyDuringAScan() {
    // Two 40 MiB files keep the duplicate scan busy long enough for status, busy and cancel to be
    // checked while it runs.
    var data=new byte[40*1048576]; File.WriteAllBytes(Put("C:/F/a.bin",""),data); File.WriteAllBytes(Put("C:/F/b.bin",""),data);
    Dictionary<string,object> result=null; var scan=new Thread(() => result=Scan("p","duplicate-finder","sources",new[] {"C:/F"})); scan.Start();
    // Polls until the scan has registered under key "p"; before that status returns null.
    Dictionary<string,object> status; while ((status=(Dictionary<string,object>)Call("files.status","key","p"))==null) Thread.Sleep(1);
    Assert.IsType<string>(status["step"]); Assert.True(status.ContainsKey("total"));
    Assert.StartsWith("È già in corso un'operazione",Error(() => Scan("q","duplicate-finder","sources",new[] {"C:/F"})));
    // Cancel answers true, and Join waits for the interrupted scan to return its result.
    Assert.Equal(true,Call("files.cancel","key","p")); scan.Join();
    Assert.Equal("Analisi interrotta",result["title"]); Assert.Null(Call("files.status","key","p"));
  }

  [Fact] public void PageFiltersAndSlices() {
    Put("C:/F/a.jpg","aaaa"); Put("C:/F/b.jpg","bbb"); Put("C:/F/c.txt","cc"); Put("C:/F/mare.txt","d"); Directory.CreateDirectory(Path.Combine(home,"C:/Usb"));
    Scan("p","usb-space","sources",new[] {"C:/F"},"target","C:/Usb");
    // Sizes run 4, 3, 2, 1 from largest, so offset 1 and limit 2 give 3 and 2.
    Assert.Equal(new[] {"3","2"},Rows("p","offset",1,"limit",2).Select(r=>r[1]));
    Assert.Equal(new[] {"4","3"},Rows("p","choice","Immagini").Select(r=>r[1]));
    // The query matches "mare.txt" regardless of case and combines with the category filter.
    Assert.Equal(new[] {"1"},Rows("p","q","MARE","choice","Documenti").Select(r=>r[1]));
    // An offset past the end still reports the full count of 4.
    Assert.Equal(4,((Dictionary<string,object>)Call("files.page","key","p","offset",9))["count"]);
  }

  [Fact] public void ReleaseForgetsAndAPreviewAppliesOnce() {
    Put("C:/F/a.txt","a"); Directory.CreateDirectory(Path.Combine(home,"C:/Out"));
    Scan("p","easy-backup","sources",new[] {"C:/F"},"target","C:/Out"); Apply("a","p");
    // A preview can be applied only once; a second apply from "p" needs a new scan.
    Assert.Equal("Esegui di nuovo l’anteprima prima di continuare.",Error(() => Apply("b","p")));
    // After release the key is forgotten, so reading its rows fails.
    Assert.Equal(true,Call("files.release","key","p"));
    Assert.Equal("Analisi non disponibile. Ripeti il controllo.",Error(() => Rows("p")));
  }

  [Fact] public void BadKeyAndUnknownAction() {
    // A key with a space and "!" is refused before any lookup.
    Assert.Equal("Operazione non valida.",Error(() => Call("files.page","key","bad key!")));
    Assert.Equal("Operazione sconosciuta.",Error(() => Call("files.nothing","key","k")));
  }

  [Fact] public void SourcesAndTargetMustBeSeparate() {
    Put("C:/F/sub/a.txt","a");
    // Sources nested in either order, or repeated with a trailing slash, are refused.
    Assert.Equal("Hai già selezionato questa cartella o una sua sottocartella.",Error(() => Scan("p","easy-backup","sources",new[] {"C:/F/sub","C:/F"},"target","C:/")));
    Assert.Equal("Hai già selezionato questa cartella o una sua sottocartella.",Error(() => Scan("q","easy-backup","sources",new[] {"C:/F","C:/F/"},"target","C:/")));
    Assert.Equal("Scegli una destinazione separata dalla cartella di origine.",Error(() => Scan("r","easy-backup","sources",new[] {"C:/F"},"target","C:/F/sub")));
  }

  [Fact] public void FilesChangedAfterThePreviewAreLeftAlone() {
    string a=Put("C:/F/a.txt","a"); Put("C:/F/b.txt","b"); Directory.CreateDirectory(Path.Combine(home,"C:/Out"));
    // Two previews of the same folder are taken before a.txt changes.
    Scan("p","easy-backup","sources",new[] {"C:/F"},"target","C:/Out"); Scan("r","rename","sources",new[] {"C:/F"},"mode","original");
    File.AppendAllText(a,"changed");
    // The backup skips the changed file and copies the rest, with a partial-copy title.
    var copy=Apply("a","p"); Assert.Equal("Copia parziale",copy["title"]); Assert.Equal(new[] {"F/b.txt"},Files((string)copy["output"]));
    // The rename is refused as a whole, and both names stay as they were.
    Assert.StartsWith("È cambiato dall’anteprima",Error(() => Apply("ra","r"))); Assert.Equal(new[] {"a.txt","b.txt"},Files(Path.Combine(home,"C:/F")));
  }

  [Fact] public void RepeatedRenameNameIsAnErrorRow() {
    Put("C:/F/a.jpg","a"); Put("C:/F/b.jpg","b");
    // A pattern without {n} gives both files the same name, so the second row is an error and no
    // apply is offered.
    var result=Scan("p","rename","sources",new[] {"C:/F"},"mode","original","pattern","foto");
    Assert.Equal("Correggi i problemi prima di procedere",result["title"]); Assert.Equal("",result["apply"]);
    Assert.Equal(new[] {"Pronto","Errore · Nome ripetuto. Aggiungi {n} al modello"},Rows("p").Select(r=>r[2]));
  }

  [Fact] public void IntegerArgumentsOutOfRangeAreRefused() {
    Put("C:/F/a.txt","a"); Scan("p","duplicate-finder","sources",new[] {"C:/F"});
    // limit 5000 is outside the 1 to 1000 range that page accepts.
    Assert.Equal("Valore non valido. Usa un intero da 1 a 1000.",Error(() => Call("files.page","key","p","limit",5000)));
    // "1.5" is not an integer, so the mb argument is refused with its 1 to 4095 range.
    Assert.Equal("Valore non valido. Usa un intero da 1 a 4095.",Error(() => Scan("s","file-split","source","C:/F/a.txt","target","C:/","mb","1.5")));
  }
}
