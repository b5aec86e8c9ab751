// Stand-in for the platform's tag service: tags and their current values in memory, answered to tag
// and current-value queries within what the query's session key may read, and broadcast on writes
// and deletions.
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stubs.ServiceHost
{
    /// <summary>
    /// Keeps tags and their latest values in a locked list keyed by path and workspace, where a
    /// null workspace means the global default workspace. The constructor registers bus responders
    /// for tag queries and current-value queries, and both go through Query. Query matches each
    /// search path as a wildcard against tag paths and keeps only tags that the API key's policies
    /// allow for "tag:QueryTagValue". Write broadcasts the new tag and its value, and Delete
    /// broadcasts the deletion; both broadcast only after leaving the lock. Writing again to an
    /// existing tag keeps its original type.
    /// </summary>
    internal sealed class TagService
    {
        private readonly MessageService _bus;
        private readonly string _defaultWorkspace = new UserServicesFacadeFactory(null).Create().GetGlobalDefaultWorkspace(null).Id;
        private readonly List<(Tag Tag, TimestampedValue Current)> _tags = new List<(Tag, TimestampedValue)>();

        public TagService(MessageService bus)
        {
            _bus = bus;
            _bus.RegisterResponder(nameof(TagInfoQueryTagsRequest), message =>
            {
                var request = message.To<TagInfoQueryTagsRequest>();
                return new TagInfoQueryTagsResponse { Tags = Query(request.Paths, message.Header.ApiKey).Select(x => x.Tag).ToList() }.ToGenericMessage();
            });
            _bus.RegisterResponder(nameof(TagCvQueryCurrentValuesByPathRequest), message =>
            {
                var request = message.To<TagCvQueryCurrentValuesByPathRequest>();
                return new TagCvQueryCurrentValuesByPathResponse
                {
                    Values = Query(request.Paths, message.Header.ApiKey).Select(x => new CurrentValues { Path = x.Tag.Path, Current = x.Current }).ToList(),
                }.ToGenericMessage();
            });
        }

        /// <summary>The tags whose path matches a search path and that the key may read.</summary>
        private List<(Tag Tag, TimestampedValue Current)> Query(List<string> paths, string apiKey)
        {
            var policies = new ApiKeyAuthHandler(null).Authenticate(apiKey)?.Policies;
            lock (_tags)
            {
                return _tags.Where(x => (paths ?? new List<string>()).Any(path => RegexUtility.IsWildcardQueryMatch(path, x.Tag.Path))
                    && PolicyEvaluator.IsAllowed(new ResourceId(x.Tag.Workspace, x.Tag.Path), "tag:QueryTagValue", policies)).ToList();
            }
        }

        /// <summary>The first write of a path creates the tag and broadcasts it; every write broadcasts the value.</summary>
        public void Write(string path, string type, string value, string workspace)
        {
            workspace = workspace ?? _defaultWorkspace;
            var current = new TimestampedValue { Timestamp = DateTime.UtcNow, Value = value };
            Tag tag;
            bool created;
            lock (_tags)
            {
                var index = _tags.FindIndex(x => x.Tag.Path == path && x.Tag.Workspace == workspace);
                created = index < 0;
                tag = created ? new Tag { Path = path, Type = type, Workspace = workspace, Keywords = new List<string>(), Properties = new Dictionary<string, string>() } : _tags[index].Tag;
                if (created)
                {
                    _tags.Add((tag, current));
                }
                else
                {
                    _tags[index] = (tag, current);
                }
            }
            if (created)
            {
                _bus.Broadcast(new TagInfoTagMetadataUpdatedBroadcast { UpdatedTag = tag }.ToGenericMessage());
            }
            _bus.Broadcast(new TagNewTagsIngestedBroadcast
            {
                Updates = new List<UpdateWithAggregatesAndMetadata> { new UpdateWithAggregatesAndMetadata { Tag = tag, Updates = new List<TimestampedValue> { current } } },
            }.ToGenericMessage());
        }

        /// <summary>Deletes the tag and broadcasts the deletion; false when there is no such tag.</summary>
        public bool Delete(string path, string workspace)
        {
            workspace = workspace ?? _defaultWorkspace;
            lock (_tags)
            {
                if (_tags.RemoveAll(x => x.Tag.Path == path && x.Tag.Workspace == workspace) == 0)
                {
                    return false;
                }
            }
            _bus.Broadcast(new TagInfoDeletedTagsBroadcast { Workspace = workspace, Tags = new List<string> { path } }.ToGenericMessage());
            return true;
        }
    }
}
