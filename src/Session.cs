/*
 * Holds one cloud session's id, name and encrypted API key, taken from a stored model, and
 * decrypts the key once when built. The tag and topic publishers are assigned afterwards by the
 * caller; GetCloudSession reads counts from both, so both must be set before it is called.
 */
using NationalInstruments.Skyline.CloudConnector.Model;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities;
using System;

namespace NationalInstruments.Skyline.CloudConnector
{
   public sealed class Session: IDisposable
   {      
      public string Id { get; private set; }
      public string Name { get; private set; }
      public string ApiKey { get; private set; }
      public string DecryptedApiKey { get; private set; }
      public TagsPublisher TagsPublisher { get; set; }
      public TopicPublisher TopicPublisher { get; set; }

      public Session(CloudSessionModel connectionModel) 
      {
         Id = connectionModel.Id;
         Name = connectionModel.Name;
         ApiKey = connectionModel.ApiKey;
         // ApiKey keeps the encrypted form, which is what CreateModel writes back into a new
         // model.
         DecryptedApiKey = CryptoUtilities.DecryptString(ApiKey);
      }

      public Http.CloudSession GetCloudSession()
      {
         Http.CloudSession session = new Http.CloudSession()
         {
            Id = Id,
            Name = Name,
            NumberOfTags = TagsPublisher.GetTagsCount(),
            NumberOfTopics = TopicPublisher.GetTopicsCount()
         };
         return session;
      }

      public CloudSessionModel CreateModel()
      {
         CloudSessionModel model = new CloudSessionModel()
         {
            Id = Id,
            Name = Name,
            ApiKey = ApiKey
         };

         return model;
      }

      public Error UpdateModel(Http.UpdateCloudSession updateData)
      {
         // Only the name changes; the id and key stay, and the method always returns null.
         Name = updateData.NewName;
         return null;
      }

      public void Dispose()
      {
         // No GC.SuppressFinalize call is needed here since the class is sealed and declares no
         // finalizer.
         Dispose(true);
      }

      /// <summary>
      /// A publisher that a configuration stopping part way never set is skipped. If the first
      /// Dispose call throws, TopicPublisher is not disposed.
      /// </summary>
      public void Dispose(bool disposing)
      {
         TagsPublisher?.Dispose();
         TopicPublisher?.Dispose();
      }
   }
}
