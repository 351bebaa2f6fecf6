using System;
using System.Collections.Concurrent;

namespace DraraRia.Common
{
    /// <summary>
    /// Lock object for one file, carrying a count of how many holders are using it.
    /// </summary>
    internal class lobj
    {
        public int count = 0;

        public lobj()
        {
        }
    }



    /// <summary>
    /// Serialises access to the same file within this process. Keys are lower-cased, so paths that
    /// differ only in case share one lock.
    /// </summary>
    public class LockManager
    { 
        static ConcurrentDictionary<string, lobj> _locks = new ConcurrentDictionary<string, lobj>();

        static lobj GetLock(string filename)
        {
            lobj myLock = null;

            // The count is changed outside any lock, so two threads can lose an increment and the
            // entry may be removed while it is still in use.
            if (_locks.TryGetValue(filename.ToLower(), out myLock))
            {
                myLock.count = myLock.count + 1;
                return myLock;
            }

            myLock = new lobj();

            // If another thread adds an entry first, TryAdd fails and this caller locks an object
            // that is not in the dictionary.
            _locks.TryAdd(filename.ToLower(), myLock);

            myLock.count = myLock.count + 1;
            return myLock;
        }

        public static void GetLock(string filename, Action action)
        {
            // If the action throws, Unlock is skipped and the count stays raised, so the entry is
            // never removed.
            lock (GetLock(filename))
            {
                action.Invoke();
                Unlock(filename);
            }
        }

        static void Unlock(string filename)
        {
            lobj myLock = null;

            if (_locks.TryGetValue(filename.ToLower(), out myLock))
            {
                myLock.count = myLock.count - 1;
                if (myLock.count == 0)
                    _locks.TryRemove(filename.ToLower(), out myLock);
            }
        }

    }
}
