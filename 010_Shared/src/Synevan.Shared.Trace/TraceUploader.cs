/*
 * Batches trace records in a concurrent queue and posts them as JSON to a monitoring endpoint. A
 * one-shot timer calls Upload, and Upload re-arms the timer itself: after 3 s when a push succeeds
 * and after 30 s when it fails. The first upload registers a session with client and machine
 * details, and the server's integer reply is reused as the id for every later batch. Uploads from
 * the timer and from Flush are serialized by locking the queue. After a failure the queue is
 * capped at the newest 1000 records.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Net;
using System.Text;
using System.Timers;
using Microsoft.VisualBasic.Devices;
using Newtonsoft.Json;
using Synevan.Browser;
using Timer = System.Timers.Timer;

namespace Synevan.Shared.Trace {
    public class TraceUploader : ITraceUploader {
        private const int NormalPushInterval = 3000;
        private const int FailedPushInterval = 30000;
        private const int MaxRecords = 1000;
        /// <summary>
        /// A value of 0 leaves HttpWebRequest's default timeout in place, because Post only applies
        /// positive values.
        /// </summary>
        private const int BackgroundHttpTimeoutMillis = 0;
        private const int FlushHttpTimeoutMillis = 20000;
        
        private readonly string _url;
        private readonly IAppContext _appContext;
        private readonly ILogger _logger;
        private readonly ConcurrentQueue<Record> _records = new ConcurrentQueue<Record>();
        private readonly Lazy<int> _sessionId;
        private readonly Timer _timer;
        
        /// <summary>
        /// This is true only after a successful upload. Flush relies on it to skip posting while
        /// the server is failing.
        /// </summary>
        private volatile bool _active;
        private volatile int _httpTimeoutMillis;

        public TraceUploader(string url, IAppContext appContext, ILogger logger) {
            _url        = url;
            _appContext = appContext;
            _logger     = logger;
            // AutoReset is false, so each Elapsed fires once. Upload must call Start again to keep
            // the cycle going.
            _timer      = new Timer {AutoReset = false};

            _timer.Elapsed += (s, a) => Upload(BackgroundHttpTimeoutMillis);
            // With PublicationOnly, an exception from NewSession is not cached, so registration is
            // retried on the next upload.
            _sessionId     =  new Lazy<int>(NewSession, System.Threading.LazyThreadSafetyMode.PublicationOnly);
        }

        private IAppInfo _appInfo => _appContext?.AppInfo;
      
        public void Start(int interval = 0) {
            // A zero or negative interval falls back to the normal 3000 ms.
            if (interval <= 0) {
                interval = NormalPushInterval;
            }
            _timer.Interval = interval;
            _timer.Start();
        }
      
        public void Flush() {
            // When the last push failed, Flush does nothing and leaves records for the timer's
            // retry.
            if (_active) {
                Upload(FlushHttpTimeoutMillis);
            }
        }

        public void Add(Record item) {
            _records.Enqueue(item);
        }
        
        /// <summary>
        /// Stopping the timer first keeps a pending tick from starting a second upload while this
        /// one runs.
        /// </summary>
        private void Upload(int httpTimeoutMillis) {
            _timer.Stop();
            lock(_records) {
                try {
                    // The timeout is set inside the lock, because Post reads it from this shared
                    // field.
                    _httpTimeoutMillis = httpTimeoutMillis;
                    int id             = _sessionId.Value;
                    // Takes a snapshot, so records added during the post stay queued for the next
                    // batch.
                    Record[] records   = _records.ToArray();
                    var c              = records.Length;
                    if (c > 0) {
                        Post("update", new {id, records}, null);
                        // Removes exactly the count that was sent, taking them from the head of
                        // the queue, which is the oldest end.
                        RemoveRecords(c);
                    }
                    Start(NormalPushInterval);
                    _active = true;
                }
                catch (WebException ex) {
                    if (ex.Response != null) {
                        var body = new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                    }
                    // Drops the oldest records beyond 1000. For example, 1200 queued leaves 1000.
                    // A negative count removes nothing.
                    RemoveRecords(_records.Count - MaxRecords);
                    Start(FailedPushInterval);
                    _active = false;
                }
            }
        }

        /// <summary>
        /// Posts session details to "register" and expects a plain integer in reply. Any other body
        /// throws FormatException.
        /// </summary>
        private int NewSession() {
            return int.Parse(Post("register", new Session {
                Client    = GetClientInfo(),
                SessionId = _appContext.SessionId,
                StartupDate = _appContext.StartupDate,
                Location  = DetectLocation()
            }));
        }

        /// <summary>
        /// The count is checked before dequeuing, so n ≤ 0 removes nothing. The loop also stops
        /// early when the queue empties.
        /// </summary>
        private void RemoveRecords(int n) {
            Record t;
            while(n-- > 0 && _records.TryDequeue(out t));
        }

        private string DetectLocation() {
          
          // Always returns null. Because null values are ignored during serialization, Location is
          // left out of the register payload.
          return null;
        }
        
        /// <summary>
        /// Sends data to &lt;url&gt;/monitor/&lt;action&gt; as a UTF-8 JSON POST and returns the
        /// response body as text. HTTP failures surface as WebException.
        /// </summary>
        private string Post(string action, object data, Dictionary<string, string> headers = null) {
            var json    = JsonConvert.SerializeObject(data, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            var request = (HttpWebRequest) WebRequest.Create(new Uri(_url + "/monitor/" + action));
            request.UserAgent = WebControl.TheUserAgent;
            request.Accept = "application/json";
            request.Method = "POST";
            if (_httpTimeoutMillis > 0) {
                request.Timeout = _httpTimeoutMillis;
            }

            if (headers != null) {
                foreach (var kv in headers) {
                    request.Headers.Add(kv.Key, kv.Value);
                }
            }

            var body = Encoding.UTF8.GetBytes(json);
            var stream = request.GetRequestStream();
            stream.Write(body, 0, body.Length);
            stream.Close();
            return ReadResponse(request);
        }

        private string ReadResponse(HttpWebRequest request) {
            var stream = request.GetResponse().GetResponseStream();
            var result = new StreamReader(stream).ReadToEnd();
            stream.Close();
            return result;
        }

        /// <summary>
        /// Requires an app context with AppInfo set; the first four fields dereference it directly.
        /// </summary>
        public Client GetClientInfo() {
            return new Client {
                App = _appInfo.AppName,
                Version = _appInfo.Version,
                InstallationID = _appInfo.InstallationId,
                InstallationDate = _appInfo.InstallationDate,
                Windows = Environment.OSVersion.VersionString,
                x64OS = Environment.Is64BitOperatingSystem,
                x64Process = Environment.Is64BitProcess,
                AppFolder = AppDomain.CurrentDomain.BaseDirectory,
                User = Environment.UserName,
                Domain = Environment.UserDomainName,
                MachineName = Environment.MachineName,
                MachineDomain = GetDomain(),
                CPU = CpuInfo(),
                RAM = MemInfo()
            };
        }

        private static string GetDomain() {
            try {
                // This throws on a machine that is not joined to a domain, so null is returned
                // instead.
                return Domain.GetComputerDomain().Name;
            }
            catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Reports only the first processor WMI returns. It gives "undefined" when there are no
        /// instances and "n/a" when the query throws.
        /// </summary>
        private static string CpuInfo() {              
          try {                  
              var r = "undefined";
              using(var c = new System.Management.ManagementClass("win32_processor")) {                           
                  foreach(var c2 in c.GetInstances()) {                    
                      r = $"{c2.Properties["processorID"].Value}: {c2.Properties["name"].Value}";
                      break;
                   }
                }
                return r;
            }
            catch {
                return "n/a";
            }
        }

        private static string MemInfo() {
            var info = new ComputerInfo();
            // Divides bytes by 1024³, so the values are in GB. For example, 17179869184 bytes
            // gives 16, and the result reads like "8.5/16 GB".
            double availablemb = Math.Round(info.AvailablePhysicalMemory / (1024.0 * 1024 * 1024), 1);
            double totalmb = Math.Round(info.TotalPhysicalMemory / (1024.0 * 1024 * 1024), 1);
            return $"{availablemb}/{totalmb} GB";
        }
    }
}
