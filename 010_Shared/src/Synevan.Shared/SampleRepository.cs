/*
 * Provides two background loads that start lazily and are shared by all callers. The first lists
 * the sample files and sorts them by the first number in each name, then by name. The second
 * builds the welcome info from the cached or bundled JSON and then refreshes it from the remote
 * feed, sending If-Modified-Since with the stored LastModified value. If no info exists it retries
 * until some does, then rewrites the cache and starts thumbnail downloads without waiting for
 * them. Each video's thumbnails download in parallel into the temp welcome folder and are decoded
 * on the WPF dispatcher into the video's image properties.
 */
using Synevan.Shared.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Synevan.Shared.Controls;
using Synevan.Shared.Helper;
using Synevan.Shared.Extensions;
using Application = System.Windows.Application;

namespace Synevan.Shared {
    public class SampleRepository:ISampleRepository {
        private const string WelcomeCacheFolder="welcome";
        private const string ThumbnailFormatStandard="http://img.youtube.com/vi/{0}/default.jpg"; //Resolution: 120x90
        private const string ThumbnailFormatHD="http://img.youtube.com/vi/{0}/maxresdefault.jpg"; //Resolution: 1280x720
        /// <summary>
        /// Each format takes the video's YoutubeId, so a video has at most one primary and one
        /// secondary cached image.
        /// </summary>
        private const string ThumbnailCacheFileFormatPrimary="welcome\\{0}_primary.jpg";
        private const string ThumbnailCacheFileFormatSecondary="welcome\\{0}_secondary.jpg";
        public string SamplesFolder { get; set;} = Path.Combine(FileIO.AppFolder, "samples");
        public string WelcomeCacheFile { get; set;} = FileIO.MakeTempFile(@"welcome\welcome.json");
        public string WelcomeOriginalFile { get; set;} = "welcome.json";
        public TimeSpan WelcomeLoadRetryInterval { get; set;} = TimeSpan.FromSeconds(30);
        public TimeSpan ThumbnailRefreshInterval { get; set; } = TimeSpan.FromHours(24);
        /// <summary>
        /// Matches the first run of digits in a name, which ByNumberAndName uses as the sort
        /// number.
        /// </summary>
        private static readonly Regex numberPattern=new Regex(@"\d+");
        public static readonly string G2VideoFeed="https://videofeed.example/Feeds/g2_videos.json";
        public static readonly string G3VideoFeed="https://videofeed.example/Feeds/g3_videos.json";
        /// <summary>
        /// Each Lazy runs its loader only on the first read of AsyncSamples or AsyncInfo, and every
        /// later read gets the same task.
        /// </summary>
        private readonly Lazy<Task<FileViewModel[]>> _sampleLoader;
        private readonly Lazy<Task<WelcomeInfo>> _infoLoader;
        private readonly ILogger _logger;

        /// <summary>
        /// feed is stored as WelcomeUrl, the URL the remote video list is downloaded from.
        /// </summary>
        public SampleRepository(ILogger logger, string feed) {
            _sampleLoader = new Lazy<Task<FileViewModel[]>>(LoadSamplesAsync);
            _infoLoader = new Lazy<Task<WelcomeInfo>>(LoadWelcomeInfoAsync);
            _logger=logger;
            WelcomeUrl=feed;
        }
        public string WelcomeUrl { get; private set; }
        private Task<FileViewModel[]> LoadSamplesAsync() {
            return Task.Factory.StartNew(() => {
                // "*.g?x" matches names whose extension is g, any one character, then x. If the
                // samples folder is missing, GetFiles throws and the returned task faults.
                var samples=Directory.GetFiles(SamplesFolder, "*.g?x")
                                     .Where(file => !string.IsNullOrEmpty(file))
                                     .Select(file => new FileViewModel(file))
                                     .ToList();
                samples.Sort(ByNumberAndName);
                return samples.ToArray();
            });
        }
        /// <summary>
        /// For "demo2.gsx" against "demo10.gsx", n1=2 and n2=10, so Math.Sign(-8) returns -1 and 2
        /// sorts before 10, unlike a plain text compare. If a name has no digits, the empty match
        /// fails TryParse, and equal numbers also fall back to the case-insensitive invariant
        /// compare.
        /// </summary>
        private static int ByNumberAndName(FileViewModel f1, FileViewModel f2) {
            var f11=Path.GetFileName(f1.Name);
            var f22=Path.GetFileName(f2.Name);
            //if file name contains numbers, we try to compare them by numbers
            if (!string.IsNullOrEmpty(f11) &&
                !string.IsNullOrEmpty(f22) &&
                int.TryParse(numberPattern.Match(f11).Value, out var n1) &&
                int.TryParse(numberPattern.Match(f22).Value, out var n2) &&
                n1!=n2)
            {
                return Math.Sign(n1-n2);
            }
            return string.Compare(f11, f22, true, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// When lastModified parses as a date, the request carries If-Modified-Since. The
        /// response's Last-Modified header is kept in the result so the next refresh can send it
        /// again.
        /// </summary>
        private Task<WelcomeInfo> LoadRemoteVideosAsync(string url, string lastModified=null) {
            return Task.Factory.StartNew(() => {
                var client=new SampleWebClient();
                if (!string.IsNullOrEmpty(lastModified)&&DateTime.TryParse(lastModified, out var t)) {
                    client.IfModifiedSince=t;
                }
                var json=client.DownloadString(url);
                return new WelcomeInfo {
                    Videos=JsonHelper.Deserialize<Video[]>(json),
                    LastModified=client.ResponseHeaders[HttpResponseHeader.LastModified]
                };
            });
        }
        private Task<WelcomeInfo> LoadWelcomeInfoAsync() {
            return Task.Factory.StartNew(() => {
                // The earlier cache wins, and the bundled original is the fallback. Both yield
                // null when the file is missing or cannot be parsed.
                var welcomeInfo=LoadWelcomeInfo(WelcomeCacheFile)??LoadWelcomeInfo(WelcomeOriginalFile);
                // The loop ends only once welcomeInfo is non-null. With a cached or bundled file
                // it runs once. With neither, it retries every WelcomeLoadRetryInterval and blocks
                // this task, and any caller of Info, until the feed succeeds.
                do {
                    try {
                        var welcome=LoadRemoteVideosAsync(WelcomeUrl, welcomeInfo?.LastModified).WaitData();
                        if (welcome.Videos != null) {
                            welcomeInfo=welcome;
                            // Every file in the welcome temp folder is deleted, cached thumbnails
                            // included, before the new JSON is written, so thumbnails are fetched
                            // again after a successful refresh.
                            FileIO.TryDeleteFile(Directory.GetFiles(FileIO.TempFile(WelcomeCacheFolder), "*.*"));
                            File.WriteAllText(WelcomeCacheFile, JsonHelper.Serialize(welcomeInfo));
                        }
                        else if (welcomeInfo==null) {
                            Thread.Sleep(WelcomeLoadRetryInterval);
                        }
                    }catch(Exception) {
                        if (welcomeInfo==null) {
                            Thread.Sleep(WelcomeLoadRetryInterval);
                        }
                    }
                }while (welcomeInfo==null);
                // This call is not awaited, so Info is returned before thumbnails arrive. The
                // images appear later, when ImagePrimary and ImageSecondary are set.
                LoadThumbnailAsync(welcomeInfo.Videos);
                return welcomeInfo;
            });
        }
        /// <summary>
        /// An explicit Thumbnail_Primary URL wins. Otherwise the YouTube URL is built, using the HD
        /// image for primary videos and the standard one for the rest.
        /// </summary>
        private string PrimaryThumb(Video video) {
            if (video.Thumbnail_Primary!=null) {
                return video.Thumbnail_Primary;
            }
            return string.Format(video.Primary ? ThumbnailFormatHD:ThumbnailFormatStandard, video.YoutubeId);
        }
        /// <summary>
        /// Returns null instead of throwing, so the caller can fall through to the next source.
        /// </summary>
        private WelcomeInfo LoadWelcomeInfo(string file) {
            if (!File.Exists(file))return null;
            try {
                return JsonHelper.Deserialize<WelcomeInfo>(File.ReadAllText(file));
            }catch {
                return null;//ignore load errors
            }
        }
        private Task LoadThumbnailAsync(Video[] videos) {
            return Task.Factory.StartNew(() => {
                // There is one inner task per video, and the outer task completes only when all of
                // them have finished.
                Task.WaitAll(
                    videos
                    .Select(video => Task.Factory.StartNew(() => {
                        // Each tuple holds the source URL, the cache file path, and whether the
                        // image is the primary one.
                        var files=new List<Tuple<string, string, bool>> {
                            Tuple.Create
                            (PrimaryThumb(video), FileIO.MakeTempFile(string.Format(ThumbnailCacheFileFormatPrimary, video.YoutubeId)), true),
                        };
                        if (video.Thumbnail_Secondary != null)
                            files.Add(new Tuple<string, string, bool>(video.Thumbnail_Secondary, FileIO.MakeTempFile(string.Format(ThumbnailCacheFileFormatSecondary, video.YoutubeId)), false));

                        foreach (var tu in files) {
                            try {
                                var client = new SampleWebClient();
                                // Blocks until the file is current. A file younger than
                                // ThumbnailRefreshInterval is kept without a download.
                                client.TryDownloadFile(tu.Item1, tu.Item2, ThumbnailRefreshInterval);
                                Action action = () => {
                                    try {
                                        if (tu.Item3) {
                                            video.ImagePrimary = tu.Item2.LoadBitmapFile(_logger);
                                        }
                                        else {
                                            video.ImageSecondary = tu.Item2.LoadBitmapFile(_logger);
                                        }
                                    }catch(Exception ex) {
                                        _logger.Warn(Localizer.Tr("Failed to convert video thumbnail {0} due to {1}: {2}", tu.Item2, ex.Message, ex.Dump()));
                                        FileIO.TryDeleteFile(tu.Item2);
                                    }
                                };
                                // Invoke runs the decode and assignment on the application's UI
                                // thread and blocks this worker until it finishes. A file that
                                // cannot be decoded is deleted, so the next run downloads it
                                // again.
                                Application.Current.Dispatcher.Invoke(action);
                            }catch(WebException wex) when (wex.Response is HttpWebResponse h && h.StatusCode==HttpStatusCode.NotModified) {
                                File.SetLastWriteTime(tu.Item2, DateTime.Now);
                                _logger.Warn(@"Cannot download file "+tu.Item2+@". "+wex.Dump());
                                continue;
                            }
                            catch (Exception ex) {
                                _logger.Warn(Localizer.Tr("Failed to load video thumbnail for {0} due to {1}: {2}", video.YoutubeId, ex.Message, ex.Dump()));
                                FileIO.TryDeleteFile(tu.Item2);
                                continue;
                            }
                        }
                    }))
                    .ToArray()
                    );
            });
        }
        private Task<Video[]> LoadVideosAsync() {
            return Task.Factory.StartNew(() => {
                // Waits for the shared welcome load, which may block while no info exists yet.
                return AsyncInfo.WaitData().Videos;
            });
        }
        public Task<FileViewModel[]> AsyncSamples => _sampleLoader.Value;
        /// <summary>
        /// Result blocks the caller until the sample listing finishes.
        /// </summary>
        public FileViewModel[] Samples => AsyncSamples.Result;

        public Task<WelcomeInfo> AsyncInfo=> _infoLoader.Value;
        /// <summary>
        /// Blocks until the welcome info exists, which can take repeated retry intervals when there
        /// is no cache and the feed is unreachable.
        /// </summary>
        public WelcomeInfo Info=> AsyncInfo.Result;
    }
}
