/*
 * Sends a one-time install report when a marker file named FirstRun sits next to the executing
 * assembly. RunAsync starts Run on a background task. Run posts the report only if the marker
 * exists, then always tries to delete the marker, so each marker file leads to at most one report.
 * PostInstallInfo gathers product, OS, user, culture, Ethernet MAC and processor id values into
 * form fields and uploads them with WebClient.UploadValues. Failures while reporting are
 * swallowed; only a failed delete is logged.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace PDXpert
{
    class FirstRun
    {
        private readonly static Logger Log = LogManager.GetCurrentClassLogger();

        private static string firstRunFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "FirstRun");

        public static void RunAsync()
        {
            // Returns at once; the task is not awaited, so the caller never sees its outcome.
            Task.Factory.StartNew(Run);
        }

        private static void Run()
        {
            try
            {
                // With no marker nothing is sent, but the finally block still runs; File.Delete
                // does not throw for a missing file.
                if (File.Exists(firstRunFile))
                    PostInstallInfo();
            }
            catch
            {
            }
            finally //delete every time, even with error ---
            {
                try
                {
                    File.Delete(firstRunFile);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
        }

        private static void PostInstallInfo()
        {
            var collection = new NameValueCollection();
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            collection["ProductVersion"] = version;
            collection["OSVersion"] = Environment.OSVersion.VersionString;
            collection["64BitOS"] = Environment.Is64BitOperatingSystem ? "True" : "False";
            collection["MachineName"] = Environment.MachineName;
            collection["DomainName"] = Environment.UserDomainName;
            collection["UserName"] = Environment.UserName;
            collection["Culture"] = Thread.CurrentThread.CurrentCulture.EnglishName;
            collection["UICulture"] = Thread.CurrentThread.CurrentUICulture.EnglishName;
            collection["FileName"] = "Client";
            // Joins the MAC of every Ethernet-type adapter with commas; with none the field is an
            // empty string.
            collection["MACAddresses"] = string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                .Select(x => x.GetPhysicalAddress().ToString()));
            CollectProcessorIds(collection);

            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = string.Format(@"Mozilla/5.0 PDXpertInstaller/Client/{0}", version);
                client.UploadValues("https://installs.example/InstallTrack.aspx", collection);
            }
        }

        private static void CollectProcessorIds(NameValueCollection collection)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("select * from Win32_Processor"))
                {
                    // TakeWhile stops at the first processor with no ProcessorId, so any ids after
                    // it are left out. A WMI failure leaves the field unset and the rest of the
                    // report is still sent.
                    collection["ProcessorIds"] = string.Join(",", searcher.Get()
                        .OfType<ManagementObject>()
                        .Select(x => x["ProcessorId"])
                        .TakeWhile(x => x != null)
                        .Select(x => x.ToString()));
                }
            }
            catch 
            {
            }
        }
    }
}
