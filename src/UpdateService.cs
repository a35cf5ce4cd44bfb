/*
 * Checks a server for a newer signed installer, downloads it with size and SHA-256 checks, and
 * launches it only after verifying the saved file again. Check fetches a small manifest, Parse
 * accepts exactly five fields in a strict shape, and Verify checks the signature over those
 * fields. The resulting release goes to Download, which streams into a hidden temporary file
 * through Receive, writes a zone mark and renames it. LaunchVerified then repeats the signature,
 * version, path and hash checks before handing the path to a caller-supplied launcher.
 * UpdateButton drives this from the UI: timed background probes update its label, and a click
 * opens a dialog whose saved file is passed on to the owner's close-for-update call.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Z32Codex;

internal static class UpdateService {
 static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
 /// <summary>
 /// Check reads one byte past this cap (4097), so an oversized body is caught even when the server
 /// sends no Content-Length.
 /// </summary>
 const int MaxMetadata = 4096;
 /// <summary>
 /// 134217728 bytes is 128 MiB, the largest installer size that Verify accepts.
 /// </summary>
 const long MaxInstaller = 134217728;
 /// <summary>
 /// \G makes each match start exactly where the previous one ended, so Parse reads the object with
 /// no skipped text. Group 3 captures the separator, which lets Parse require a comma after the
 /// first four fields and a closing brace after the fifth.
 /// </summary>
 static readonly Regex Field = new Regex("\\G[ \\t\\r\\n]*\"(role|version|size|sha256|signature)\"[ \\t\\r\\n]*:[ \\t\\r\\n]*\"([a-zA-Z0-9./+=]{1,344})\"[ \\t\\r\\n]*([,}])");
 [System.Runtime.InteropServices.DllImport("kernel32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode,SetLastError=true)]
 static extern SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
 /// <summary>
 /// Every manifest, signature and version failure raises this same message, whichever check failed.
 /// </summary>
 static InvalidDataException BadManifest() {
  return new InvalidDataException(Lang.T("Не удалось подтвердить выпуск DiagMost. Проверьте обновления позже.", "Could not verify the DiagMost release. Check for updates later."));
 }
 /// <summary>
 /// Requires exactly three components, each 0 or one to five digits with no leading zero: "1.20.3"
 /// passes, while "01.2.3" and "1.2" throw. The 17-character cap is 3×5 digits plus 2 dots. The
 /// regex allows 99999, so the 65535 bound is checked after construction.
 /// </summary>
 static Version ParseVersion(string value) {
  if (value==null || value.Length>17 || !Regex.IsMatch(value,@"\A(?:0|[1-9][0-9]{0,4})(?:\.(?:0|[1-9][0-9]{0,4})){2}\z")) throw BadManifest();
  Version parsed=new Version(value); if(parsed.Major>65535||parsed.Minor>65535||parsed.Build>65535) throw BadManifest(); return parsed;
 }
 static void Verify(UpdateRelease item) {
  if(item==null||(item.Role!="client"&&item.Role!="operator")||item.Size<=0||item.Size>MaxInstaller||!Trust.Hex(item.Sha256,64)) throw BadManifest();
  ParseVersion(item.Version);
  // Builds the signed string, for example role client, version 1.2.3 and size 1048576 give
  // "DiagMost/update/v1/client/1.2.3/1048576/" followed by the hash. Every field except the
  // signature is therefore covered, and the invariant culture keeps the size digits independent of
  // the locale.
  string payload="DiagMost/update/v1/"+item.Role+"/"+item.Version+"/"+item.Size.ToString(Invariant)+"/"+item.Sha256;
  if(!Trust.Check(PublicRoot.Blob,payload,item.Signature)) throw BadManifest();
 }
 static UpdateRelease Parse(byte[] data,int length,string role) {
  string raw=Encoding.ASCII.GetString(data,0,length).Trim(' ','\t','\r','\n');
  if(raw.Length<2||raw[0]!='{') throw BadManifest();
  // The cursor starts at 1, just past the opening brace checked above.
  var values=new System.Collections.Generic.Dictionary<string,string>(); int cursor=1;
  // Exactly five fields are read, in any order. Only five names fit the pattern and duplicates are
  // refused, so all five must be present.
  for(int n=0;n<5;n++) {
   var m=Field.Match(raw,cursor); if(!m.Success||values.ContainsKey(m.Groups[1].Value)||m.Groups[3].Value!=(n==4?"}":",")) throw BadManifest();
   values.Add(m.Groups[1].Value,m.Groups[2].Value); cursor+=m.Length;
  }
  // The cursor must reach the end, which rejects trailing text. NumberStyles.None allows digits
  // only, and the round-trip comparison rejects leading zeros: "007" parses to 7, but "7" differs
  // from "007", so it throws.
  long size; if(cursor!=raw.Length||values["role"]!=role||!long.TryParse(values["size"],System.Globalization.NumberStyles.None,Invariant,out size)||size.ToString(Invariant)!=values["size"]) throw BadManifest();
  UpdateRelease parsed=new UpdateRelease(role,values["version"],size,values["sha256"],values["signature"]); Verify(parsed); return parsed;
 }
 /// <summary>
 /// Builds a request with no caching, no redirects and no connection reuse. Per-operation timeouts
 /// are 10 s for the manifest and 30 s for the installer, and loopback addresses bypass the proxy.
 /// </summary>
 static HttpWebRequest Request(string role,string suffix) {
  if(role!="client"&&role!="operator") throw BadManifest();
  Uri url=new Uri("https://diagmost.evtario.ru/updates/"+role+suffix);
  if(url.Scheme!="https" && !(PublicRoot.TestMode && url.Scheme=="http" && url.Host=="127.0.0.1")) throw new InvalidOperationException(Lang.T("Для обновления требуется защищённое соединение.", "Updates require a secure connection."));
  var req=(HttpWebRequest)WebRequest.Create(url); req.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore); req.AllowAutoRedirect=false; req.KeepAlive=false;
  req.Timeout=req.ReadWriteTimeout=suffix==".json"?10000:30000; if(url.IsLoopback) req.Proxy=null; return req;
 }
 /// <summary>
 /// A WebException that carries a response, such as a 404, is turned back into a response so the
 /// status mapping below handles it. A 200 is always returned, and a 204 only when allowEmpty is
 /// set. Every other response is closed before throwing, so the caller owns and must dispose any
 /// response it gets back.
 /// </summary>
 static HttpWebResponse Open(HttpWebRequest req,byte[] body,bool allowEmpty) {
  HttpWebResponse response;
  try {
   if(body!=null) {
    req.Method="POST"; req.ContentType="application/json"; req.ContentLength=body.Length;
    using(Stream target=req.GetRequestStream()) target.Write(body,0,body.Length);
   }
   response=(HttpWebResponse)req.GetResponse();
  } catch(WebException error) { response=error.Response as HttpWebResponse; if(response==null) throw new InvalidOperationException(Lang.T("Сервер обновлений недоступен. Проверьте подключение и повторите попытку.", "The update server is unavailable. Check your connection and try again."),error); }
  int code=(int)response.StatusCode;
  if(code==200||(allowEmpty&&code==204)) return response;
  response.Close();
  if(code==401||code==403) throw new InvalidOperationException(Lang.T("Не удалось подтвердить доступ. Проверьте лицензию оператора и время на ПК.", "Could not verify access. Check the Operator license and your PC clock."));
  if(code==409||code==410) throw new InvalidOperationException(Lang.T("Выпуск изменился. Проверьте обновления ещё раз.", "The release has changed. Check for updates again."));
  throw new InvalidOperationException(Lang.T("Сервер обновлений временно недоступен (HTTP ", "The update server is temporarily unavailable (HTTP ")+code+").");
 }
 /// <summary>
 /// Returns null on 204, or when the manifest version is not strictly newer: installed 1.4.0 with
 /// manifest 1.4.0 gives null. The 15-second token aborts the whole request on top of the
 /// per-operation timeouts.
 /// </summary>
 internal static UpdateRelease Check(string role,string current) {
  Version installed=ParseVersion(current);
  HttpWebRequest req=Request(role,".json");
  using(var deadline=new CancellationTokenSource(15000)) using(deadline.Token.Register(req.Abort)) using(var response=Open(req,null,true)) {
   if(response.StatusCode==HttpStatusCode.NoContent) return null;
   if(response.ContentLength>MaxMetadata) throw BadManifest();
   using(var stream=response.GetResponseStream()) {
    byte[] data=new byte[MaxMetadata+1]; int length=0,read;
    while(length<data.Length&&(read=stream.Read(data,length,data.Length-length))>0) length+=read;
    // Rejects a body longer than the cap, or one whose length differs from a declared
    // Content-Length.
    if(length>MaxMetadata||(response.ContentLength>=0&&response.ContentLength!=length)) throw BadManifest();
    UpdateRelease item=Parse(data,length,role);
    return ParseVersion(item.Version)>installed?item:null;
   }
  }
 }
 /// <summary>
 /// Writes the Zone.Identifier alternate data stream of the file. This needs a file system with
 /// alternate streams, and an invalid handle becomes an IOException. Flush(true) pushes the mark to
 /// disk before returning.
 /// </summary>
 static void MarkInternet(string path) {
  using(SafeFileHandle handle=CreateFile(path+":Zone.Identifier",0x40000000,0,IntPtr.Zero,2,0x80,IntPtr.Zero)) {
   if(handle.IsInvalid) throw new IOException(Lang.T("Не удалось сохранить метку безопасности Windows. Выберите папку на диске NTFS.", "Could not save the Windows security mark. Choose a folder on an NTFS drive."));
   using(var stream=new FileStream(handle,FileAccess.Write)) { var bytes=Trust.Bytes("[ZoneTransfer]\r\nZoneId=3\r\n"); stream.Write(bytes,0,bytes.Length); stream.Flush(true); }
  }
 }
 /// <summary>
 /// Accepts only a normalized drive-letter path such as "C:\dir\setup.exe" on a fixed drive. A
 /// second colon, which would name an alternate stream, is rejected, and so is a path like
 /// "C:\a\..\b.exe" because GetFullPath changes it.
 /// </summary>
 internal static void CheckLaunchPath(string path) {
  if(string.IsNullOrEmpty(path)||path.Length<4||path[1]!=':'||path[2]!='\\'||path.IndexOf(':',2)>=0||!string.Equals(Path.GetExtension(path),".exe",StringComparison.OrdinalIgnoreCase)
     ||!string.Equals(Path.GetFullPath(path),path,StringComparison.OrdinalIgnoreCase)||new DriveInfo(Path.GetPathRoot(path)).DriveType!=DriveType.Fixed)
   throw new IOException(Lang.T("Сохраните установщик на локальном диске с расширением .exe.", "Save the installer on a local drive with the .exe extension."));
  // Walks each ancestor directory up to the root and refuses any that is a reparse point.
  for(DirectoryInfo item=new DirectoryInfo(Path.GetDirectoryName(path));item!=null;item=item.Parent) if((item.Attributes&FileAttributes.ReparsePoint)!=0)
    throw new IOException(Lang.T("Для запуска выберите локальную папку без ссылок и перенаправлений.", "To run the installer, choose a local folder without links or redirects."));
 }
 /// <summary>
 /// Role and strictly-newer version are checked again before the file is touched. The launch
 /// callback runs inside the using block, so the FileShare.Read handle stays open and blocks
 /// writers from hashing until launch.
 /// </summary>
 internal static void LaunchVerified(UpdateRelease release,string role,string current,string path,Action<string> launch) {
  Verify(release); if(release.Role!=role||ParseVersion(release.Version)<=ParseVersion(current)) throw BadManifest(); CheckLaunchPath(path);
  using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
  using(var sha=SHA256.Create()) {
   // The hash is compared as lowercase hex without dashes, exactly against the release value.
   if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||stream.Length!=release.Size||BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant()!=release.Sha256)
    throw new InvalidDataException(Lang.T("Файл изменился после скачивания. Скачайте обновление заново.", "The file changed after downloading. Download the update again."));
   launch(path);
  }
 }
 static InvalidDataException BadFile() {
  return new InvalidDataException(Lang.T("Размер или контрольная сумма не совпадают. Установщик не сохранён. Проверьте обновления ещё раз.", "The size or checksum did not match. The installer was not saved. Check for updates again."));
 }
 /// <summary>
 /// A declared length must equal the expected size. CreateNew fails if the temporary file already
 /// exists.
 /// </summary>
 static void Receive(HttpWebResponse response,UpdateRelease item,string temp,Action<int> progress,CancellationToken token) {
  if(response.ContentLength>=0&&response.ContentLength!=item.Size) throw BadFile();
  using(var source=response.GetResponseStream())
  using(var target=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
  using(SHA256 sha=SHA256.Create()) {
   byte[] buffer=new byte[65536]; long total=0; int read; int last=-1;
   while((read=source.Read(buffer,0,buffer.Length))>0) {
    // Cancellation is checked on every chunk, and overrunning the expected size aborts at once
    // rather than at the end.
    token.ThrowIfCancellationRequested(); total+=read; if(total>item.Size) throw BadFile();
    target.Write(buffer,0,read); sha.TransformBlock(buffer,0,read,buffer,0);
    // Progress stays within 0..99: with a size of 200000, after 65536 bytes it is 99*65536/200000
    // = 32. It is reported only when the value changes, and Download reports 100 after the rename.
    int pct=(int)(99*total/item.Size); if(progress!=null&&pct!=last) progress(last=pct);
   }
   sha.TransformFinalBlock(new byte[0],0,0);
   if(total!=item.Size||BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant()!=item.Sha256) throw BadFile();
   // The data is flushed to disk only after the size and hash checks pass.
   target.Flush(true);
  }
 }
 /// <summary>
 /// Requires an .exe destination that does not exist yet. The partial file sits in the same
 /// directory, so File.Move is a rename on the same volume.
 /// </summary>
 internal static void Download(UpdateRelease release,string destination,Func<string,string> operatorProof,Action<int> percent,CancellationToken cancel) {
  cancel.ThrowIfCancellationRequested();
  Verify(release); string full=Path.GetFullPath(destination);
  if(!string.Equals(Path.GetExtension(full),".exe",StringComparison.OrdinalIgnoreCase)||full.IndexOf(':',2)>=0) throw new IOException(Lang.T("Укажите имя установщика с расширением .exe.", "Enter a filename ending in .exe."));
  if(File.Exists(full)) throw new IOException(Lang.T("Файл уже существует. Выберите другое имя.", "The file already exists. Choose a different name."));
  string partial=Path.Combine(Path.GetDirectoryName(full),".dm-"+Guid.NewGuid().ToString("N")+".part");
  var req=Request(release.Role,".exe"); byte[] body=null;
  // The operator proof is computed over "version/sha256", and its UTF-8 body must be non-empty and
  // no larger than MaxMetadata.
  if(release.Role=="operator") { if(operatorProof==null) throw new InvalidOperationException(Lang.T("Требуется активная лицензия оператора.", "An active Operator license is required.")); body=Encoding.UTF8.GetBytes(operatorProof(release.Version+"/"+release.Sha256)); if(body.Length==0||body.Length>MaxMetadata) throw BadManifest(); }
  // A linked token adds a 15-minute limit. On failure, cancellation by the caller is rethrown
  // first, then a fired deadline becomes TimeoutException. The finally block deletes the partial
  // file, which no longer exists after a successful move.
  using(var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
   deadline.CancelAfter(TimeSpan.FromMinutes(15));
   try {
    deadline.Token.ThrowIfCancellationRequested();
    using(deadline.Token.Register(req.Abort))
    using(var response=Open(req,body,false)) Receive(response,release,partial,percent,deadline.Token);
    // The mark is written before the rename, so the final name never appears without it.
    MarkInternet(partial);
    deadline.Token.ThrowIfCancellationRequested();
    File.Move(partial,full);
   } catch(Exception error) { cancel.ThrowIfCancellationRequested(); if(deadline.IsCancellationRequested) throw new TimeoutException(Lang.T("Время загрузки истекло. Попробуйте ещё раз.", "The download timed out. Try again."),error); throw; }
   finally { if(File.Exists(partial)) File.Delete(partial); }
  }
  if(percent!=null) percent(100);
 }
}

/// <summary>
/// A button that shows the installed and available version and opens the update dialog.
/// </summary>
internal sealed class UpdateButton : System.Windows.Forms.Button {
 /// <summary>
 /// Three components, the same shape that ParseVersion accepts.
 /// </summary>
 readonly string role; readonly Func<bool> busy; readonly Func<string,string> proof; readonly string version=typeof(UpdateButton).Assembly.GetName().Version.ToString(3);
 /// <summary>
 /// 21600000 ms is 6 hours between background probes.
 /// </summary>
 readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=21600000};
 /// <summary>
 /// offered means a newer release is known, checking prevents overlapping probes, and inDialog
 /// blocks both clicks and probes while the dialog is open.
 /// </summary>
 bool offered,checking,inDialog;
 /// <summary>
 /// generation rises with each dialog opening. Probe compares its captured value against it, so a
 /// result that arrives late cannot overwrite the label the dialog set through Mark.
 /// </summary>
 UpdateRelease lastRelease=null;int generation;
 internal UpdateButton(Shell owner,string role,Func<bool> busy,Func<string,string> proof) {
  this.role=role;
  this.busy=busy;
  this.proof=proof;
  Cursor=System.Windows.Forms.Cursors.Hand; FlatStyle=System.Windows.Forms.FlatStyle.Flat; FlatAppearance.BorderSize=0;
  SetStyle(System.Windows.Forms.ControlStyles.UserPaint|System.Windows.Forms.ControlStyles.Opaque|System.Windows.Forms.ControlStyles.AllPaintingInWmPaint|System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer,true);
  BackColor=Dm.Dark; AccessibleRole=System.Windows.Forms.AccessibleRole.PushButton; Mark(null);
  owner.LanguageChanged+=()=>Mark(lastRelease);
  // The first probe runs when the owner is shown, then again on every tick.
  owner.Shown+=delegate { timer.Start(); Probe(); }; timer.Tick+=delegate { Probe(); };
  Click+=delegate {
   if(inDialog) return;
   if(busy()) { System.Windows.Forms.MessageBox.Show(owner,Lang.T("Завершите сеанс или проверку адаптера перед обновлением.","End the session or finish checking the adapter before updating."),Lang.T("Обновления DiagMost","DiagMost updates"),System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Asterisk); return; }
   inDialog=true; ++generation;
   try {
    using(var dialog=new UpdateDialog(role,version,busy,proof,Mark)) {
     if(dialog.ShowDialog(owner)!=System.Windows.Forms.DialogResult.OK || dialog.SavedFile==null) return;
     string file=dialog.SavedFile; var release=dialog.DownloadedRelease;
     // StartInstaller is handed to CloseForUpdate as a callback. If that call returns false and
     // the owner still exists, the user is shown the saved path.
     if(!owner.CloseForUpdate(busy,delegate { StartInstaller(release,file); }) && !owner.IsDisposed) System.Windows.Forms.MessageBox.Show(owner,Lang.T("Диагностика продолжается или закрытие отменено. Автозапуск отменён.\r\nФайл сохранён в ","Diagnostics are still running or the app is still open. Automatic installation was canceled.\r\nFile saved to ")+file,Lang.T("Обновления DiagMost","DiagMost updates"),System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Asterisk);
    }
   } finally { inDialog=false; }
  };
  Disposed+=delegate { timer.Dispose(); };
 }
 /// <summary>
 /// Uses ShellExecute with the system directory as the working directory, and treats a null process
 /// as a failure. One native error code returns quietly. Any other error shows the file path so the
 /// user can run the installer by hand.
 /// </summary>
 void StartInstaller(UpdateRelease release,string path) {
  try {
   UpdateService.LaunchVerified(release,role,version,path,delegate(string file) {
    var info=new System.Diagnostics.ProcessStartInfo(file){UseShellExecute=true,WorkingDirectory=Environment.SystemDirectory};
    using(var child=System.Diagnostics.Process.Start(info)) { if(child==null) throw new InvalidOperationException(Lang.T("Windows не подтвердила запуск установщика.", "Windows did not confirm that the installer started.")); }
   });
  } catch(Exception error) {
   var native=error as System.ComponentModel.Win32Exception;
   if(native!=null&&native.NativeErrorCode==1223) return;
   System.Windows.Forms.MessageBox.Show(
    Lang.T("Не удалось запустить установщик."+"\r\n","Could not start the installer.\r\n")+error.Message+Lang.T("\r\n\r\nОткройте DiagMost и повторите обновление."+"\r\nФайл: ","\r\n\r\nOpen DiagMost and try updating again.\r\nFile: ")+path,Lang.T("Обновления DiagMost","DiagMost updates"),
    System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Exclamation);
  }
 }
 /// <summary>
 /// Stores the release and rebuilds the text and accessible name. The dialog and language changes
 /// also call it.
 /// </summary>
 void Mark(UpdateRelease r) {
  if(IsDisposed) return;
  lastRelease=r;
  offered=r!=null;
  Text=offered?Lang.T("Скачать ","Download ")+r.Version:Lang.T("Обновления","Updates"); AccessibleName=Lang.T("Обновления DiagMost. Установлена версия ","DiagMost updates. Installed version ")+version+(offered?Lang.T(". Доступна ",". Available version ")+r.Version:"");
  Invalidate();
 }
 /// <summary>
 /// Skips the probe when busy, in the dialog, or in test mode. Check runs on the thread pool, and
 /// the await resumes on the UI thread. Errors are swallowed, so the label keeps its previous
 /// state.
 /// </summary>
 async void Probe() {
  if(checking||inDialog||IsDisposed||busy()||PublicRoot.TestMode) return;
  checking=true; int epoch=generation;
  try { try { UpdateRelease item=await System.Threading.Tasks.Task.Run(()=>UpdateService.Check(role,version));
    if(!IsDisposed&&epoch==generation) Mark(item); } catch(Exception) {} }
  finally { checking=false; }
 }
 protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
  System.Drawing.Graphics g=e.Graphics; g.Clear(Dm.Dark); g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
  // The hover state is read from the cursor position at paint time.
  bool hot=ClientRectangle.Contains(PointToClient(System.Windows.Forms.Cursor.Position));
  // An offered update is drawn in yellow at a slightly smaller size.
  Dm.T(g,Text,0,10,Width-15,24,offered?13:14,offered?Dm.Yellow:(hot?Dm.White:Dm.Pale),true,true,false);
  Dm.T(g,(role=="client"?Lang.T("Клиент","Client"):"J2534")+"   /   "+version,0,33,Width-15,20,12,Dm.Pale,false,true,false);
  if(Focused && ShowFocusCues) System.Windows.Forms.ControlPaint.DrawFocusRectangle(g,new System.Drawing.Rectangle(4,5,Width-10,Height-10),Dm.White,Dm.Dark);
 }
}
