/*
 * Stores three kinds of cloud connector records (sessions, tag publishers and topic publishers) in
 * three collections of one MongoDB database, and turns driver failures into Error values instead
 * of exceptions. Initialize must run first: it builds connection settings from the config section,
 * opens the database, probes it and registers a dictionary serializer. The data methods all read
 * the _database field it sets. Each record kind gets the same four operations: insert a list, read
 * all into memory, update chosen fields by Id, and delete by Id. Every method returns null on
 * success, and the data methods map MongoException and TimeoutException to DatabaseError and
 * cancellation to OperationCanceled.
 */
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using NationalInstruments.Skyline.CloudConnector.Model;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.CloudConnector.Errors;


namespace NationalInstruments.Skyline.CloudConnector
{
    public class CloudConnectorServiceDatabase
    {
        /// <summary>
        /// Null until Initialize assigns it. The data methods use it without a check, so a call
        /// before Initialize throws NullReferenceException, which none of their catch clauses
        /// handle.
        /// </summary>
        private IMongoDatabase _database;

        /// <summary>
        /// Fallback values passed to MongoConnectionSettings along with the config section; how
        /// they combine with configured values is decided there.
        /// </summary>
        private const string DefaultMongoUser = "cloudconnector";
        private const string DefaultMongoPassword = "<mongo-password>";
        private const string DefaultMongoDatabase = "cloudconnector";

        /// <summary>
        /// Each model type is always read and written through the one collection named here.
        /// </summary>
        private const string CloudSessionsCollectionName = "CloudSessions";
        private const string TagPublishersCollectionName = "TagPublishers";
        private const string TopicPublishersCollectionName = "TopicPublishers";

        /// <summary>
        /// Returns null on success or an InvalidConfiguration Error. A probe exception other than
        /// TimeoutException or MongoException reaches the caller, as does any exception from
        /// building the settings or the client.
        /// </summary>
        public Error Initialize(ITraceLogger traceLogger, Dictionary<string, string> configSection)
        {
            if(configSection == null)
            {
                return new Error(CloudConnectorErrorCodes.InvalidConfiguration);
            }

            MongoConnectionSettings mongoConnectionSettings = new MongoConnectionSettings(configSection, DefaultMongoUser,
                DefaultMongoPassword, DefaultMongoDatabase, traceLogger);

            // An empty connection string counts as unusable configuration and is reported before
            // any client is built.
            if (string.IsNullOrEmpty(mongoConnectionSettings.ConnectionString))
            {
                traceLogger.Error("Invalid database configuration. Please check CloudConnector.json in the Config directory.");
                return new Error(CloudConnectorErrorCodes.InvalidConfiguration);
            }

            // The driver connects lazily, so creating the client and getting the database do not
            // reach the server; the probe below is where an unreachable or misconfigured server
            // shows up.
            var mongoClient = new MongoClient(mongoConnectionSettings.ConnectionString);
            _database = mongoClient.GetDatabase(mongoConnectionSettings.Database);

            // When the probe fails, _database still holds the new handle even though an error is
            // returned.
            try
            {
                _database.TestConnection(CloudSessionsCollectionName);
            }
            catch (Exception e) when (e is TimeoutException || e is MongoException)
            {
                // A failed probe returns the same code as a missing setting, so callers cannot
                // tell an unreachable server from bad configuration by the code alone.
                return new Error(CloudConnectorErrorCodes.InvalidConfiguration);
            }

            // Runs only after the probe succeeds. BsonSerializer registration is global to the
            // process, so from now on every Dictionary<string, string> the driver serializes, in
            // any collection, goes through KeyEncodingDictionarySerializer.
            BsonSerializer.RegisterSerializer(typeof(Dictionary<string, string>), new KeyEncodingDictionarySerializer<string>());

            return null;
        }

        /// <summary>
        /// Inserts documents one at a time, in list order. If one insert fails or the token is
        /// cancelled partway, the earlier documents stay stored and the returned Error does not say
        /// how many were written. An empty list writes nothing and returns null; a null list throws
        /// NullReferenceException, which is not caught.
        /// </summary>
        internal Error SaveSessions(List<CloudSessionModel> connections, CancellationToken cancellationToken)
        {
            try
            {
                var documents = _database.GetCollection<CloudSessionModel>(CloudSessionsCollectionName);
                foreach(CloudSessionModel connection in connections)
                {
                    documents.InsertOne(connection, null, cancellationToken);
                }
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                // Driver and timeout failures collapse into one DatabaseError code, and the
                // exception detail is dropped.
                return new Error(CloudConnectorErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                // OperationCanceledException derives from neither MongoException nor
                // TimeoutException, so the filtered clause above never takes it and it always
                // reaches this one.
                return new Error(CloudConnectorErrorCodes.OperationCanceled);
            }

            return null;
        }


        /// <summary>
        /// Reads every session whose Id differs from string.Empty into a list, so the out value is
        /// fully materialized and no open cursor is handed back.
        /// </summary>
        internal Error GetSessions(out IEnumerable<CloudSessionModel> info, CancellationToken cancellationToken)
        {
            // Cleared first so callers see null whenever an Error is returned, including errors
            // raised after the find began.
            info = null;

            try
            {
                var connectionsTask = _database.GetCollection<CloudSessionModel>(CloudSessionsCollectionName).FindAsync(Builders<CloudSessionModel>.Filter.Where(s => s.Id != string.Empty), null, cancellationToken);
                // Waiting with the token makes a cancel surface as OperationCanceledException,
                // which maps to OperationCanceled below, and a failed find rethrows the driver's
                // own exception, unwrapped, so it maps to DatabaseError. ToList then pulls the
                // whole cursor into memory.
                connectionsTask.WaitAsync(cancellationToken).GetAwaiter().GetResult();
                // Result does not block here, because the wait above has already completed the
                // task.
                info = connectionsTask.Result.ToList();
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                return new Error(CloudConnectorErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(CloudConnectorErrorCodes.OperationCanceled);
            }

            return null;
        }

        /// <summary>
        /// Changes only the Name field of the session whose Id matches, and every other stored
        /// field keeps its old value. UpdateOne's result is not checked, so an Id with no stored
        /// match changes nothing and still returns null.
        /// </summary>
        internal Error UpdateSession(CloudSessionModel connection, CancellationToken cancellationToken)
        {
            try
            {
                var documents = _database.GetCollection<CloudSessionModel>(CloudSessionsCollectionName);
                var filter = Builders<CloudSessionModel>.Filter.Where(x => x.Id == connection.Id);
                var updateName = Builders<CloudSessionModel>.Update.Set(x => x.Name, connection.Name);

                documents.UpdateOne(filter, updateName, null, cancellationToken);
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                return new Error(CloudConnectorErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(CloudConnectorErrorCodes.OperationCanceled);
            }

            return null;
        }

        /// <summary>
        /// Deletes at most one document with the matching Id; as with updates, an Id that matches
        /// nothing is not reported.
        /// </summary>
        internal Error RemoveSession(CloudSessionModel connection, CancellationToken cancellationToken)
        {
            try
            {
                var documents = _database.GetCollection<CloudSessionModel>(CloudSessionsCollectionName);
                var filter = Builders<CloudSessionModel>.Filter.Where(x => x.Id == connection.Id);
                documents.DeleteOne(filter, cancellationToken);
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                return new Error(CloudConnectorErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(CloudConnectorErrorCodes.OperationCanceled);
            }

            return null;
        }

        /// <summary>
        /// Same one-by-one insert as SaveSessions, so a failure midway leaves a partial set stored.
        /// </summary>
        internal Error SaveTagPublishers(List<TagPublisherModel> tagPublishers, CancellationToken cancellationToken)
        {
            try
            {
                var documents = _database.GetCollection<TagPublisherModel>(TagPublishersCollectionName);
                foreach (var tagPublisher in tagPublishers) 
                {
                    documents.InsertOne(tagPublisher, null, cancellationToken);
                }
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                return new Error(CloudConnectorErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(CloudConnectorErrorCodes.OperationCanceled);
            }

            return null;
        }


        /// <summary>
        /// Same read path as GetSessions, applied to the TagPublishers collection.
        /// </summary>
        internal Error GetTagPublishers(out IEnumerable<TagPublisherModel> info, CancellationToken cancellationToken)
        {
            info = null;

            try
            {
                var tagPublishersTask = _database.GetCollection<TagPublisherModel>(TagPublishersCollectionName).FindAsync(Builders<TagPublisherModel>.Filter.Where(s => s.Id != string.Empty), null, cancellationToken);
                // Blocks the calling thread until the find finishes or the token is cancelled.
                tagPublishersTask.WaitAsync(cancellationToken).GetAwaiter().GetResult();
                info = tagPublishersTask.Result.ToList();
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                return new Error(CloudConnectorErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(CloudConnectorErrorCodes.OperationCanceled);
            }

            return null;
        }

        /// <summary>
        /// Overwrites TagKeywordsToAdd, TagPropertiesToAdd and Filters in one single-document
        /// update, so the matching document never holds a mix of old and new values for them; other
        /// fields are left untouched.
        /// </summary>
        internal Error UpdateTagPublisher(TagPublisherModel tagPublisher, CancellationToken cancellationToken)
        {
            try
            {
                var documents = _database.GetCollection<TagPublisherModel>(TagPublishersCollectionName);
                var filter = Builders<TagPublisherModel>.Filter.Where(x => x.Id == tagPublisher.Id);
                var updateKeywordsToAdd = Builders<TagPublisherModel>.Update.Set(x => x.TagKeywordsToAdd, tagPublisher.TagKeywordsToAdd);
                var updatePropertiesToAdd = Builders<TagPublisherModel>.Update.Set(x => x.TagPropertiesToAdd, tagPublisher.TagPropertiesToAdd);
                var updateFilter = Builders<TagPublisherModel>.Update.Set(x => x.Filters, tagPublisher.Filters);
                // Combine merges the three $set operations into one update document; a null in the
                // model is written as null rather than skipped.
                var updateAll = Builders<TagPublisherModel>.Update.Combine(new List<UpdateDefinition<TagPublisherModel>> { updateKeywordsToAdd, updatePropertiesToAdd, updateFilter});
                documents.UpdateOne(filter, updateAll, null, cancellationToken);
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                return new Error(CloudConnectorErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(CloudConnectorErrorCodes.OperationCanceled);
            }

            return null;
        }

        /// <summary>
        /// Removes the single tag publisher with the matching Id; when nothing matches, it returns
        /// null just as on success.
        /// </summary>
        internal Error RemoveTagPublisher(TagPublisherModel tagPublisher, CancellationToken cancellationToken)
        {
            try
            {
                var documents = _database.GetCollection<TagPublisherModel>(TagPublishersCollectionName);
                var filter = Builders<TagPublisherModel>.Filter.Where(x => x.Id == tagPublisher.Id);
                documents.DeleteOne(filter, cancellationToken);
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                return new Error(CloudConnectorErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(CloudConnectorErrorCodes.OperationCanceled);
            }

            return null;
        }

        /// <summary>
        /// Inserts topic publishers in order, one round trip each, and keeps the earlier inserts if
        /// a later one fails.
        /// </summary>
        internal Error SaveTopicPublishers(List<TopicPublisherModel> topicPublishers, CancellationToken cancellationToken)
        {
            try
            {
                var documents = _database.GetCollection<TopicPublisherModel>(TopicPublishersCollectionName);
                foreach (var topicPublisher in topicPublishers)
                {
                    documents.InsertOne(topicPublisher, null, cancellationToken);
                }
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                return new Error(CloudConnectorErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(CloudConnectorErrorCodes.OperationCanceled);
            }

            return null;
        }


        /// <summary>
        /// Loads all topic publisher documents with the same blocking find and full materialization
        /// as GetSessions.
        /// </summary>
        internal Error GetTopicPublisherModels(out IEnumerable<TopicPublisherModel> info, CancellationToken cancellationToken)
        {
            info = null;

            try
            {
                var topicPublishersTask = _database.GetCollection<TopicPublisherModel>(TopicPublishersCollectionName).FindAsync(Builders<TopicPublisherModel>.Filter.Where(s => s.Id != string.Empty), null, cancellationToken);
                topicPublishersTask.WaitAsync(cancellationToken).GetAwaiter().GetResult();
                info = topicPublishersTask.Result.ToList();
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                return new Error(CloudConnectorErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(CloudConnectorErrorCodes.OperationCanceled);
            }

            return null;
        }

        /// <summary>
        /// Replaces only the Topics field of the matching document. The stored value is overwritten
        /// whole, not merged with the existing one.
        /// </summary>
        internal Error UpdateTopicPublisher(TopicPublisherModel topicPublisher, CancellationToken cancellationToken)
        {
            try
            {
                var documents = _database.GetCollection<TopicPublisherModel>(TopicPublishersCollectionName);
                var filter = Builders<TopicPublisherModel>.Filter.Where(x => x.Id == topicPublisher.Id);
                var updateTopics = Builders<TopicPublisherModel>.Update.Set(x => x.Topics, topicPublisher.Topics);
                documents.UpdateOne(filter, updateTopics, null, cancellationToken);
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                return new Error(CloudConnectorErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(CloudConnectorErrorCodes.OperationCanceled);
            }

            return null;
        }

        /// <summary>
        /// Deletes by Id with the same error mapping as the other removals, and likewise does not
        /// report an Id that matches nothing.
        /// </summary>
        internal Error RemoveTopicPublisher(TopicPublisherModel topicPublisher, CancellationToken cancellationToken)
        {
            try
            {
                var documents = _database.GetCollection<TopicPublisherModel>(TopicPublishersCollectionName);
                var filter = Builders<TopicPublisherModel>.Filter.Where(x => x.Id == topicPublisher.Id);
                documents.DeleteOne(filter, cancellationToken);
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                return new Error(CloudConnectorErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(CloudConnectorErrorCodes.OperationCanceled);
            }

            return null;
        }
    }
}
