/*
 * Serialises work on a file name across the threads of one process. Each name is lower-cased, so
 * names differing only in case share an entry, and maps to a FileLock whose count holds how many
 * callers hold or wait for it. GetLock(filename, action) raises the count and locks that object
 * for the action, and Unlock lowers the count and drops the entry at zero, so the dictionary keeps
 * only names in use.
 */
using System;
using System.Collections.Concurrent;

namespace DraraRia.Common
{
    internal class FileLock
    {
        /// <summary>
        /// Changed only while _locks is locked.
        /// </summary>
        public int count = 0;

        public FileLock()
        {
        }
    }



    public class LockManager
    { 
        static ConcurrentDictionary<string, FileLock> _locks = new ConcurrentDictionary<string, FileLock>();

        static FileLock GetLock(string filename)
        {
            FileLock myLock = null;

            // The lookup, the add and the count change are one step under _locks, as is Unlock,
            // so every caller gets the entry in the dictionary and it is removed only when unused.
            lock (_locks)
            {
                if (_locks.TryGetValue(filename.ToLower(), out myLock))
                {
                    myLock.count = myLock.count + 1;
                    return myLock;
                }

                myLock = new FileLock();

                _locks.TryAdd(filename.ToLower(), myLock);

                myLock.count = myLock.count + 1;
                return myLock;
            }
        }

        public static void GetLock(string filename, Action action)
        {
            // The count is raised before waiting on the monitor, so the entry cannot be removed
            // while this caller waits, and a later caller gets the same object.
            lock (GetLock(filename))
            {
                try
                {
                    action.Invoke();
                }
                finally
                {
                    // Runs even when the action throws; the exception still reaches the caller
                    // after the count is lowered.
                    Unlock(filename);
                }
            }
        }

        static void Unlock(string filename)
        {
            FileLock myLock = null;

            lock (_locks)
            {
                if (_locks.TryGetValue(filename.ToLower(), out myLock))
                {
                    myLock.count = myLock.count - 1;
                    if (myLock.count == 0)
                        _locks.TryRemove(filename.ToLower(), out myLock);
                }
            }
        }

    }
}
