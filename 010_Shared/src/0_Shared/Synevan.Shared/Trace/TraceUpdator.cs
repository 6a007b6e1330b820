/*
 * Collects trace records in a thread-safe queue and uploads them in batches as JSON to a
 * monitoring endpoint under the configured base URL. Start arms a one-shot timer whose handler
 * calls Push, and each upload re-arms the timer: 3 s after success, 30 s after any failure. The
 * first upload registers a session by posting machine details and a location lookup, and the
 * integer it gets back is attached to every batch. Records leave the queue only after a successful
 * post. On failure the oldest records are dropped until at most 1000 remain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Management;
using System.Net;
using System.Text;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Synevan.Shared.Trace
{
    public class TraceUpdator
    {
        /// <summary>
        /// Delays in milliseconds before the next upload attempt.
        /// </summary>
        private const int NormalPushInterval = 3000;
        private const int FailedPushInterval = 30000;
        /// <summary>
        /// Enforced only after a failed upload, because a successful pass removes everything it
        /// sent.
        /// </summary>
        private const int MaxRecords = 1000;

        private readonly string _url;
        private readonly IAppContext _appContext;
        private readonly ILogger _logger;
        private readonly IAppInfo _appInfo;
        /// <summary>
        /// Filled by the register call. PublicationOnly does not cache an exception, so a failed
        /// registration is retried on the next upload.
        /// </summary>
        private readonly Lazy<int> _sessionId;
        private readonly Timer _timer;
        /// <summary>
        /// A concurrent queue lets Add run on any thread while the timer thread reads and dequeues.
        /// </summary>
        private readonly ConcurrentQueue<Record> _records = new ConcurrentQueue<Record>();

        public TraceUpdator(string url, IAppContext appContext, ILogger logger, IAppInfo appInfo)
        {
            _appInfo = appInfo;
            _url = url;
            _appContext = appContext;
            _logger = logger;

            // With AutoReset off the timer fires only once, and Upload re-arms it, so the timer
            // never starts a second pass while one is running.
            _timer = new Timer
            {
                AutoReset = false
            };

            _timer.Elapsed += (s, a) => Push();
            _sessionId = new Lazy<int>(NewSession, System.Threading.LazyThreadSafetyMode.PublicationOnly);
        }

        public void Start(int interval = 0)
        {
            // Timer.Interval rejects zero or negative values, so these fall back to 3000 ms.
            if (interval <= 0) interval = NormalPushInterval;
            _timer.Interval = interval;
            _timer.Start();
        }

        /// <summary>
        /// Can be called directly to force an immediate upload; it shares the lock with
        /// timer-driven passes.
        /// </summary>
        public void Push()
        {
            Upload();
        }

        public void Add(Record item)
        {
            _records.Enqueue(item);
        }

        /// <summary>
        /// Sends a snapshot taken with ToArray, then dequeues exactly that many. Because the queue
        /// is FIFO, records added during the post stay queued. For example, with 5 queued and 2
        /// added mid-post, 5 are removed and 2 remain.
        /// </summary>
        private void Upload()
        {
            //Остановим тайм-аут
            _timer.Stop();

            //Только одна отправка за раз
            lock (_timer)
            {
                //Блок отловит любое исключение и замедлит опрос (чтобы помочь в случае бесконечных неудач)
                try
                {
                    //Session
                    var session = _sessionId.Value;
                    //Records
                    var records = _records.ToArray();
                    //Количество сообщений
                    var count = records.Length;
                    //обновим, если есть записи
                    if (count > 0)
                    {
                        //Отправим
                        Post("update", new
                        {
                            session,
                            records
                        });

                        //Удалим отправленные записи
                        while (count-- > 0 && NextRecord() != null)
                        {
                        }
                    }
                    //Перезапустим тайм-аут
                    Start(NormalPushInterval);
                }
                catch
                {
                    //Если количество записей слишком велико, будем удалять до тех пор, пока их не станет не больше MaxRecords
                    while (_records.Count > MaxRecords && NextRecord() != null)
                    {
                    }

                    //Задержим тайм-аут
                    Start(FailedPushInterval);
                }
            }
        }

        private int NewSession()
        {
            // int.Parse throws if the response is not an integer, which Upload's catch turns into
            // the slow retry.
            return int.Parse(Post("register", new Session
            {
                Client = GetClientInfo(),
                SessionId = _appContext.SessionId,
                StartupDate = _appContext.StartupDate,
                Location = DetectLocation()
            }));
        }

        private Record NextRecord()
        {
            Record r;
            // Returns null on an empty queue, which ends the draining loops in Upload.
            return _records.TryDequeue(out r) ? r : null;
        }

        /// <summary>
        /// Builds "city/region/country" from whichever properties are present. "/X/Y/Z" is trimmed
        /// to "X/Y/Z", and with city missing "/Y/Z" becomes "Y/Z". Any error or empty response
        /// gives null, and no matching properties gives an empty string.
        /// </summary>
        private string DetectLocation()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(new Uri("http://freegeoip.net/json/"));
                request.Timeout = 10000;
                var str = ReadResponse(request);
                if (string.IsNullOrEmpty(str)) return null;

                var data = (JObject)JsonConvert.DeserializeObject(str);
                var result = "";

                JProperty p = data.Property("city");
                if (p != null) result += string.Format("/{0}", p.Value);
                p = data.Property("region_code");
                if (p != null) result += string.Format("/{0}", p.Value);
                p = data.Property("country_code");
                if (p != null) result += string.Format("/{0}", p.Value);

                return result.Trim('/');
            }
            catch
            {
                return null;
            }
        }

        private string Post(string action, object data, Dictionary<string, string> headers = null)
        {
            var json = JsonConvert.SerializeObject(data);
            // The URL is "{base}/monitor/{action}", for example "update" or "register". The body
            // is UTF-8 JSON, and the timeout is two minutes.
            var request = (HttpWebRequest)WebRequest.Create(new Uri(string.Format("{0}/monitor/{1}", _url, action)));
            request.Accept = "application/json";
            request.Method = "POST";
            request.Timeout = 120000;

            if (headers != null)
            {
                foreach (var keyValuePair in headers)
                    request.Headers.Add(keyValuePair.Key, keyValuePair.Value);
            }

            var bytes = Encoding.UTF8.GetBytes(json);

            using (var dataStream = request.GetRequestStream())
            {
                dataStream.Write(bytes, 0, bytes.Length);
            }

            // Reading the response completes the request. An HTTP error status raises WebException
            // here, which reaches Upload's catch.
            return ReadResponse(request);
        }

        private string ReadResponse(HttpWebRequest request)
        {
            // Both streams are disposed, which releases the response.
            using (var dataStream = request.GetResponse().GetResponseStream())
            {
                using (var reader = new StreamReader(dataStream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Public snapshot of app, OS, user and hardware details, sent once per session during
        /// registration.
        /// </summary>
        public Client GetClientInfo()
        {
            return new Client
            {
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

        private static string GetDomain()
        {
            try
            {
                // Throws when the machine is not joined to a domain, so that case and any other
                // failure return null.
                return Domain.GetComputerDomain().Name;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string CpuInfo()
        {
            var val = "undefined";
            var mc = new ManagementClass("win32_processor");
            var moc = mc.GetInstances();

            // Only the first processor instance is read, and "undefined" remains when WMI returns
            // none.
            foreach (ManagementObject mo in moc)
            {
                val = string.Format("{0}: {1}", mo.Properties["processorID"].Value, mo.Properties["name"].Value);
                break;
            }

            return val;
        }

        private static string MemInfo()
        {
            var ComputerInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();
            // Byte counts are divided by 1024³ and rounded to one decimal place. For example,
            // 4294967296 bytes free out of 8589934592 total yields "4/8 GB".
            const double gigabyte = 1024 * 1024 * 1024;
            var mFree = Math.Round(ComputerInfo.AvailablePhysicalMemory / gigabyte, 1);
            var mTot = Math.Round(ComputerInfo.TotalPhysicalMemory / gigabyte, 1);

            return string.Format("{0}/{1} GB", mFree, mTot);
        }
    }
}
