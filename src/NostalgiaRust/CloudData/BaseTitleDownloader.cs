/*
 * Downloads one named file from EOS title storage as a coroutine and gathers its chunks into a
 * byte list that subclasses share. Download asks the subclass for the filename and starts the read
 * through the static TitleStorageInterface. It then yields until the completion callback sets the
 * flag. Chunk callbacks append bytes in the order they arrive. Subclasses decode those bytes in
 * OnDownloadComplete, which runs only when the read succeeds.
 */
using Epic.OnlineServices.TitleStorage;
using Epic.OnlineServices;

using NostalgiaRust.Logging;

namespace NostalgiaRust.CloudData;

using System;
using System.Collections.Generic;

internal abstract class BaseTitleDownloader : IDisposable
{
    /// <summary>
    /// This must be set before Download runs; if it is null, the request is null and Download
    /// throws.
    /// </summary>
    internal static TitleStorageInterface TitleStorageInterface;

    private bool completed;

    public struct TitleDownloadInfo
    {
        public string Filename;
    }

    protected abstract TitleDownloadInfo GetDownloadInfo();

    protected List<byte> downloadedData = new List<byte>();

    public System.Collections.IEnumerator Download(ProductUserId id = null)
    {
        NostalgiaLogger.Log("A");
        TitleDownloadInfo info = GetDownloadInfo();
        ReadFileOptions readFileOptions = new ReadFileOptions()
        {
            Filename = info.Filename,
            ReadFileDataCallback = ReadFileData,
            ReadChunkLengthBytes = 2048,
            LocalUserId = id,
        };
        NostalgiaLogger.Log(readFileOptions.Filename);
        var request = BaseTitleDownloader.TitleStorageInterface?.ReadFile(ref readFileOptions, null, ReadFileComplete);
        if (request == null)
        {
            throw new Exception("Request is null");
        }
        NostalgiaLogger.Log("C");
        // Yielding null lets the caller resume this loop once per step until ReadFileComplete
        // runs.
        while (!completed)
            yield return null;
        request.Release();
    }

    private void ReadFileComplete(ref ReadFileCallbackInfo data)
    {
        completed = true;
        if (data.ResultCode == Result.Success)
            OnDownloadComplete();
        NostalgiaLogger.Log($"Complete: {data.ResultCode}");
    }

    private ReadResult ReadFileData(ref ReadFileDataCallbackInfo data)
    {
        NostalgiaLogger.Log("Got chunk");
        downloadedData.AddRange(data.DataChunk);
        return ReadResult.RrContinuereading;
    }

    protected virtual void OnDownloadComplete() { }

    public void Dispose()
    {
    }
}
