using System;
using System.Collections.Generic;
using System.Threading;

namespace NationalInstruments.Skyline.CloudConnector
{
   /// <summary>
   /// Given the fact that several threads can modify the shared dictionary, This class 
   /// uses a ReaderWriterLockSlim instance to support single‑writer/multiple‑reader semantics.
   /// Note: Use Write method to write the full dictionaries, this because it is expensive to 
   /// create or clear the dictionaries after a operation
   /// </summary>
   /// <typeparam name="TKey"></typeparam>
   /// <typeparam name="TValue"></typeparam>
   public class DictionaryConcurrent<TKey, TValue> : IDisposable
   {
      /// <summary>
      /// The field is replaced as a whole by Write, so every read and write of it must hold _lock.
      /// </summary>
      private Dictionary<TKey, TValue> _dictionary;
      // Create our synchronization object
      private ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

      public DictionaryConcurrent()
      {
         _dictionary = new Dictionary<TKey, TValue>();
      }

      /// <summary>
      /// Swaps in the caller's dictionary without copying it, so the caller should not modify it
      /// afterwards. A null argument is stored as given and makes later calls throw.
      /// </summary>
      public void Write(Dictionary<TKey, TValue> newDictionary)
      {
         _lock.EnterWriteLock();
         try
         {
            _dictionary = newDictionary;
         }
         finally
         {
            _lock.ExitWriteLock();
         }
      }

      public void AddOrUpdate(TKey key, TValue value)
      {
         _lock.EnterWriteLock();
         try
         {
            _dictionary[key] = value;
         }
         finally
         {
            _lock.ExitWriteLock();
         }
      }

      public void Clear()
      {
         _lock.EnterWriteLock();
         try
         {
            _dictionary.Clear();
         }
         finally
         {
            _lock.ExitWriteLock();
         }
      }

      /// <summary>
      /// Returns a shallow copy taken under the read lock, so callers can enumerate it while other
      /// threads write. The values themselves are shared.
      /// </summary>
      public Dictionary<TKey, TValue> GetCopy()
      {
         _lock.EnterReadLock();
         try
         {
            return new Dictionary<TKey, TValue>(_dictionary);
         }
         finally
         {
            _lock.ExitReadLock();
         }
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Only the lock is disposed. Any call made after Dispose throws ObjectDisposedException when
      /// it tries to enter the lock.
      /// </summary>
      protected virtual void Dispose(bool disposing) 
      {
         if (disposing)
         {
            _lock.Dispose();
         }
      }
   }
}
