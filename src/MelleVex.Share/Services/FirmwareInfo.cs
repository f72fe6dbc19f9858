/*
 * Checks a server for software and firmware updates and downloads firmware files.
 * SoftwareUpdateService fetches an XML document from its URL and reads the latest software version
 * and download link. It also builds one FirmwareInfo per Device element, keyed by device name.
 * Each FirmwareInfo maps its device type and version to a .dfu path in one fixed folder. Its
 * Downlaod method fetches a zip, extracts the .dfu entry to that path and deletes the zip.
 * LatestVersion, IsNewVersionAvailable, DownloadUpdate and FirmwareInfos reflect server data only
 * after CheckInfoFromServer completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;

namespace MelleVex.Share.Services
{
    public class FirmwareInfo
    {
        /// <summary>
        /// The shared folder for all firmware files, built once. It ends with a backslash so
        /// FileName can append a plain file name.
        /// </summary>
        static readonly string FirmwareFolder = KnownFolders.GetPath(KnownFolder.PublicDownloads) + "\\Thorlabs\\melleVex\\FirmwareFiles\\";

        private string _deviceType;
        private string _downloadLink;
        private string _latestVersion;

        public FirmwareInfo(string deviceType, string version, string downloadLink)
        {
            _deviceType = deviceType;
            _latestVersion = version;
            _downloadLink = downloadLink;
        }

        /// <summary>
        /// Example: device type "A" and version "1.2" give FirmwareFolder + "A_1.2.dfu". Both parts
        /// come from server XML, which is why Downlaod checks the result.
        /// </summary>
        public string FileName => FirmwareFolder + _deviceType + "_" + _latestVersion + ".dfu";

        public bool IsDownloaded => File.Exists(FileName);
        public async Task Downlaod(CancellationToken token, Action<int> processCallback = null)
        {
            using (WebClient client = new WebClient())
            using (token.Register(client.CancelAsync))
            {
                // Passes WebClient's 0–100 progress percentage to the optional callback.
                client.DownloadProgressChanged += (s, e) =>
                {
                    processCallback?.Invoke(e.ProgressPercentage);
                };

                var fileName = FileName;
                // Rejects names that resolve outside the firmware folder, for example a version
                // containing ..\ segments, before anything is written.
                if (!IsInFirmwareFolder(fileName))
                    throw new InvalidOperationException("The firmware file name \"" + fileName + "\" is not valid.");
                try
                {
                    // The archive is downloaded next to the target as <name>.dfu.zip. Only its
                    // directory is created here; the download itself writes the file.
                    string tempName = fileName + ".zip";
                    if (!File.Exists(tempName))
                    {
                        var fd = new FileInfo(tempName);
                        if (!Directory.Exists(fd.DirectoryName)) Directory.CreateDirectory(fd.DirectoryName);
                    }
                    
                    // Cancelling the token calls CancelAsync through the registration above, which
                    // makes this await fail and moves control to the catch.
                    await client.DownloadFileTaskAsync(_downloadLink, tempName);                    
                    using (ZipArchive archive = ZipFile.OpenRead(tempName))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries.Where(en => en.FullName.EndsWith(".dfu")))
                        {
                            entry.ExtractToFile(fileName);
                        }
                    }
                    File.Delete(tempName);
                }
                catch (Exception ex)
                {
                    // Removes any partly extracted .dfu so IsDownloaded reports false after a
                    // failure, then rethrows.
                    File.Delete(fileName);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Compares full, normalized paths case-insensitively. The root gets a trailing separator
        /// so a sibling folder whose name merely starts with the same text doesn't match.
        /// </summary>
        private static bool IsInFirmwareFolder(string path)
        {
            string root = Path.GetFullPath(FirmwareFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SoftwareUpdateService
    {
        private string _curVersion = string.Empty;
        private string _checkUptUrl = string.Empty;
        private string _serverVersion = string.Empty;
        private string _downloadLink = string.Empty;

        public SoftwareUpdateService(string version, string url)
        {
            _curVersion = version;
            _checkUptUrl = url;
        }

        private Dictionary<string, FirmwareInfo> _firmwareInfos = new Dictionary<string, FirmwareInfo>();
        public Dictionary<string, FirmwareInfo> FirmwareInfos => _firmwareInfos;

        public string CurVersion => _curVersion;

        public string LatestVersion => _serverVersion;

        /// <summary>
        /// Before a server check, LatestVersion is empty. It then parses as 0, so any current
        /// version with a non-zero first part reports no update.
        /// </summary>
        public bool IsNewVersionAvailable => CompareVersion(_serverVersion, _curVersion);

        public async Task CheckInfoFromServer()
        {
            // Old entries are cleared first because ParseUpdateInfo uses Add, which throws on a
            // device name it already holds.
            _firmwareInfos.Clear();
            string strHtml = await GetServerUpdateInfo();
            ParseUpdateInfo(strHtml);
        }

        private Task<string> GetServerUpdateInfo()
        {
            return Task.Run(() =>
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_checkUptUrl);
                // The timeout is in milliseconds. The blocking request runs on a thread-pool
                // thread through Task.Run.
                request.Timeout = 3000;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    string strHtml = sr.ReadToEnd();

                    return strHtml;
                }
            });
        }

        private void ParseUpdateInfo(string strHtml)
        {
            XDocument xdoc = XDocument.Load(new StringReader(strHtml.Trim()));

            var versionElement = xdoc.Descendants("VersionNumber").FirstOrDefault();
            if (versionElement != null)
            {
                _serverVersion = versionElement.Value;
            }
            var linkElement = xdoc.Descendants("DownloadLink").FirstOrDefault();
            if (linkElement != null)
            {
                _downloadLink = linkElement.Value;
            }

            foreach (XElement deviceEl in xdoc.Descendants("Device"))
            {
                var name = deviceEl.Element("Name").Value;
                FirmwareInfo info = new FirmwareInfo(name, deviceEl.XPathSelectElement("./Firmware/Version").Value, deviceEl.XPathSelectElement("./Firmware/DownloadLink").Value);
                _firmwareInfos.Add(name, info);
            }
        }

        /// <summary>
        /// True only when version1 is strictly newer. Dot-separated parts are compared numerically:
        /// "1.2.10" vs "1.2.9" is true at the third part. When the shared parts are equal, the one
        /// with more parts wins, so "1.2.0" vs "1.2" is true and "1.2" vs "1.2" is false.
        /// </summary>
        private bool CompareVersion(string version1, string version2)
        {
            string[] spt1 = version1.Split('.');
            string[] spt2 = version2.Split('.');
            int count = spt1.Length < spt2.Length ? spt1.Length : spt2.Length;
            for (int i = 0; i < count; i++)
            {
                // An empty or non-numeric part counts as 0.
                int.TryParse(spt1[i], out int iValue1);
                int.TryParse(spt2[i], out int iValue2);
                if (iValue1 > iValue2)
                {
                    return true;
                }
                if (iValue1 < iValue2)
                {
                    return false;
                }
            }
            if (spt1.Length > spt2.Length)
            {
                return true;
            }
            return false;
        }

        public void DownloadUpdate()
        {
            // The link is opened through the shell, so its default handler receives it. Nothing
            // happens until a server check has found a link.
            if (string.IsNullOrEmpty(_downloadLink)) return;

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal,
                UseShellExecute = true,
                FileName = _downloadLink,
                ErrorDialog = true
            });
        }
    }
}
