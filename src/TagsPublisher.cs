/*
 * Mirrors a filtered set of tags to a remote tag REST API. The publisher holds path filter rules
 * plus extra keywords and properties to stamp on each tag. StartPublishing and UpdateModel ask the
 * service for matching tags, record their paths and queue them together with their first current
 * values. Handlers for updated, deleted and ingested tags add to thread-safe queues. A background
 * loop empties those queues about once a second into create-or-update, current-value and
 * selection-based delete requests, each carrying the session's API key. Dispose cancels that loop
 * and waits for it before releasing the queues and the HTTP client.
 */
using Newtonsoft.Json;
using NationalInstruments.Skyline.CloudConnector.Http;
using NationalInstruments.Skyline.CloudConnector.Model;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.CloudConnector
{
    /// <summary>
    /// TagPublisher is the implementation of publishing to systemlink cloud thru REST APIs
    /// </summary>
    public class TagsPublisher : IDisposable
    {
        /// <summary>
        /// Keyword that the session-only constructor adds, and that UpdateModel restores whenever
        /// it replaces the keyword list.
        /// </summary>
        private const string SystemLinkServer = "SystemLinkServer";
        /// <summary>
        /// Property key whose value is the service's server URL. The session-only constructor,
        /// UpdateModel and every pass of the publishing loop set it, so it follows a changed server
        /// URL.
        /// </summary>
        private const string SystemLinkServerURL = "SystemLinkServerURL";
        /// <summary>
        /// Taken from the model when restoring, or a fresh GUID for a new publisher. GetModel saves
        /// it back.
        /// </summary>
        public string Id { get; private set; }
        /// <summary>
        /// One client shared by ValidateAsync and the background loop. It is disposed only in
        /// Dispose(true).
        /// </summary>
        private readonly HttpClient _client = new HttpClient();
        private TagsFilter _filter;
        /// <summary>
        /// Paths currently published. Membership decides which deletions and ingested values are
        /// forwarded. A tag whose path is absent here counts as first-time, so its current value is
        /// fetched.
        /// </summary>
        private ListConcurrent<string> _tags;
        private ListConcurrent<string> _keywordsToAdd;
        private DictionaryConcurrent<string, string> _propertiesToAdd;
        private Session _session;
        private CloudConnectorService _serviceInstance;
        private Task _updateTask;
        private CancellationTokenSource _updateTaskCancellation;
        /// <summary>
        /// Tags waiting for a create-or-update request. Filter evaluation and HandleTagUpdated fill
        /// it, and the loop empties it.
        /// </summary>
        private ListConcurrent<Tag> _updates;
        /// <summary>
        /// Current values fetched when tags first enter the published set. The loop posts them once
        /// and then clears them.
        /// </summary>
        private ListConcurrent<CurrentValues> _currentValuesOfTagsBeingPublishedFirstTime;
        /// <summary>
        /// Ingested values for published tags. They are grouped by path when posted.
        /// </summary>
        private ListConcurrent<UpdateWithAggregatesAndMetadata> _ingestionUpdates;
        /// <summary>
        /// Paths removed from the published set, deleted remotely through a temporary selection.
        /// </summary>
        private ListConcurrent<string> _tagsToDelete;

        /// <summary>
        /// Restores a saved publisher. Unlike the other constructor it adds no server keyword or
        /// URL property here; the loop inserts the URL property on its first pass.
        /// </summary>
        public TagsPublisher(Session session, CloudConnectorService serviceInstance, TagPublisherModel model)
        {
            _session = session;
            _serviceInstance = serviceInstance;
            _tags = new ListConcurrent<string>();
            _keywordsToAdd = new ListConcurrent<string>();
            _propertiesToAdd = new DictionaryConcurrent<string, string>();
            Id = model.Id;
            _keywordsToAdd.Write(model.TagKeywordsToAdd);
            _propertiesToAdd.Write(model.TagPropertiesToAdd);
            _filter = model.Filters;
            _updateTaskCancellation = new CancellationTokenSource();
            _updates = new ListConcurrent<Tag>();
            _currentValuesOfTagsBeingPublishedFirstTime = new ListConcurrent<CurrentValues>();
            _ingestionUpdates = new ListConcurrent<UpdateWithAggregatesAndMetadata>();
            _tagsToDelete = new ListConcurrent<string>();
        }

        /// <summary>
        /// Creates a new publisher with a default filter and a fresh id. It seeds the server
        /// keyword and the server URL property.
        /// </summary>
        public TagsPublisher(Session session, CloudConnectorService serviceInstance)
        {
            Id = Guid.NewGuid().ToString();
            _session = session;
            _serviceInstance = serviceInstance;
            _filter = new TagsFilter();
            _tags = new ListConcurrent<string>();
            _keywordsToAdd = new ListConcurrent<string>();
            _keywordsToAdd.Add(SystemLinkServer);
            _propertiesToAdd = new DictionaryConcurrent<string, string>();
            _propertiesToAdd.AddOrUpdate(SystemLinkServerURL, _serviceInstance.GetServerURL());
            _updateTaskCancellation = new CancellationTokenSource();
            _updates = new ListConcurrent<Tag>();
            _currentValuesOfTagsBeingPublishedFirstTime = new ListConcurrent<CurrentValues>();
            _ingestionUpdates = new ListConcurrent<UpdateWithAggregatesAndMetadata>();
            _tagsToDelete = new ListConcurrent<string>();
        }

        /// <summary>
        /// Checks the API key by requesting at most one tag. Any non-success status gives false,
        /// while transport failures surface as exceptions from SendAsync.
        /// </summary>
        public async Task<bool> ValidateAsync()
        {
            var request = new HttpRequestMessage()
            {
                RequestUri = new Uri(_serviceInstance.TagApiBaseAddress + "/nitag/v2/tags?take=1"),
                Method = HttpMethod.Get
            };
            request.Headers.Add(Constants.ApiKeyHeaderProperty, _session.DecryptedApiKey);
            var response = await _client.SendAsync(request).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }

        public int GetTagsCount()
        {
            return _tags.Count();
        }

        /// <summary>
        /// Reporting snapshot. It includes the published paths, which GetModel leaves out.
        /// </summary>
        public TagsResponse GetTagsResponse()
        {
            return new TagsResponse()
            {
                Filters = _filter,
                TagKeywordsToAdd = _keywordsToAdd.GetCopy(),
                TagPropertiesToAdd = _propertiesToAdd.GetCopy(),
                Tags = _tags.GetCopy()
            };
        }

        /// <summary>
        /// Persistable form: session id and configuration only. The published paths are rebuilt
        /// from the filters when StartPublishing runs.
        /// </summary>
        public TagPublisherModel GetModel()
        {
            return new TagPublisherModel()
            {
                Id = Id,
                CloudSessionId = _session.Id,
                Filters = _filter,
                TagKeywordsToAdd = _keywordsToAdd.GetCopy(),
                TagPropertiesToAdd = _propertiesToAdd.GetCopy()
            };
        }

        /// <summary>
        /// If token has expired, publishing stops but publisher remains
        /// </summary>
        public void StartPublishing()
        {
            // Order matters: first-time detection compares against _tags, so current values must
            // be fetched before _tags receives the new paths.
            var tagsToPublish = EvaluateFilters(_filter);
            HandleCurrentValuesForTagsBeingPublishedFirstTime(tagsToPublish);
            _tags.Write(tagsToPublish.Select(x => x.Path).ToList());
            // Every matching tag is queued for create-or-update, not only new ones, so the
            // configured keywords and properties are sent for all of them.
            _updates.AddRange(tagsToPublish.ToList());
            // The token only stops the task from starting if cancellation already happened. The
            // loop itself polls CancelPublishing to exit.
            _updateTask = Task.Run(() => TagUpdateThreadCoreAsync(), _updateTaskCancellation.Token);
        }

        /// <summary>
        /// Applies only the sections of the model that are non-null; a null section leaves that
        /// setting as it was. It returns null.
        /// </summary>
        public Error UpdateModel(TagPublisherModel tagExportModel)
        {
            if (tagExportModel.TagKeywordsToAdd != null)
            {
                _keywordsToAdd.Clear();
                // Restores the server keyword when the new list lacks it, so replacing keywords
                // never drops it. If the caller included it, it comes once from their list.
                if (!tagExportModel.TagKeywordsToAdd.Contains(SystemLinkServer))
                {
                    _keywordsToAdd.Add(SystemLinkServer);
                }
                _keywordsToAdd.AddRange(tagExportModel.TagKeywordsToAdd);
            }
            if (tagExportModel.TagPropertiesToAdd != null)
            {
                _propertiesToAdd.Clear();
                // The URL property is inserted before the caller's properties are written, so a
                // caller entry with the same key is written after it.
                _propertiesToAdd.AddOrUpdate(SystemLinkServerURL, _serviceInstance.GetServerURL());
                _propertiesToAdd.Write(tagExportModel.TagPropertiesToAdd);
            }
            if (tagExportModel.Filters != null)
            {
                _filter = tagExportModel.Filters;
                // Same steps as StartPublishing, but the running loop picks up the queued tags, so
                // no new task starts.
                var tagsToPublish = EvaluateFilters(_filter);
                HandleCurrentValuesForTagsBeingPublishedFirstTime(tagsToPublish);
                _tags.Write(tagsToPublish.Select(x => x.Path).ToList());
                _updates.AddRange(tagsToPublish.ToList());
            }

            return null;
        }

        // SystemLink Enterprise Client Integration
        // Supress is safe as the chain of methods throws exceptions and dequeue value from a list is not critical.
        [SuppressMessage("NationalInstruments", "NI1017:ChainOfMethodsWithLambdas",
            Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        public void HandleTagUpdated(List<Tag> updatedTags)
        {
            // Keeps only tags whose paths match a path wildcard rule. Matching tags that are
            // already published are queued again, so their changed metadata is sent.
            var tagsToPublish = updatedTags.Where(x => IsMatch(x.Path)).ToList();
            _updates.AddRange(tagsToPublish);
            // Paths not yet published join the set here. Unlike filter evaluation, no first
            // current value is queued for them.
            var newTags = tagsToPublish.Where(x => !_tags.Contains(x.Path)).Select(x => x.Path).ToList();
            _tags.AddRange(newTags);
        }

        public void HandleTagDeleted(List<string> deletedTags)
        {
            // Deletions of unpublished paths are ignored. Example: deleting a and b while only b
            // is published queues b for remote deletion and removes b from _tags.
            var tagsToDelete = deletedTags.Where(x => _tags.Contains(x)).ToList();
            _tagsToDelete.AddRange(tagsToDelete);
            _tags.Remove(tagsToDelete);
        }

        public void HandleTagIngested(List<UpdateWithAggregatesAndMetadata> updates)
        {
            // Values for paths outside the published set are dropped, so values ingested after a
            // deletion are not forwarded.
            var updatesToPublish = updates.Where(x => _tags.Contains(x.Tag.Path)).ToList();
            _ingestionUpdates.AddRange(updatesToPublish);
        }

        // SystemLink Enterprise Client Integration
        // Supress is safe as the chain of methods throws exceptions and dequeue value from a list is not critical.
        [SuppressMessage("NationalInstruments", "NI1017:ChainOfMethodsWithLambdas", 
            Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private void HandleCurrentValuesForTagsBeingPublishedFirstTime(IEnumerable<Tag> tagsToPublish)
        {
            // A tag is first-time when its path is absent from _tags, so callers must run this
            // before updating _tags.
            var tagsBeingPublishedFirstTime = tagsToPublish.Where(x => !_tags.Contains(x.Path)).Select(x => x.Path)
                .ToList();
            // Skipping the query when nothing is new avoids a service call on every re-evaluation
            // that adds no tags.
            if (!tagsBeingPublishedFirstTime.Any())
            {
                return;
            }

            // First values are fetched once, when a tag enters the set. After that, values arrive
            // only through HandleTagIngested. They join any first values not yet posted.
            var currentValues = _serviceInstance.QueryTagCurrentValues(tagsBeingPublishedFirstTime);
            _currentValuesOfTagsBeingPublishedFirstTime.AddRange(currentValues);
        }

        // SystemLink Enterprise Client Integration
        // Supress is safe as the chain of methods throws exceptions and dequeue value from a list is not critical.
        [SuppressMessage("NationalInstruments", "NI1017:ChainOfMethodsWithLambdas", 
            Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        public IEnumerable<Tag> EvaluateFilters(TagsFilter filter)
        {
            // Only rules on the Path property are used; rules on other properties are ignored. A
            // null rule list becomes an empty list before the query.
            var rules = filter.Rules?.Where(x => x.Property == FilterRuleProperty.Path).Select(x => x.Value)
                .ToList();
            rules = rules ?? new List<string>();
            return _serviceInstance.QueryTags(rules);
        }

        [SuppressMessage("NationalInstruments", "NI1017:ChainOfMethodsWithLambdas", 
            Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private bool IsMatch(string tagPath)
        {
            // Reads _filter on each call, so a filter replaced by UpdateModel applies to the next
            // update event. With null or no path rules, nothing matches.
            var rules = _filter.Rules?.Where(x => x.Property == FilterRuleProperty.Path).Select(x => x.Value).ToList();
            return rules?.Any(x => RegexUtility.IsWildcardQueryMatch(x, tagPath)) ?? false;
        }

        /// <summary>
        /// Builds the update-tags body: one object per tag with path, type, aggregate flag,
        /// keywords and merged properties, all under a tags key. Example of the merge: tag
        /// properties {a:1, b:2} with configured {b:9} send {a:1, b:9}.
        /// </summary>
        private string CreateOrUpdateTagJsonBody(List<Tag> tags)
        {
            var tagObjects = new List<Dictionary<string, object>>();
            foreach (var tag in tags)
            {
                var tagObject = new Dictionary<string, object>();
                // unmodifiable
                tagObject.Add("path", tag.Path);
                tagObject.Add("type", tag.Type);
                tagObject.Add("collectAggregates", tag.CollectAggregates);
                //checks if admin has set keywords to 'null' due to performance concerns
                if (tag.Keywords == null)
                {
                    tag.Keywords = new List<string>();
                }
                // Appends to the Tag object's own Keywords list, so the object itself carries the
                // added keywords afterwards.
                tag.Keywords.AddRange(_keywordsToAdd.GetCopy());
                tagObject.Add("keywords", tag.Keywords);
                //checks if admin has set properties to 'null' due to performance concerns
                if (tag.Properties == null)
                {
                    // A null dictionary becomes empty so the merge below can run.
                    tag.Properties = new Dictionary<string, string>();
                }
                // A configured property replaces the tag's own property of the same key.
                tagObject.Add("properties",
                    tag.Properties.Concat(_propertiesToAdd.GetCopy()).GroupBy(x => x.Key).ToDictionary(x => x.Key, x => x.Last().Value));
                tagObjects.Add(tagObject);
            }
            var updateBody = new Dictionary<string, object>()
            {
                ["tags"] = tagObjects,
            };
            return HttpUtility.SerializeObject(updateBody);
        }

        /// <summary>
        /// Builds a bare JSON array with one update per path. Each update carries that tag's single
        /// current value and no workspace.
        /// </summary>
        private string TagCurrentValuesJsonBody(List<CurrentValues> currentValues)
        {
            var updates = currentValues.Select(x =>
                new Update()
                {
                    Path = x.Path,
                    Workspace = null,
                    Updates = new List<TimestampedValue>()
                    { x.Current }
                });
            return HttpUtility.SerializeObject(updates);
        }

        /// <summary>
        /// Groups ingested values by path so each path appears once in the body. Example: updates
        /// for a with 2 values and then a with 1 value give one entry for a with 3 values, in
        /// arrival order.
        /// </summary>
        private string IngestionTagValueJsonBody(List<UpdateWithAggregatesAndMetadata> updates)
        {
            var dictionary = new Dictionary<string, List<TimestampedValue>>();
            foreach (var update in updates)
            {
                var path = update.Tag.Path;
                // Only the timestamp and value of each sample are carried into the body.
                var values = update.Updates.Select(x => new TimestampedValue()
                {
                    Timestamp = x.Timestamp,
                    Value = x.Value
                });
                if (!dictionary.ContainsKey(path))
                {
                    dictionary[path] = new List<TimestampedValue>();
                }
                dictionary[path].AddRange(values);
            }
            
            var tagUpdates = dictionary.Select(x => new Update()
            {
                Path = x.Key,
                Workspace = null,
                Updates = x.Value
            });
            return HttpUtility.SerializeObject(tagUpdates);
        }

        /// <summary>
        /// Body that creates a tag selection whose search paths are the deleted tags. Its id is
        /// reused in the delete URL.
        /// </summary>
        private string TagSelectionJsonBody(List<string> tags, string selectionId)
        {
            return HttpUtility.SerializeObject(new Dictionary<string, object>()
            {
                {"searchPaths", tags},
                {"inactivityTimeout", 30}, //time after which tag selection will be automatically deleted
                {"id", selectionId},
            });
        }

        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize :This type is disposable but defines no finalizer.This prevents subclasses from adding a finalizer.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Cancelling first lets the loop exit before the collections and client it uses are
            // disposed below.
            _updateTaskCancellation.Cancel();
            // Wait blocks until the loop notices cancellation, which can take up to the one-second
            // delay plus any request in flight. There is no loop when StartPublishing never ran.
            _updateTask?.Wait();
            if (disposing)
            {
                _keywordsToAdd.Dispose();
                _tags.Dispose();
                _propertiesToAdd.Dispose();
                _updates.Dispose();
                _currentValuesOfTagsBeingPublishedFirstTime.Dispose();
                _ingestionUpdates.Dispose();
                _tagsToDelete.Dispose();
                _client.Dispose();
                _updateTask?.Dispose();
                _updateTaskCancellation.Dispose();
            }
        }

        /// <summary>
        /// The loop and each send step poll this between requests. No token is passed to the HTTP
        /// calls, so a request already in flight runs to completion.
        /// </summary>
        private bool CancelPublishing()
        {
            return _updateTaskCancellation.Token.IsCancellationRequested;
        }

        
        [SuppressMessage("Globalization", 
            "CA1305:Specify IFormatProvider", 
            Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private async Task TagUpdateThreadCoreAsync()
        {
            // Each pass sends up to four kinds of batch in a fixed order: tag definitions, first
            // current values, ingested values, then deletions. It then pauses for one second.
            while (!CancelPublishing())
            {
                try
                {
                    _propertiesToAdd.AddOrUpdate(SystemLinkServerURL, _serviceInstance.GetServerURL());
                    // Tag definitions are posted before any values in the same pass, so a tag
                    // queued together with its first value is created first.
                    if (_updates.Count() > 0 && !CancelPublishing())
                    {
                        // GetCopyAndClear takes the whole batch, and items queued after this point
                        // wait for the next pass. A failed post is only logged; the batch it took
                        // is not queued again.
                        var jsonBody = new StringContent(CreateOrUpdateTagJsonBody(_updates.GetCopyAndClear()), Encoding.UTF8, "application/json");
                        jsonBody.Headers.Add(Constants.ApiKeyHeaderProperty, _session.DecryptedApiKey);
                        await _client.PostAsync(new Uri(_serviceInstance.TagApiBaseAddress + "/nitag/v2/update-tags"), jsonBody).ConfigureAwait(false);
                    }
                    if (_currentValuesOfTagsBeingPublishedFirstTime.Count() > 0 && !CancelPublishing())
                    {
                        var jsonBody = new StringContent(TagCurrentValuesJsonBody(_currentValuesOfTagsBeingPublishedFirstTime.GetCopyAndClear()), Encoding.UTF8, "application/json");
                        jsonBody.Headers.Add(Constants.ApiKeyHeaderProperty, _session.DecryptedApiKey);
                        await _client.PostAsync(new Uri(_serviceInstance.TagApiBaseAddress + "/nitag/v2/update-current-values"), jsonBody).ConfigureAwait(false);
                    }
                    if (_ingestionUpdates.Count() > 0 && !CancelPublishing())
                    {
                        var jsonBody = new StringContent(IngestionTagValueJsonBody(_ingestionUpdates.GetCopyAndClear()), Encoding.UTF8, "application/json");
                        jsonBody.Headers.Add(Constants.ApiKeyHeaderProperty, _session.DecryptedApiKey);
                        // Ingested values go to the same endpoint as first current values, but as
                        // a separate request.
                        await _client.PostAsync(new Uri(_serviceInstance.TagApiBaseAddress + "/nitag/v2/update-current-values"), jsonBody).ConfigureAwait(false);
                    }
                    if (_tagsToDelete.Count() > 0 && !CancelPublishing())
                    {
                        // Deletion takes two steps. First a selection of the deleted paths is
                        // created under a fresh id, then the tags of that selection are deleted by
                        // that id.
                        var uniqueTagSelectionId = Guid.NewGuid().ToString();
                        var jsonBody = new StringContent(TagSelectionJsonBody(_tagsToDelete.GetCopyAndClear(), uniqueTagSelectionId), Encoding.UTF8, "application/json");
                        jsonBody.Headers.Add(Constants.ApiKeyHeaderProperty, _session.DecryptedApiKey);
                        await _client.PostAsync(new Uri(_serviceInstance.TagApiBaseAddress + "/nitag/v2/selections"), jsonBody).ConfigureAwait(false);
                        var deleteUri = _serviceInstance.TagApiBaseAddress + "/nitag/v2/selections/" + uniqueTagSelectionId + "/tags";
                        var request = new HttpRequestMessage()
                        {
                            RequestUri = new Uri(deleteUri),
                            Method = HttpMethod.Delete
                        };
                        request.Headers.Add(Constants.ApiKeyHeaderProperty, _session.DecryptedApiKey);
                        await _client.SendAsync(request).ConfigureAwait(false);
                    }


                }
                    #pragma warning disable CA1031 // Do not catch general exception types
                catch (Exception e)
                {
                    // A failure anywhere in a pass is logged and the loop carries on after the
                    // usual pause, so one bad request does not stop publishing.
                    _serviceInstance.LogMessage($"Error in TagsPublisher {e.Message}");
                }
                #pragma warning restore CA1031 // Do not catch general exception types

                // The fixed pause sets the batching interval: updates that arrive during it are
                // sent together on the next pass.
                await Task.Delay(1000).ConfigureAwait(false);
            }
        }

    }
}
