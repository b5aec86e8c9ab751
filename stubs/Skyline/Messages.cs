// Stand-in for the platform SDK's message library: the tag, alarm and configuration messages that
// cross the bus, and their To...() readers.
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects
{
    /// <summary>
    /// Declares the tag, configuration and alarm messages and their To...() readers, each of which
    /// is a call to To&lt;T&gt; on a GenericMessage. The tag objects serialize under lower-case
    /// JSON names. ConfigurationManagerService finds a section by name and then a key in that
    /// section. It gives null when the section or key is missing, and the int overload gives the
    /// default when the value is missing or does not parse. ConfigurationErrorBroadcast flattens
    /// its HttpError into a "name: message" string, and its private JSON constructor lets that
    /// string be read back.
    /// </summary>
    public class Workspace
    {
        public string Id { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects
{
    public class Tag
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("workspace")]
        public string Workspace { get; set; }

        [JsonProperty("collectAggregates")]
        public bool CollectAggregates { get; set; }

        [JsonProperty("keywords")]
        public List<string> Keywords { get; set; }

        [JsonProperty("properties")]
        public Dictionary<string, string> Properties { get; set; }
    }

    public class TimestampedValue
    {
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public class CurrentValues
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("current")]
        public TimestampedValue Current { get; set; }
    }

    public class Update
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("workspace")]
        public string Workspace { get; set; }

        [JsonProperty("updates")]
        public List<TimestampedValue> Updates { get; set; }
    }

    public class UpdateWithAggregatesAndMetadata
    {
        [JsonProperty("tag")]
        public Tag Tag { get; set; }

        [JsonProperty("updates")]
        public List<TimestampedValue> Updates { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages
{
    public class TagInfoQueryTagsRequest : RequestMessage
    {
        /// <summary>Only the paths are read here; the rest narrows queries that the service does not make.</summary>
        public TagInfoQueryTagsRequest(List<string> paths, List<string> keywords, Dictionary<string, string> properties, int skip, int take, bool includeValues, List<string> workspaces)
        {
            Paths = paths;
        }

        public List<string> Paths { get; }
    }

    public class TagInfoQueryTagsResponse : Message
    {
        public List<Tag> Tags { get; set; }
    }

    public class TagInfoTagMetadataUpdatedBroadcast : Message
    {
        public Tag UpdatedTag { get; set; }
    }

    public class TagInfoDeletedTagsBroadcast : Message
    {
        public string Workspace { get; set; }
        public List<string> Tags { get; set; }
    }

    public static class TagInfoMessageExtensions
    {
        public static TagInfoQueryTagsResponse ToTagInfoQueryTagsResponse(this GenericMessage message) => message.To<TagInfoQueryTagsResponse>();

        public static TagInfoTagMetadataUpdatedBroadcast ToTagInfoTagMetadataUpdatedBroadcast(this GenericMessage message) => message.To<TagInfoTagMetadataUpdatedBroadcast>();

        public static TagInfoDeletedTagsBroadcast ToTagInfoDeletedTagsBroadcast(this GenericMessage message) => message.To<TagInfoDeletedTagsBroadcast>();
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages
{
    public class TagCvQueryCurrentValuesByPathRequest : RequestMessage
    {
        /// <summary>Only the paths are read here.</summary>
        public TagCvQueryCurrentValuesByPathRequest(List<string> paths, bool includeAggregates, List<string> workspaces)
        {
            Paths = paths;
        }

        public List<string> Paths { get; }
    }

    public class TagCvQueryCurrentValuesByPathResponse : Message
    {
        public List<CurrentValues> Values { get; set; }
    }

    public static class TagCurrentValueMessageExtensions
    {
        public static TagCvQueryCurrentValuesByPathResponse ToTagCvQueryCurrentValuesByPathResponse(this GenericMessage message) => message.To<TagCvQueryCurrentValuesByPathResponse>();
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages
{
    public class TagNewTagsIngestedBroadcast : Message
    {
        public List<UpdateWithAggregatesAndMetadata> Updates { get; set; }
    }

    public static class TagIngestionMessageExtensions
    {
        public static TagNewTagsIngestedBroadcast ToTagNewTagsIngestedBroadcast(this GenericMessage message) => message.To<TagNewTagsIngestedBroadcast>();
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    public class SectionKeyValues
    {
        public string Name { get; set; }
        public Dictionary<string, string> KeyValues { get; set; }
    }

    public static class ConfigurationManagerService
    {
        /// <summary>The key values of the named section, or null.</summary>
        public static Dictionary<string, string> GetSection(List<SectionKeyValues> sections, string name)
        {
            return sections?.Find(x => x.Name == name)?.KeyValues;
        }

        public static string GetValue(Dictionary<string, string> section, string key)
        {
            return section != null && section.TryGetValue(key, out var value) ? value : null;
        }

        public static int GetValue(Dictionary<string, string> section, string key, int defaultValue)
        {
            return int.TryParse(GetValue(section, key), out var value) ? value : defaultValue;
        }
    }

    public class ConfigurationGetSectionsRequest : RequestMessage
    {
        public ConfigurationGetSectionsRequest(List<string> sections)
        {
            Sections = sections;
        }

        public List<string> Sections { get; }
    }

    public class ConfigurationGetSectionsResponse : Message
    {
        public List<SectionKeyValues> Sections { get; set; }
    }

    /// <summary>What a service reports when its configuration is rejected.</summary>
    public class ConfigurationErrorBroadcast : Message
    {
        public ConfigurationErrorBroadcast(string serviceName, SkylineUtilities.WebServices.HttpError error)
        {
            ServiceName = serviceName;
            Error = error?.Name + ": " + error?.Message;
        }

        [JsonConstructor]
        private ConfigurationErrorBroadcast(string serviceName, string error)
        {
            ServiceName = serviceName;
            Error = error;
        }

        public string ServiceName { get; }
        public string Error { get; }
    }
}

namespace NationalInstruments.Skyline.Alarms.AlarmInstanceMessages
{
    public enum AlarmTransitionType
    {
        ClearAlarm,
        SetAlarm,
    }

    public class AlarmTransition
    {
        public DateTime OccurredAt { get; set; }
        public AlarmTransitionType TransitionType { get; set; }
        public int SeverityLevel { get; set; }
    }

    public class AlarmInstanceCreateOrUpdateRequest : RequestMessage
    {
        /// <summary>Only the transition, alarm id, display name and description are read here.</summary>
        public AlarmInstanceCreateOrUpdateRequest(AlarmTransition transition, string alarmId, string channel, List<string> keywords, string resourceType, string createdBy, string workspace, string displayName, string description, Dictionary<string, string> properties, List<string> notificationStrategyIds, string instanceId)
        {
            Transition = transition;
            AlarmId = alarmId;
            DisplayName = displayName;
            Description = description;
        }

        public AlarmTransition Transition { get; }
        public string AlarmId { get; }
        public string DisplayName { get; }
        public string Description { get; }
    }

    public class AlarmInstanceCreateOrUpdateResponse : Message
    {
        public string InstanceId { get; set; }
    }

    public static class AlarmInstanceMessageExtensions
    {
        public static AlarmInstanceCreateOrUpdateResponse ToAlarmInstanceCreateOrUpdateResponse(this GenericMessage message) => message.To<AlarmInstanceCreateOrUpdateResponse>();
    }
}
