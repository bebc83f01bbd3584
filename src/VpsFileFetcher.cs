using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace task
{
    /// <summary>
    /// Reads the package list from the update server named by the UpdateListUrl setting.
    /// </summary>
    public static class VpsFileFetcher
    {
        /// <summary>
        /// Never throws: the dialog calls this on a pool thread with no handler, where an
        /// exception would end the process, so an unreachable server or an answer that is no
        /// list gives an empty list, which the dialog reports as no packages found.
        /// </summary>
        public static List<VpsFileInfo> FetchFiles()
        {
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    string json = client.DownloadString(ConfigurationManager.AppSettings["UpdateListUrl"]);
                    return new JavaScriptSerializer().Deserialize<List<VpsFileInfo>>(json) ?? new List<VpsFileInfo>();
                }
            }
            catch (Exception)
            {
                return new List<VpsFileInfo>();
            }
        }
    }
}
