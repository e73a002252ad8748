/*
 * Loads, checks, saves and delivers a task's work artifact inside the chat's artifact dialog.
 * LoadPreview fetches the preview and accepts it only if it matches the open task and its hash,
 * and stores it in the shared preview field. DownloadArtifact and DeliverArtifact both act on a
 * snapshot of that field. Every await is followed by a check that the dialog is still open and the
 * account owner is unchanged before the UI is touched.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Security.Cryptography;
using QRCoder;
using Markdig;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace PelnoFen{
    sealed partial class Chat {
        enum EmailOrigin { Wallet, Subscription, Settings }
        sealed partial class ArtifactView {
            /// <summary>
            /// Preview is cleared first so the other actions stay inert until the new preview is
            /// accepted. The preview must match the open task's id, projectId and revision. Its
            /// UTF-8 content must equal the declared byte count, be at most 24000 bytes, and hash
            /// to the given lowercase hex SHA-256. Share needs a delivery object plus canShare;
            /// deliver needs canSave. Any failure shows the error and the read button for a retry.
            /// </summary>
            public async Task LoadPreview(){preview=null;Report.read.IsEnabled=false;Report.download.Visibility=Report.share.Visibility=Report.deliver.Visibility=Visibility.Collapsed;Report.info.Text="正在读取成果…";try{try{var j=await Report.Host.api.Json("GET",Report.basePath+"&artifact=preview");if(!Report.dialog.IsVisible)return;var p=j["preview"] as JObject;if(Report.Host.api.Owner!=Report.owner||p==null||(string)p["taskId"]!=(string)Report.task["id"]||(string)p["projectId"]!=(string)Report.task["projectId"]||(int)p["taskRevision"]!=(int)Report.task["revision"])throw new InvalidDataException("工作版本已变化，请返回并重新打开。");var bytes=Encoding.UTF8.GetBytes((string)p["content"]);using(var hash=System.Security.Cryptography.SHA256.Create())if(bytes.Length!=(int)p["bytes"]||bytes.Length>24000||BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-","").ToLowerInvariant()!=(string)p["sha256"])throw new InvalidDataException("无法校验成果内容。");preview=p;Report.showContent((string)p["content"],true);Report.info.Text=ResultName(p);Report.share.Visibility=p["delivery"] is JObject&&(bool?)p["canShare"]==true?Visibility.Visible:Visibility.Collapsed;Report.download.Visibility=Visibility.Visible;Report.read.Visibility=Visibility.Collapsed;Report.deliver.Visibility=(bool?)p["canSave"]==true?Visibility.Visible:Visibility.Collapsed;}catch(Exception ex){Report.info.Text=Error(ex);Report.read.Visibility=Visibility.Visible;}}finally{Report.read.IsEnabled=true;}}
            /// <summary>
            /// The existing file's write time is recorded before the download. A change to it means
            /// another writer touched the file, so the save aborts rather than overwriting. Bytes
            /// go to a CreateNew temp file in the same directory, then replace or move into place.
            /// The finally removes any temp file left behind.
            /// </summary>
            public async void DownloadArtifact(){var p=preview;if(p==null||Report.Host.api.Owner!=Report.owner)return;Report.download.IsEnabled=false;try{var save=new Microsoft.Win32.SaveFileDialog{FileName=ResultName(p),DefaultExt=System.IO.Path.GetExtension(ResultName(p)),Filter="成果文件 (*"+System.IO.Path.GetExtension(ResultName(p))+")|*"+System.IO.Path.GetExtension(ResultName(p)),Title="保存工作成果"};if(save.ShowDialog(Report.dialog)!=true)return;var target=new FileInfo(save.FileName);var original=target.Exists;var stamp=original?target.LastWriteTimeUtc:DateTime.MinValue;var artifact=(p["delivery"] is JObject?"download":"report-download")+"&revision="+(int)p["taskRevision"]+"&sha256="+(string)p["sha256"];var bytes=await Report.Host.api.DownloadWork(Report.basePath+"&artifact="+artifact,(int)p["bytes"],(string)p["sha256"]);if(!Report.dialog.IsVisible||Report.Host.api.Owner!=Report.owner)return;var temp=System.IO.Path.Combine(target.DirectoryName,".yonder-"+Guid.NewGuid().ToString("N")+".tmp");try{using(var file=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))file.Write(bytes,0,bytes.Length);target.Refresh();if(original){if(!target.Exists||target.LastWriteTimeUtc!=stamp)throw new IOException("本地文件已变化，请另选文件名。");System.IO.File.Replace(temp,target.FullName,null);}else System.IO.File.Move(temp,target.FullName);}finally{if(System.IO.File.Exists(temp))System.IO.File.Delete(temp);}Report.info.Text="已下载 · "+target.Name;}catch(Exception ex){Report.info.Text=Error(ex);}finally{Report.download.IsEnabled=true;}}
            /// <summary>
            /// Preview is nulled and its buttons hidden before the request, so a repeated click
            /// returns early. On failure the user must read the artifact again. The reply counts
            /// only if its delivery names this task and the same SHA-256.
            /// </summary>
            public async void DeliverArtifact(){var p=preview;if(p==null||Report.Host.api.Owner!=Report.owner)return;preview=null;Report.download.Visibility=Report.deliver.Visibility=Visibility.Collapsed;try{var u=await Report.Host.api.Json("POST","/api/agent/tasks",new JObject{["action"]="deliver",["expectedAccountId"]=Report.owner,["id"]=Report.task["id"],["revision"]=p["taskRevision"],["projectRevision"]=p["projectRevision"],["sha256"]=p["sha256"],["name"]=ResultName(p),["confirmed"]=true});if(!Report.dialog.IsVisible||Report.Host.api.Owner!=Report.owner)return;if((string)u.SelectToken("delivery.taskId")!=(string)Report.task["id"]||(string)u.SelectToken("delivery.file.sha256")!=(string)p["sha256"])throw new IOException("请重新读取成果，核对项目内的文件。");await refresh();}catch(Exception ex){Report.info.Text="保存结果需要核对。"+Error(ex);Report.read.Visibility=Visibility.Visible;}}
            public async void DeliverWork(){await refresh();}
            public async void DownloadWork(){await refresh();}
            /// <summary>
            /// The task is replaced before refresh runs, so refresh sees the updated task.
            /// </summary>
            public async Task ShowResult(JObject updated){Report.task=updated;await refresh();}
        }
    }
}
