/*
 * Keeps an in-memory queue of at most 70 event log entries, mirrors it to a temp file through the
 * file service, and serializes it for posting to the web API together with settings, config and
 * user data. Log adds an entry, marks the queue dirty and calls Save. Save debounces: each call
 * cancels the pending write and schedules a new one 5 seconds later on a background task. That
 * delayed write first calls RestoreLog, so entries saved by an earlier run are merged in front of
 * the newer ones, then writes the whole queue as JSON. After MAXFAILCOUNT failed writes in a row,
 * Save schedules no further writes.
 */
using EltaTo.Extensions;
using EltaTo.Helpers;
using EltaTo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EltaTo.Managers
{
    public class LogManager
    {
        /// <summary>
        /// Consecutive failed or throwing writes after which Save does nothing. Only a successful
        /// write resets the count to zero.
        /// </summary>
        private const int MAXFAILCOUNT = 5;
        private static readonly Lazy<LogManager> _instance = new Lazy<LogManager>(() => new LogManager());
        public static LogManager Current => _instance.Value;
        /// <summary>
        /// Token for the pending delayed write. Save cancels and replaces it on every call, so of
        /// several quick calls only the last one reaches the file.
        /// </summary>
        private CancellationTokenSource _cts=  new CancellationTokenSource();
        /// <summary>
        /// Set by the first RestoreLog call that finds a file service, so the saved file is read
        /// and merged at most once.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// True while the queue holds entries not yet written. Save does nothing while it is false.
        /// </summary>
        private bool _isDirty;
        private string _logPath;
        private ConcurrentQueue<EventLog> _eventLogs;
        private int _failSaveCount;
        /// <summary>
        /// Taken by EnqueueLog and by the queue swap in RestoreLog, so an entry cannot land in a
        /// queue that is being replaced.
        /// </summary>
        private readonly object _queueLock = new object();
        private LogManager()
        {
            _eventLogs = new ConcurrentQueue<EventLog>();
            _isInitialized = false;
            _isDirty = false;
        }

        /// <summary>
        /// Resolved lazily because the file service may not exist yet. While the service is null
        /// this returns null and tries again on the next read; once resolved, the path is cached.
        /// </summary>
        public string LogPath
        {
            get
            {
                if (_logPath == null && FileManager.Current.Service != null)
                {
                    _logPath = FileManager.Current.Service.GetTempFilePath("app.log");
                }

                return _logPath;
            }
        }

        public ConcurrentQueue<EventLog> EventLogs
        {
            get
            {
                return _eventLogs;
            }
        }

        /// <summary>
        /// If the delete returns true, the queue is emptied and marked clean. If it returns false,
        /// nothing changes. If it throws, the queue is emptied but left dirty, so a later Save
        /// writes the empty queue over the file.
        /// </summary>
        public void Clear()
        {
            try
            {
                if (FileManager.Current.Service != null &&
                    FileManager.Current.Service.Delete(LogPath))
                {
                    _eventLogs = new ConcurrentQueue<EventLog>();
                    _isDirty = false;
                }
            }
            catch (Exception)
            {
                _eventLogs = new ConcurrentQueue<EventLog>();
                _isDirty = true;
            }
        }
        /// <summary>
        /// Descriptions for which IsEmpty is true are dropped and never reach the queue. The
        /// timestamp is stored in UTC.
        /// </summary>
        public void Log(string description, bool isError, DateTime dateLogged)
        {
            if (description.IsEmpty())
            {
                return;
            }

            var log = new EventLog()
            {
                DateLogged = dateLogged.ToUniversalTime(),
                Description = description,
                IsError = isError
            };
            // The flag is set before Save, so the new entry itself schedules a write.
            EnqueueLog(log);
            _isDirty = true;
            Save();
        }

        /// <summary>
        /// Stamps the entry with the local time, which the overload above converts to UTC.
        /// </summary>
        public void Log(string description, bool isError = false)
        {
            Log(description, isError, DateTime.Now);
        }

        /// <summary>
        /// Dequeues from the front until 70 entries remain. For example, adding a 71st entry drops
        /// the oldest one.
        /// </summary>
        private void EnqueueLog(EventLog log)
        {
            lock (_queueLock) _eventLogs.Enqueue(log);
            while (_eventLogs.Count > 70)
            {
                _eventLogs.TryDequeue(out EventLog eventLog);
            }
        }

        public async Task<bool> Post(string reference)
        {
            return await Post(reference, null);
        }

        /// <summary>
        /// Posts the ToString payload under the given reference. The result is the response's "ok"
        /// property read through ToBool.
        /// </summary>
        public async Task<bool> Post(string reference, string additionalData)
        {
            var response = await WebApi.Log.PostAsync(ToString(additionalData), reference);

            return response.GetProperty("ok").ToBool();
        }

        /// <summary>
        /// Saved entries go first and the current in-memory entries are appended after them, so
        /// older sessions stay at the front. A read or parse failure leaves the queue unchanged.
        /// The merged queue is not trimmed here; the 70-entry cap applies on the next EnqueueLog.
        /// </summary>
        public void RestoreLog()
        {
            if (_isInitialized || FileManager.Current.Service == null)
            {
                return;
            }

            _isInitialized = true;
            // Starts empty so that if Get throws, the IsEmpty check skips parsing.
            string json = "";
            try
            {
                json = FileManager.Current.Service.Get(LogPath);
            }
            catch (Exception)
            {
                // OK
            }

            var logs = new ConcurrentQueue<EventLog>();
            if (!json.IsEmpty())
            {
                try
                {
                    logs = new ConcurrentQueue<EventLog>(JsonConvert.DeserializeObject<System.Collections.Generic.List<EventLog>>(json));
                    // Held while the queue is copied and swapped, so no entry goes into the old one.
                    lock (_queueLock)
                    {
                        foreach (EventLog log in _eventLogs)
                        {
                            logs.Enqueue(log);
                        }
                        _eventLogs = logs;
                    }
                }
                catch (Exception)
                {
                    // OK
                }
            }
            _isDirty = false;
        }

        public override string ToString()
        {
            return ToString(null);
        }

        /// <summary>
        /// Builds a JSON object with the keys settings, config, user and log, plus additional when
        /// data is given. Text that parses as a JSON object is nested as an object; otherwise it is
        /// stored as a plain string. For example, {"a":1} becomes an object and abc becomes the
        /// string "abc".
        /// </summary>
        public string ToString(string additionalData)
        {
            JObject data = new JObject();
            JObject settings = new JObject();
            settings.Add("isLoggedIn", Settings.Current.IsLoggedIn);
            settings.Add("isAdFree", Settings.Current.IsAdFree);
            settings.Add("isAutoLogin", Settings.Current.IsAutoLogin);
            settings.Add("isPinProtected", Settings.Current.IsPinProtected);
            settings.Add("isProfessional", Settings.Current.IsProfessional);
            settings.Add("isProfessionalSet", Settings.Current.IsProfessionalSet);
            settings.Add("isSavingSearch", Settings.Current.IsSavingSearch);
            settings.Add("isSharingStats", Settings.Current.IsSharingStats);
            // Null-conditional access stores a null version when VersionSetting is missing.
            settings.Add("version", Settings.Current.VersionSetting?.Value);
            settings.Add("device", Helpers.DeviceHelper.DeviceDiagnostics);
            data.Add("settings", settings);

            JObject config = new JObject();
            config.Add("version", ConfigurationManager.Current?.Config?.Version);
            data.Add("config", config);

            if (!additionalData.IsEmpty())
            {
                try
                {
                    var obj = JObject.Parse(additionalData);
                    data.Add("additional", obj);
                }
                catch (Exception)
                {
                    data.Add("additional", additionalData);

                }
            }

            JObject user = new JObject();
            // If reading the settings throws, the user object keeps whatever was added before the
            // failure. The id is added only when the user is logged in.
            try
            {
                user.Add("guid", Settings.Current.UserGuid);
                if (Settings.Current.IsLoggedIn)
                {
                    user.Add("id", Settings.Current.UserId);
                }
            }
            catch (Exception)
            {
            }

            data.Add("user", user);

            JArray logs = new JArray();
            // Each entry is stored as its ToString text, not as a nested object. Enumerating a
            // ConcurrentQueue works on a snapshot, so entries added meanwhile are not included.
            foreach (EventLog log in EventLogs)
            {
                logs.Add(log.ToString());
            }
            data.Add("log", logs);

            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Example: Log at t=0s and t=2s. The first delay is cancelled, and a single write of both
        /// entries happens at about t=7s.
        /// </summary>
        public void Save()
        {
            CancellationToken ct;
            if (_isDirty && _failSaveCount < MAXFAILCOUNT)
            {
                try
                {
                    // Cancelling makes the earlier task's Task.Delay throw TaskCanceledException.
                    // The inner catch handles it, and that task returns without writing.
                    _cts?.Cancel(false);
                    _cts = new CancellationTokenSource();
                    ct = _cts.Token;
                    Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(5000, ct).ConfigureAwait(false);
                            // Covers a cancellation that arrives just as the delay completes.
                            if (ct.IsCancellationRequested)
                            {
                                return;
                            }

                            // Only the first call does any work. On the first write it merges the
                            // file's contents before overwriting the file, so entries from earlier
                            // runs survive.
                            RestoreLog();
                            if (FileManager.Current.Service != null)
                            {
                                try
                                {
                                    // ToList takes a snapshot of the queue. Null properties are
                                    // left out of the JSON.
                                    string json = JsonConvert.SerializeObject(EventLogs.ToList(), Newtonsoft.Json.Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                                    var success = await FileManager.Current.Service.SaveAsync(json, LogPath).ConfigureAwait(false);
                                    if (success)
                                    {
                                        _isDirty = false;
                                        _failSaveCount = 0;
                                    }
                                    else
                                    {
                                        // Counts toward MAXFAILCOUNT. The entries stay dirty, but
                                        // nothing retries until the next Save call.
                                        _failSaveCount++;
                                    }
                                }
                                catch (System.Exception e)
                                {
                                    _failSaveCount++;
                                    AnalyticsManager.TrackAppException(e, false);
                                }
                            }
                        }
                        catch (TaskCanceledException)
                        {
                            return;
                        }
                        catch (System.Exception e)
                        {
                            AnalyticsManager.TrackAppException(e, false);
                        }
                    }, ct).ContinueWith(TaskHelper.EmptyExceptionHandler, TaskContinuationOptions.OnlyOnFaulted);
                }
                catch (TaskCanceledException)
                {
                    // OK
                }
            }
        }
    }
}
