/*
 * Downloads an update bundle ZIP into a file named by its hash under the install root, resuming a
 * partial file with an HTTP Range request. Fetch loops over Append, which streams the missing
 * bytes and reports the byte count through progress. It then checks the finished file with
 * UpdateService.Matches and deletes it on a mismatch, so the next run starts from zero.
 */
using System.IO;
using System.Net;
using System.Net.Http;

namespace BelraRex.Core;

public sealed class BundleDownload(HttpClient http,string root)
{
    private const int MaximumAttempts=3,BufferBytes=128*1024;

    /// <summary>
    /// Returns the path of the verified ZIP. It is kept in .launcher-bundles, which
    /// UpdateTransaction.Prepare does not wipe, under the bundle's hash, so an interrupted download
    /// resumes on the next run.
    /// </summary>
    public async Task<string> Fetch(Uri manifest,UpdateBundle bundle,Action<long> progress,CancellationToken cancellation)
    {
        var uri=UpdatePaths.WithVersion(UpdatePaths.DownloadUri(manifest,bundle.Url),bundle.Sha256);
        var folder=Path.Combine(root,".launcher-bundles");Directory.CreateDirectory(folder);
        var path=Path.Combine(folder,bundle.Sha256.ToLowerInvariant()+".zip");
        // Only IOException and HttpRequestException are swallowed, and only on attempts 1 and 2; a
        // third failure, or any InvalidDataException from Append, propagates. Each retry calls
        // Append again, which resumes from the file's current length.
        for(var attempt=1;;attempt++)
        {
            // A file already at full size is not asked for again; the hash check below decides.
            try{if(!File.Exists(path)||new FileInfo(path).Length<bundle.Size)await Append(uri,path,bundle.Size,progress,cancellation);break;}
            catch(Exception error) when((error is IOException or HttpRequestException)&&attempt<MaximumAttempts){}
        }
        if(!await UpdateService.Matches(path,new UpdateFile{Path=bundle.Url,Size=bundle.Size,Sha256=bundle.Sha256},cancellation)){File.Delete(path);throw new InvalidDataException("El ZIP descargado no pasó la verificación SHA-256.");}
        return path;
    }

    private async Task Append(Uri uri,string path,long size,Action<long> progress,CancellationToken cancellation)
    {
        // Example: size 1000 with 400 bytes on disk sends Range bytes=400-, then requires a 206
        // whose Content-Range starts at 400 with total 1000, and a Content-Length of 600 if one is
        // sent.
        var have=File.Exists(path)?new FileInfo(path).Length:0;
        using var request=new HttpRequestMessage(HttpMethod.Get,uri){Version=http.DefaultRequestVersion,VersionPolicy=http.DefaultVersionPolicy};
        if(have>0) request.Headers.Range=new(have,null);
        using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation);
        response.EnsureSuccessStatusCode();
        // A plain 200 means the server ignored the range, so have drops to 0 and FileMode.Create
        // truncates the file to rewrite it from the start.
        if(response.StatusCode==HttpStatusCode.PartialContent){var range=response.Content.Headers.ContentRange;if(range is null||range.From!=have||range.Length!=size)throw new InvalidDataException("Rango del ZIP incorrecto.");}else have=0;
        if(response.Content.Headers.ContentLength is {} length && length!=size-have)throw new InvalidDataException("Tamaño del ZIP incorrecto.");
        await using(var file=new FileStream(path,have>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None,BufferBytes,true))
        await using(var input=await response.Content.ReadAsStreamAsync(cancellation))
        {
            var buffer=new byte[BufferBytes];var read=have;long last=0;
            progress(read);
            int count;
            while((count=await input.ReadAsync(buffer,cancellation))>0)
            {
                read+=count;if(read>size)throw new InvalidDataException("El ZIP supera el tamaño declarado.");
                await file.WriteAsync(buffer.AsMemory(0,count),cancellation);
                // Progress is reported once before the loop, at most every 150 ms inside it, and
                // once more at the end.
                if(Environment.TickCount64-last>=150){progress(read);last=Environment.TickCount64;}
            }
            if(read!=size)throw new IOException("Descarga ZIP incompleta; se reanudará.");progress(read);
        }
    }
}
