/*
 * Fetches the title-storage file "Manifest" and, if the read succeeds, decodes its bytes as UTF-8
 * into Data; otherwise Data stays null.
 */
namespace NostalgiaRust.CloudData;

internal class ManifestDownloader : BaseTitleDownloader
{
    protected override TitleDownloadInfo GetDownloadInfo()
    {
        return new TitleDownloadInfo()
        {
            Filename = "Manifest"
        };
    }

    protected override void OnDownloadComplete()
    {
        Data = System.Text.Encoding.UTF8.GetString(downloadedData.ToArray());
    }

    internal string Data = null;
}
