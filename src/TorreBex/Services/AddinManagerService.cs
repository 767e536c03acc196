/*
 * Disables, re-enables and uninstalls add-ins on disk, and can take a zip backup before an
 * uninstall, reporting one AddinOperationResult per input item. Disable and enable rename the
 * manifest between ".addin" and ".addin.zfoff". Uninstall deletes either a whole bundle folder or
 * the manifest plus its assembly folders. Each batch runs on a worker thread, reports progress as
 * (item, phase, fraction), and appends one log line per item. Every mutating step refuses to act
 * while a process named "Revit" exists. Each mutating step also refuses to act on items rejected
 * by ValidateItem. Items are updated in place (ManifestPath, IsDisabled), so later entries in the
 * same batch see what earlier ones changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorreBex.Models;

namespace TorreBex.Services
{
    public sealed class AddinManagerService
    {
        /// <summary>
        /// Serializes WriteLog appends, because batches and public callers may log from different
        /// threads.
        /// </summary>
        private readonly object _logGate = new object();
        /// <summary>
        /// Both paths sit under the user's local application data folder; nothing is created until
        /// the first log write or backup.
        /// </summary>
        public AddinManagerService()
        {
            var localAppData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            LogPath=Path.Combine(localAppData,"GarvoRo","addin-manager.log");
            BackupFolder=Path.Combine(localAppData,"GarvoRo","AddinBackup");
        }

        public string LogPath { get; }
        public string BackupFolder { get; }
        /// <summary>
        /// Set only by UninstallAsync: it is reset to null at the start of each call, so it stays
        /// null when no backup was requested or the backup failed.
        /// </summary>
        public string LastBackupPath { get; private set; }

        public Task<List<AddinOperationResult>> DisableAsync(IEnumerable<InstalledAddin> items,IProgress<(string,string,double)> progress,CancellationToken cancellationToken)
            => RenameAsync(items,false,progress,cancellationToken);

        public Task<List<AddinOperationResult>> EnableAsync(IEnumerable<InstalledAddin> items,IProgress<(string,string,double)> progress,CancellationToken cancellationToken)
            => RenameAsync(items,true,progress,cancellationToken);

        /// <summary>
        /// The input is snapshotted by SafeItems before Task.Run, so enumeration happens on the
        /// caller's thread and null entries are dropped. Cancellation stops before the next item
        /// and returns only the results gathered so far, though the final "done" progress of 1 is
        /// still reported.
        /// </summary>
        private async Task<List<AddinOperationResult>> RenameAsync(
            IEnumerable<InstalledAddin> source,
            bool enable,
            IProgress<(string CurrentItem, string Phase, double Fraction)> progress,
            CancellationToken cancellationToken)
        {
            var items=SafeItems(source);
            return await Task.Run(()=>
            {
                var results=new List<AddinOperationResult>();
                for(var i=0;i<items.Count;i++)
                {
                    if(cancellationToken.IsCancellationRequested)break;
                    var item=items[i];
                    // The fraction is reported before the item is processed, e.g. the third of
                    // four items reports Progress(2,4)=0.5.
                    progress?.Report((item.DisplayName,enable?"Đang bật lại add-in":"Đang tạm tắt add-in",Progress(i,items.Count)));
                    var result=RenameOne(item,enable);
                    results.Add(result);
                    WriteLog($"{(enable?"ENABLE":"DISABLE")} | {item.ManifestPath} | {(result.Ok?"OK":result.MessageEn)}");
                }
                progress?.Report((string.Empty,"Hoàn tất",1));
                return results;
            },cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks run in order: validation, then the process check, then suffix checks. Example:
        /// disabling "C:\x\Foo.addin" targets "C:\x\Foo.addin.zfoff"; enabling strips the six
        /// characters of ".zfoff" to return to "Foo.addin".
        /// </summary>
        private AddinOperationResult RenameOne(InstalledAddin item,bool enable)
        {
            var validation=ValidateItem(item);
            if(validation!=null)return validation;
            if(IsRevitRunning())return RevitRunning(item);

            try
            {
                var source=Path.GetFullPath(item.ManifestPath);
                string target;
                if(enable)
                {
                    if(!source.EndsWith(".addin.zfoff",StringComparison.OrdinalIgnoreCase))
                    {
                        return Failure(item,"Add-in chưa bị tạm tắt.","The add-in is not disabled.");
                    }
                    target=source.Substring(0,source.Length-".zfoff".Length);
                }
                else
                {
                    if(!source.EndsWith(".addin",StringComparison.OrdinalIgnoreCase))
                    {
                        return Failure(item,"Add-in không ở trạng thái đang bật.","The add-in is not enabled.");
                    }
                    target=source+".zfoff";
                }
                // When both source and target are missing, this branch is skipped and File.Move
                // throws, which the catch turns into a failure result.
                if(!File.Exists(source)&&File.Exists(target))
                {
                    // A manifest shared by several Revit years was renamed by an earlier selected entry.
                    item.ManifestPath=target;
                    item.IsDisabled=!enable;
                    return Success(item,enable?"Đã bật lại.":"Đã tạm tắt.",enable?"Enabled.":"Disabled.");
                }
                // Both files existing means neither state can be reached by a rename, so the item
                // is left untouched.
                if(File.Exists(target))
                {
                    return Failure(item,"Tệp đích đã tồn tại; không ghi đè.","The destination already exists; it was not overwritten.");
                }
                File.Move(source,target);
                item.ManifestPath=target;
                item.IsDisabled=!enable;
                return Success(item,enable?"Đã bật lại.":"Đã tạm tắt.",enable?"Enabled.":"Disabled.");
            }
            catch(Exception ex)
            {
                return Failure(item,"Không thể đổi trạng thái: "+ex.Message,"Could not change state: "+ex.Message);
            }
        }

        /// <summary>
        /// Unlike the rename path, a token already cancelled when the work starts throws
        /// OperationCanceledException rather than returning results. A cancel during the loop
        /// returns partial results.
        /// </summary>
        public async Task<List<AddinOperationResult>> UninstallAsync(
            IEnumerable<InstalledAddin> source,
            bool createBackup,
            IProgress<(string CurrentItem, string Phase, double Fraction)> progress,
            CancellationToken cancellationToken)
        {
            var items=SafeItems(source);
            return await Task.Run(()=>
            {
                LastBackupPath=null;
                cancellationToken.ThrowIfCancellationRequested();
                // One up-front check blocks the whole batch; UninstallOne checks again per item in
                // case the process starts mid-run.
                if(IsRevitRunning())
                {
                    var blocked=items.Select(RevitRunning).ToList();
                    foreach(var item in items)
                    {
                        WriteLog($"UNINSTALL | {item.ManifestPath} | FAILED | Revit is running");
                    }
                    return blocked;
                }
                if(createBackup)
                {
                    progress?.Report((string.Empty,"Đang tạo bản sao lưu",0.03));
                    try
                    {
                        // CreateBackup throws on any problem, including cancellation, since
                        // OperationCanceledException is also caught here. That turns the whole
                        // batch into failures before anything is deleted.
                        LastBackupPath=CreateBackup(items,cancellationToken);
                    }
                    catch(Exception ex)
                    {
                        WriteLog("BACKUP | FAILED | "+ex);
                        var viMessage="Sao lưu thất bại; chưa xóa bất kỳ tệp nào: "+ex.Message;
                        var enMessage="Backup failed; no files were deleted: "+ex.Message;
                        foreach(var item in items)
                        {
                            WriteLog($"UNINSTALL | {item.ManifestPath} | FAILED | Backup failed");
                        }
                        return items.Select(item=>Failure(item,viMessage,enMessage)).ToList();
                    }
                }
                var results=new List<AddinOperationResult>();
                // Keyed by the normalized bundle root, so several selected entries pointing at one
                // bundle share a single deletion. A later entry copies the first outcome instead
                // of failing on an already-removed folder.
                var bundleResults=new Dictionary<string,AddinOperationResult>(StringComparer.OrdinalIgnoreCase);
                for(var i=0;i<items.Count;i++)
                {
                    if(cancellationToken.IsCancellationRequested)break;
                    var item=items[i];
                    // Uninstall progress is scaled into 0.08–0.98 after the backup's 0.03, e.g.
                    // item 2 of 4 gives 0.08+0.5*0.9=0.53.
                    progress?.Report((item.DisplayName,"Đang gỡ cài đặt",0.08+Progress(i,items.Count)*0.9));
                    AddinOperationResult result;
                    if(TryGetDeletableBundleRoot(item,out var bundleRoot)
                       && bundleResults.TryGetValue(bundleRoot,out var sharedResult))
                    {
                        result=sharedResult.Ok
                            ? Success(item,
                                "Gói bundle chung đã được gỡ ở mục đã chọn trước.",
                                "The shared bundle was removed by an earlier selected entry.")
                            : Failure(item,sharedResult.MessageVi,sharedResult.MessageEn);
                    }
                    else
                    {
                        result=UninstallOne(item);
                        // bundleRoot is null whenever TryGetDeletableBundleRoot returned false, so
                        // only bundle items are recorded.
                        if(!string.IsNullOrWhiteSpace(bundleRoot))
                            bundleResults[bundleRoot]=result;
                    }
                    results.Add(result);
                    WriteLog($"UNINSTALL | {item.ManifestPath} | {(result.Ok?"OK":result.MessageEn)}");
                }
                progress?.Report((string.Empty,"Hoàn tất",1));
                return results;
            },cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The archive is written to a ".tmp" file and renamed only after the zip is closed, so a
        /// finished archive name never refers to a partial file. Any failure deletes the temporary
        /// file and rethrows.
        /// </summary>
        private string CreateBackup(IList<InstalledAddin> items,CancellationToken token)
        {
            Directory.CreateDirectory(BackupFolder);
            var stamp=DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
            var archive=Path.Combine(BackupFolder,stamp+".zip");
            var uniqueSuffix=2;
            // Name collisions try "-2" up to "-999" appended to the timestamp; if all are taken
            // the IOException below is thrown.
            while(File.Exists(archive)&&uniqueSuffix<1000)
            {
                archive=Path.Combine(BackupFolder,stamp+"-"+uniqueSuffix+".zip");
                uniqueSuffix++;
            }
            var temporary=archive+".tmp";
            if(File.Exists(archive))throw new IOException("Không tạo được tên tệp sao lưu chưa dùng.");
            try
            {
                // CreateNew makes an existing leftover ".tmp" with the same name fail rather than
                // be overwritten.
                using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                using(var zip=new ZipArchive(stream,ZipArchiveMode.Create,false))
                {
                    // Each bundle root is archived once even if several selected entries share it;
                    // later entries just skip.
                    var backedUpBundleRoots=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for(var itemIndex=0;itemIndex<items.Count;itemIndex++)
                    {
                        token.ThrowIfCancellationRequested();
                        var item=items[itemIndex];
                        var validation=ValidateItem(item);
                        // A single invalid item aborts the whole backup and therefore the whole
                        // uninstall.
                        if(validation!=null)throw new InvalidOperationException(validation.MessageVi);
                        if(TryGetDeletableBundleRoot(item,out var bundleRoot))
                        {
                            if(backedUpBundleRoots.Add(bundleRoot))
                            {
                                // The entry prefix uses the 1-based item index, e.g. index 2 of a
                                // bundle "Foo" becomes "bundle-03-Foo". Values of 100 or more
                                // simply print three digits.
                                var bundleEntry="bundle-"+(itemIndex+1).ToString("00")+"-"+Path.GetFileName(bundleRoot);
                                AddDirectory(zip,bundleRoot,bundleEntry,token);
                            }
                            continue;
                        }
                        if(!File.Exists(item.ManifestPath))
                        {
                            throw new FileNotFoundException("Không tìm thấy manifest.",item.ManifestPath);
                        }
                        // Non-bundle items store the manifest under "item-NN-year/manifest/" and
                        // each assembly folder under "files/folder-NN". ExternalAssemblyFolders
                        // are not archived.
                        var folder="item-"+(itemIndex+1).ToString("00")+"-"+item.RevitYear;
                        AddFile(zip,item.ManifestPath,folder+"/manifest/"+Path.GetFileName(item.ManifestPath));
                        for(var folderIndex=0;folderIndex<item.AssemblyFolders.Count;folderIndex++)
                        {
                            var assemblyFolder=item.AssemblyFolders[folderIndex];
                            // The boundary is rechecked here because the folder list comes from an
                            // earlier scan and may no longer pass.
                            if(!AddinScannerService.IsSafeAssemblyFolder(item.ManifestPath,item.RevitYear,assemblyFolder))
                            {
                                throw new InvalidOperationException("Thư mục assembly không còn nằm trong biên an toàn.");
                            }
                            AddDirectory(zip,assemblyFolder,folder+"/files/folder-"+(folderIndex+1).ToString("00"),token);
                        }
                    }
                }
                File.Move(temporary,archive);
            }
            catch
            {
                try{ if(File.Exists(temporary))File.Delete(temporary); }catch{}
                throw;
            }
            WriteLog("BACKUP | OK | "+archive);
            return archive;
        }

        /// <summary>
        /// Walks the tree iteratively with a stack and rejects any reparse-point directory rather
        /// than following it. Entry names keep the path relative to root with '/' separators.
        /// </summary>
        private static void AddDirectory(ZipArchive archive,string root,string prefix,CancellationToken token)
        {
            var directories=new Stack<string>();
            directories.Push(root);
            while(directories.Count>0)
            {
                token.ThrowIfCancellationRequested();
                var directory=directories.Pop();
                var attributes=new DirectoryInfo(directory).Attributes;
                if((attributes&FileAttributes.ReparsePoint)!=0)
                    throw new IOException("Reparse point is not allowed in backup source.");
                foreach(var file in Directory.GetFiles(directory))
                {
                    var relative=RelativePath(root,file);
                    AddFile(archive,file,prefix+"/"+relative.Replace(Path.DirectorySeparatorChar,'/'));
                }
                foreach(var child in Directory.GetDirectories(directory))
                    directories.Push(child);
            }
        }

        private static void AddFile(ZipArchive archive,string path,string entryName)
        {
            // A reparse-point file aborts the backup in the same way as a reparse-point directory.
            if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)
                throw new IOException("Reparse point is not allowed in backup source.");
            var entry=archive.CreateEntry(entryName,CompressionLevel.Optimal);
            // FileShare.Read lets other readers keep the file open while it is copied.
            using(var input=File.Open(path,FileMode.Open,FileAccess.Read,FileShare.Read))
            using(var output=entry.Open())
                input.CopyTo(output);
        }

        /// <summary>
        /// Bundle items delete the whole bundle root. Other items first confirm every existing
        /// assembly folder is inside the boundary, so nothing is deleted if any check fails. They
        /// then delete the folders and finally the manifest. FreedBytes is measured before each
        /// deletion.
        /// </summary>
        private AddinOperationResult UninstallOne(InstalledAddin item)
        {
            var validation=ValidateItem(item);
            if(validation!=null)return validation;
            if(IsRevitRunning())return RevitRunning(item);

            long freed=0;
            try
            {
                if(TryGetDeletableBundleRoot(item,out var bundleRoot))
                {
                    // Size is best effort and counts 0 for anything unreadable, so FreedBytes can
                    // understate what was removed.
                    freed=DirectorySizeBestEffort(bundleRoot);
                    DeleteDirectory(bundleRoot);
                    return new AddinOperationResult
                    {
                        Item=item,
                        Ok=true,
                        FreedBytes=freed,
                        MessageVi="Đã gỡ toàn bộ gói bundle.",
                        MessageEn="Bundle package removed in full."
                    };
                }

                if(item.AssemblyFolders.Any(assemblyFolder=>Directory.Exists(assemblyFolder)
                    &&!AddinScannerService.IsSafeAssemblyFolder(item.ManifestPath,item.RevitYear,assemblyFolder)))
                {
                    return Failure(item,
                        "Đã bỏ qua thư mục không còn nằm trong biên an toàn.",
                        "A folder outside the current safety boundary was skipped.");
                }
                foreach(var assemblyFolder in item.AssemblyFolders)
                {
                    // A folder shared with an earlier selected entry is already gone.
                    if(!Directory.Exists(assemblyFolder))continue;
                    freed+=DirectorySizeBestEffort(assemblyFolder);
                    DeleteDirectory(assemblyFolder);
                }
                // Reaching this point means any assembly folders above have already been deleted,
                // and the result still reports failure.
                if(!File.Exists(item.ManifestPath))
                {
                    return Failure(item,"Không tìm thấy manifest.","Manifest was not found.");
                }
                ClearReadOnly(item.ManifestPath);
                freed+=new FileInfo(item.ManifestPath).Length;
                File.Delete(item.ManifestPath);
                // External folders are never deleted; they are only listed in the message for the
                // user.
                var hasExternalFolders=item.ExternalAssemblyFolders.Count>0;
                var externalList=string.Join("; ",item.ExternalAssemblyFolders);
                return new AddinOperationResult
                {
                    Item=item,
                    Ok=true,
                    FreedBytes=freed,
                    MessageVi=hasExternalFolders
                        ? "Đã gỡ đăng ký; file chương trình tại "+externalList+" được giữ nguyên và phải gỡ bằng bộ cài của hãng."
                        : "Đã gỡ cài đặt.",
                    MessageEn=hasExternalFolders
                        ? "Registration removed; program files at "+externalList+" were preserved and must be removed with the vendor installer."
                        : "Uninstalled."
                };
            }
            catch(Exception ex)
            {
                return Failure(item,"Không thể gỡ cài đặt: "+ex.Message,"Could not uninstall: "+ex.Message);
            }
        }

        /// <summary>
        /// Refuses the tree if any entry is a reparse point, so the recursive delete does not pass
        /// through a link. Read-only flags are cleared on files and all directory attributes are
        /// reset before Directory.Delete, which would otherwise fail on read-only entries.
        /// </summary>
        private static void DeleteDirectory(string root)
        {
            EnsureTreeHasNoReparsePoint(root);
            foreach(var file in Directory.GetFiles(root,"*",SearchOption.AllDirectories))
            {
                ClearReadOnly(file);
            }
            // Longer paths come first, so nested directories are handled before their parents;
            // each one is checked again for a reparse point.
            foreach(var directory in Directory.GetDirectories(root,"*",SearchOption.AllDirectories)
                .OrderByDescending(path=>path.Length))
            {
                var info=new DirectoryInfo(directory);
                if((info.Attributes&FileAttributes.ReparsePoint)!=0)
                    throw new IOException("Reparse point encountered during delete.");
                info.Attributes=FileAttributes.Directory;
            }
            new DirectoryInfo(root).Attributes=FileAttributes.Directory;
            Directory.Delete(root,true);
        }

        /// <summary>
        /// Returns true only for a bundle item that allows bundle deletion and whose root passes
        /// the scanner's bundle check. The root is normalized to a full path without a trailing
        /// separator, so it works as a dictionary or set key under case-insensitive comparison.
        /// </summary>
        private static bool TryGetDeletableBundleRoot(InstalledAddin item,out string bundleRoot)
        {
            bundleRoot=null;
            if(item==null
               || item.Source!=AddinSourceKind.Bundle
               || !item.CanDeleteBundle
               || !AddinScannerService.IsSafeBundleFolder(item.BundleRoot))
                return false;
            bundleRoot=Path.GetFullPath(item.BundleRoot)
                .TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
            return true;
        }

        private static void EnsureTreeHasNoReparsePoint(string root)
        {
            var directories=new Stack<string>();
            directories.Push(root);
            while(directories.Count>0)
            {
                var directory=directories.Pop();
                // The root itself is checked as well as every child, since a junction at the top
                // would redirect the entire walk.
                if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0)
                    throw new IOException("Reparse point encountered in assembly folder.");
                foreach(var entry in Directory.GetFileSystemEntries(directory))
                {
                    var attributes=File.GetAttributes(entry);
                    if((attributes&FileAttributes.ReparsePoint)!=0)
                        throw new IOException("Reparse point encountered in assembly folder.");
                    if((attributes&FileAttributes.Directory)!=0)
                        directories.Push(entry);
                }
            }
        }

        private static void ClearReadOnly(string path)
        {
            var attributes=File.GetAttributes(path);
            if((attributes&FileAttributes.ReadOnly)!=0)
            {
                File.SetAttributes(path,attributes&~FileAttributes.ReadOnly);
            }
        }

        /// <summary>
        /// Any failure, including a missing root, yields 0 instead of an exception, so sizing never
        /// blocks a deletion.
        /// </summary>
        private static long DirectorySizeBestEffort(string root)
        {
            try
            {
                return Directory.GetFiles(root,"*",SearchOption.AllDirectories)
                    .Sum(path=>{ try{return new FileInfo(path).Length;}catch{return 0L;} });
            }
            catch{return 0L;}
        }

        /// <summary>
        /// The separator appended to the root stops "C:\AB\x" from matching root "C:\A". Example:
        /// root "C:\A" and file "C:\A\b\c.dll" give "b\c.dll".
        /// </summary>
        private static string RelativePath(string root,string path)
        {
            var fullRoot=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)
                +Path.DirectorySeparatorChar;
            var full=Path.GetFullPath(path);
            if(!full.StartsWith(fullRoot,StringComparison.OrdinalIgnoreCase))
                throw new IOException("Backup path escaped its root.");
            return full.Substring(fullRoot.Length);
        }

        private static List<InstalledAddin> SafeItems(IEnumerable<InstalledAddin> source)
        {
            return (source??Enumerable.Empty<InstalledAddin>()).Where(item=>item!=null).ToList();
        }

        /// <summary>
        /// Returns the first matching refusal or null; an item flagged IsGarvoro is rejected before
        /// the protected or malformed-manifest checks.
        /// </summary>
        private static AddinOperationResult ValidateItem(InstalledAddin item)
        {
            if(item.IsGarvoro)
            {
                return Failure(item,"Không thể thay đổi add-in GARVORO từ cửa sổ này.",
                    "GARVORO cannot be changed from this window.");
            }
            if(item.IsProtected)
            {
                return Failure(item,"Đây là thành phần của bản cài Revit — chỉ xem, không thao tác.",
                    "This ships with Revit itself - read-only.");
            }
            if(item.HasManifestError)
            {
                return Failure(item,"Manifest bị lỗi nên không thể thao tác.",
                    "The malformed manifest cannot be changed.");
            }
            return null;
        }

        private static AddinOperationResult RevitRunning(InstalledAddin item)
        {
            return Failure(item,"Hãy đóng toàn bộ Revit trước khi tiếp tục.",
                "Close every Revit process before continuing.");
        }

        /// <summary>
        /// Any error while listing processes counts as running, so an unknown state blocks changes.
        /// Each returned Process object is disposed after counting.
        /// </summary>
        private static bool IsRevitRunning()
        {
            try
            {
                var processes=Process.GetProcessesByName("Revit");
                try
                {
                    return processes.Length>0;
                }
                finally
                {
                    foreach(var process in processes)
                    {
                        process.Dispose();
                    }
                }
            }
            catch{return true;}
        }

        private static double Progress(int index,int count)
        {
            // An empty list reports 1 to avoid dividing by zero.
            return count==0 ? 1 : (double)index/count;
        }

        private static AddinOperationResult Success(InstalledAddin item,string vi,string en)
        {
            return new AddinOperationResult{Item=item,Ok=true,MessageVi=vi,MessageEn=en};
        }

        private static AddinOperationResult Failure(InstalledAddin item,string vi,string en)
        {
            return new AddinOperationResult{Item=item,Ok=false,MessageVi=vi,MessageEn=en};
        }

        /// <summary>
        /// Each line is prefixed with a local timestamp. Any I/O error is swallowed so logging
        /// cannot turn a completed operation into a failure.
        /// </summary>
        public void WriteLog(string message)
        {
            try
            {
                lock(_logGate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.AppendAllText(
                        LogPath,
                        "["+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"] "+message+Environment.NewLine);
                }
            }
            catch{}
        }

    }
}
