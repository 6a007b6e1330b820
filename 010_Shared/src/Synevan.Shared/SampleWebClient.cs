/*
 * Sends a fixed user agent with every request and can attach a one-shot If-Modified-Since header
 * to the next request. Files are downloaded with retries. TryDownloadFile keeps a static task map
 * keyed by address plus file name, so a call that finds the same download already running waits
 * for it instead of starting another. It also skips files newer than the refresh interval.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Synevan.Browser;

namespace Synevan.Shared {
    public class SampleWebClient:WebClient {
        private TimeSpan FileDownloadRefreshInterval { get; set; } = TimeSpan.FromHours(24);
        private string _userAgent = WebControl.TheUserAgent;
        public SampleWebClient() {
            Headers.Set(HttpRequestHeader.UserAgent, _userAgent);
            // These ServicePointManager settings are process-wide and are reapplied on every
            // construction, restricting connections to TLS 1.2.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
        public Nullable<DateTime> IfModifiedSince { get; set; }
        protected override WebRequest GetWebRequest(Uri address) {
            WebRequest request = base.GetWebRequest(address);

            if (request is HttpWebRequest httpWebRequest) {
                // If-Modified-Since property configuration
                if (IfModifiedSince != null) {
                    httpWebRequest.IfModifiedSince = IfModifiedSince.Value;
                    // The value is cleared after use, so only the next request carries the header.
                    IfModifiedSince=null;
                }
                httpWebRequest.UserAgent=_userAgent;
            }
            return request;
        }
        private void DoDownload(string address, string fileName, int retryTime = 5) {
            // With retryTime 5 there are up to six attempts, one second apart. The last failure is
            // rethrown to the caller.
            for(uint i = 0; i < retryTime+1; i++) {
                try {
                    byte[] imageBytes = DownloadData(address);
                    File.WriteAllBytes(fileName, imageBytes);
                }
                catch(Exception) {
                    if (i>=retryTime) {
                        throw;
                    }
                    Thread.Sleep(1000);
                    continue;
                }
                break;
            }
        }
        private static ConcurrentDictionary<string, Task> _loadingTasks=new ConcurrentDictionary<string, Task>();
        public void TryDownloadFile(string address, string fileName, TimeSpan? refreshInterval=null) {
            var key=address+fileName;
            // A running download for the same address and file is awaited rather than duplicated.
            // A completed entry is replaced below by a new task.
            if (_loadingTasks.TryGetValue(key, out var lastTask) && !lastTask.IsCompleted) {
                Task.WaitAll(lastTask);
                return;
            }
            var refresh=refreshInterval!=null ? refreshInterval.Value:FileDownloadRefreshInterval;
            var task = Task.Factory.StartNew(() => {
                if (!File.Exists(fileName)) {
                    DoDownload(address, fileName);
                    return;
                }
                var lastTime = File.GetLastWriteTime(fileName);
                // With a 24-hour interval, a file written 25 hours ago is downloaded again with
                // If-Modified-Since set to its write time. A younger file is left untouched, and
                // the task does nothing.
                if (lastTime.Add(refresh) < DateTime.Now) {
                    IfModifiedSince=lastTime;
                    DoDownload(address, fileName);
                    return;
                }
            });
            _loadingTasks[key]=task;
            // Blocks until the download ends. A failure surfaces here as an AggregateException
            // that wraps the original exception.
            Task.WaitAll(task);
        }
    }
}
