/*
 * Runs a one-time background job that captures a DirectX diagnostic report, turns it into a
 * hardware profile and sends it to the client service. CollectHardwareReport starts the worker
 * only when the setting allows it and no worker exists yet. Because the field is never cleared, at
 * most one collection runs per process. The worker waits, runs dxdiag to write XML to a temp file,
 * polls for that file, then parses it and uploads unless the client is shutting down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dratavo.ClientService.Models;
using Dratavo.FenlaLia.Common.ClientService;
using Dratavo.FenlaLia.Common.Properties;
using Dratavo.FenlaLia.Enumerations;

namespace Dratavo.FenlaLia.Common
{
    public static class CHardwareProfileManager
    {
        private static BackgroundWorker _collectionWorker;
        public static void CollectHardwareReport()
        {
            if(!Settings.Default.CollectHardwareProfile) return;
            if(_collectionWorker != null) return;

            _collectionWorker = new BackgroundWorker();
            _collectionWorker.DoWork += CollectionWorker_DoWork;
            _collectionWorker.RunWorkerAsync();
        }


        /// <summary>
        /// This is our entry point for the reporting background worker.
        /// </summary>
        private static void CollectionWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            //give the bulk of startup a little room to breathe...
            Thread.Sleep(5 * 1000);

            //get the hardware report xml
            string xmlProfile = null;
            try
            {
                xmlProfile = GetDxDiagXml();
            }
            catch(Exception dxDiagEx)
            {
                Logger.Log("CHardwareProfileManager - getDxDiagXml Exception! Message: {0}. Stack: {1}.", ELogLevel.Error, dxDiagEx.Message, dxDiagEx.StackTrace);
                return;
            }

            if(xmlProfile == null)
            {
                Logger.Log("CHardwareProfileManager - DxDiagXml could not be found!", ELogLevel.Error);
                return;
            }


            //hydrate the entity class
            var report = new Dratavo.ClientService.Models.CHardwareProfile();
            // Uploads only when the profile could be filled from the XML. A shutdown seen here
            // skips the service call, and errors from the call are logged.
            if(report.SetFromSystemData(xmlProfile))
            {
                //send it
                try
                {
                    if(CCoreManager.State == Dratavo.FenlaLia.Enumerations.EClientState.Shutdown) return;
                    CServiceProxy.Instance.TryCall(svc => svc.SaveHardwareProfile(report));
                }
                catch(Exception saveEx)
                {
                    Logger.Log("CHardwareProfileManager - SaveHardwareProfile Error! {0}", ELogLevel.Error, saveEx.CompleteDetails());
                }
            }
        }

        /// <summary>
        /// Returns the dxdiag comprehensive report.
        /// </summary>
        /// <returns></returns>
        private static string GetDxDiagXml()
        {
            // A unique name per call keeps this report apart from leftover reports of earlier
            // runs. The /x switch makes dxdiag write its XML report to this path.
            string tempOutPath = Path.Combine(CUtility.TempPath, CUtility.UniqueNumber + ".xml");

            var procHost = new Process()
            {
                StartInfo =
                {
                    FileName = "dxdiag.exe",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = "/x \"" + tempOutPath + "\"",
                    WorkingDirectory = Environment.SystemDirectory
                }
            };

            // The loop below polls up to 18 times at 5-second intervals, about 90 seconds in all,
            // and stops early once the file appears or the client begins shutting down.
            procHost.Start();

            //wait for it to be done...
            for(int i = 0; i < 6*3 && !File.Exists(tempOutPath) && CCoreManager.State != Dratavo.FenlaLia.Enumerations.EClientState.Shutdown; i++)
            {
                Thread.Sleep(5*1000);
            }

            //wait for it to finish writing the file...
            Thread.Sleep(5*1000);

            // The file can appear before dxdiag finishes writing it, hence the extra pause above;
            // if it still does not exist, the caller logs it as not found.
            if(!File.Exists(tempOutPath))
            {
                return null;
            }


            string s = null;
            using(StreamReader rdr = new StreamReader(tempOutPath))
            {
                s = rdr.ReadToEnd();
            }

            //file test housekeeping
            File.Delete(tempOutPath);

            return s;
        }
    }
}
