using Epic.OnlineServices;
using Epic.OnlineServices.Platform;

using HarmonyLib;

using Network;

using NostalgiaRust.Logging;

using UnityEngine;

namespace NostalgiaRust.CloudData;

using System.Reflection.Emit;
using Facepunch;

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
