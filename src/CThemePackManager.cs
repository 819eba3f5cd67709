/*
 * Keeps a locally cached theme pack assembly in line with the version the client service
 * advertises. UpdateCache asks the service for the expected hash. Only when ThemePackIsExpired
 * reports a mismatch does it download the zip, unpack it to a temp file, check the hash again,
 * overwrite the cache and reload themes on the main dispatcher.
 */
using System;
using System.Deployment.Application;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Dratavo.Extensions;
using WPF.Themes;

namespace Dratavo.FenlaLia.Common
{
    public class CThemePackManager : BaseSingleton<CThemePackManager>
    {
        private bool _isBusy;
        private readonly string _themePackFilename;
        private readonly string _themePackUrl;

        public string ThemePackFilename { get { return _themePackFilename; } }

        public CThemePackManager()
        {
            _themePackFilename = CUtility.GetDataPathFilename("Dratavo.FenlaLia.ThemePack.dll");
            _themePackUrl = CClientServiceConstants.GetStaticUrl("feed/ThemePack.zip");
        }

        /// <summary>
        /// A null or empty hash, such as when the service call yields nothing, counts as current,
        /// so the existing cache is kept. Otherwise a missing file, or a cached file whose hash
        /// differs, counts as expired.
        /// </summary>
        private bool ThemePackIsExpired( string themePackHash )
        {
            if(!string.IsNullOrEmpty(themePackHash))
            {
                if(!File.Exists(_themePackFilename))
                {
                    return true;
                }
                else
                {
                    byte[] cacheFile = File.ReadAllBytes(_themePackFilename);
                    if(cacheFile.ComputeHash() == themePackHash)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void UpdateCache()
        {
            // Returns at once while an update is in progress. The finally resets the flag on every
            // exit, including the early returns after a failed download or hash check.
            if(_isBusy)
            {
                return;
            }

            _isBusy = true;

            try
            {
                string themePackHash = CServiceProxy.Instance.TryCall<string>(
                    delegate(ClientService.CClientServiceClient svc)
                    {
                        return svc.GetThemePackHash();
                    });

                if(ThemePackIsExpired(themePackHash))
                {
                    using(Dratavo.Net.WebClientWithTimeout wc = new Dratavo.Net.WebClientWithTimeout(10))
                    {
                        wc.Proxy = CHttpUtility.Proxy;
                        wc.UseDefaultCredentials = true;

                        string themePackZip = CUtility.GetNextTempfile(".zip");
                        string themePackDll = CUtility.GetNextTempfile(".dll");

                        try
                        {
                            wc.DownloadFile(new Uri(_themePackUrl), themePackZip);
                        }
                        catch(System.Net.WebException ex)
                        {
                            Logger.Log("Theme Pack Download Web Exception! Details: {0}", Enumerations.ELogLevel.Error, ex.CompleteDetails());
                            return;
                        }

                        Utility.UncompressFile(themePackZip, themePackDll);

                        // The unpacked file is checked against the service hash before it replaces
                        // the cache, so a mismatched download leaves the cached file as it was.
                        byte[] downloadedFile = File.ReadAllBytes(themePackDll);
                        if(downloadedFile.ComputeHash() != themePackHash)
                        {
                            Logger.Log("Downloaded Theme Pack Does Not Match Expected Hash", Enumerations.ELogLevel.Error);
                            return;
                        }

                        // Overwriting is allowed so that an existing cache file is replaced.
                        File.Copy(themePackDll, _themePackFilename, true);

                        // The reload runs on the main dispatcher thread because WPF resources
                        // belong to that thread; Invoke blocks until the reload finishes.
                        CUtility.MainDispatcher.Invoke(
                            DispatcherPriority.Normal,
                            new Action(
                                delegate
                                {
                                    ThemeManager.ReloadThemePack();
                                }));
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Log("CThemePackManager - UpdateCache Exception! Details: {0}", Enumerations.ELogLevel.Error, ex.CompleteDetails());
            }
            finally
            {
                _isBusy = false;
            }
        }
    }
}
