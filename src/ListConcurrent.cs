/*
 * Wraps a List<T> behind a ReaderWriterLockSlim so many threads can read at once while each change
 * is exclusive. Reading members (Find, Contains, Count, GetCopy) hand back values or new lists,
 * never the inner list, so callers work on snapshots that later writes do not touch. Changing
 * members take the write lock, and Write swaps in the caller's list instead of copying it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NationalInstruments.Skyline.CloudConnector
{
   /// <summary>
   /// This class was created to improve locking.  
   /// Given the fact that several threads can modify the shared list, This class 
   /// uses a ReaderWriterLockSlim instance to support single‑writer/multiple‑reader semantics.
   /// </summary>
   /// <typeparam name="T"></typeparam>
   public class ListConcurrent<T> : IDisposable
   {
      private List<T> _list;
      // Create our synchronization object
      private ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

      public ListConcurrent()
      {
         _list = new List<T>();
      }

      public void Write(List<T> newList)
      {
         _lock.EnterWriteLock();
         try
         {
            // Stores the given reference, not a copy, so changes made later through the caller's
            // own reference happen outside the lock.
            _list = newList;
         }
         finally
         {
            _lock.ExitWriteLock();
         }
      }

      public void Add(T item)
      {
         _lock.EnterWriteLock();
         try
         {
            _list.Add(item);
         }
         finally
         {
            _lock.ExitWriteLock();
         }
      }

      public void AddRange(List<T> items)
      {
         _lock.EnterWriteLock();
         try
         {
            _list.AddRange(items);
         }
         finally
         {
            _lock.ExitWriteLock();
         }
      }

      public List<T> Find(Func<T, bool> predicate)
      {
         _lock.EnterReadLock();
         List<T> foundItems = new List<T>();
         try
         {
            // ToList runs the predicate inside the read lock; with the lock's default no-recursion
            // policy, a predicate that calls a write member of this same instance throws instead
            // of deadlocking.
            foundItems = _list.Where((x) => predicate(x)).ToList();
         }
         finally
         {
            _lock.ExitReadLock();
         }
         return foundItems;
      }

      public bool Contains(T item)
      {
         _lock.EnterReadLock();
         bool found = false;
         try
         {
            found = _list.Contains(item);
         }
         finally
         {
            _lock.ExitReadLock();
         }
         return found;
      }

      public bool Remove(T item)
      {
         bool removed = true;
         _lock.EnterWriteLock();
         try
         {
            removed = _list.Remove(item);
         }
         finally
         {
            _lock.ExitWriteLock();
         }
         return removed;
      }

      public bool Remove(List<T> items)
      {
         bool removed = true;
         _lock.EnterWriteLock();
         try
         {
            foreach (var item in items)
            {
               // The &= makes the result true only if every item was found; List.Remove drops just
               // the first match, so items [a, a] against a list holding one a removes it once and
               // returns false. An empty items list returns true.
               removed &= _list.Remove(item);
            }
         }
         finally
         {
            _lock.ExitWriteLock();
         }
         return removed;
      }

      public void Clear()
      {
         _lock.EnterWriteLock();
         try
         {
            _list.Clear();
         }
         finally
         {
            _lock.ExitWriteLock();
         }
      }

      public int Count()
      {
         _lock.EnterReadLock();
         int count = 0;
         try
         {
            // The count can be out of date as soon as the read lock is released.
            count = _list.Count;
         }
         finally
         {
            _lock.ExitReadLock();
         }
         return count;
      }

      public List<T> GetCopy()
      {
         _lock.EnterReadLock();
         try
         {
            // The copy is shallow: for reference types the copy and the inner list share the same
            // objects.
            return new List<T>(_list);
         }
         finally
         {
            _lock.ExitReadLock();
         }
      }

      public List<T> GetCopyAndClear()
      {
         // Takes the write lock, not the read lock, so copying and clearing happen as one step and
         // no Add can slip in between and be lost.
         _lock.EnterWriteLock();
         List<T> copy;
         try
         {
            copy = new List<T>(_list);
            _list.Clear();
         }
         finally
         {
            _lock.ExitWriteLock();
         }
         return copy;
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      protected virtual void Dispose(bool disposing)
      {
         if (disposing)
         {
            _lock.Dispose();
         }
      }
   }
}
