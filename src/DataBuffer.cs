/*
 * Keeps one process-wide table of objects by string key, reached through the single Instance, and
 * takes a lock on that table for every read, write and removal.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace BelleRia
{
    /// <summary>
    /// 线程安全的Hashtable类，因为每次查找时需要锁定，所以在大量查找时效率比较低，要注意使用
    /// </summary>
    public class DataBuffer
    {
        public static readonly DataBuffer Instance = new DataBuffer();

        private static Hashtable ht = new Hashtable();

        private DataBuffer() { }

        public void SetData(string Key, object Object)
        {
            lock (ht)
            {
                ht[Key] = Object;
            }
        }

        public object GetData(string Key)
        {
            lock (ht)
            {
                // Returns null both for a missing key and for a key stored with a null value.
                if (ht.ContainsKey(Key))
                {
                    return ht[Key];
                }
            }

            return null;
        }

        public void Remove(string Key)
        {
            lock (ht)
            {
                ht.Remove(Key);
            }
        }

        public void RemoveAll()
        {
            lock (ht)
            {
                ht.Clear();
            }
        }

        public void RemoveLike(string KeyWord)
        {
            // Matching keys are copied out first because a Hashtable cannot be changed while it is
            // being enumerated; each is then removed under its own lock.
            ArrayList KeyList = new ArrayList();
            lock (ht)
            {
                foreach (DictionaryEntry ide in ht)
                {
                    // Substring test, e.g. KeyWord "user" matches "user_1" and "olduser".
                    if (ide.Key.ToString().IndexOf(KeyWord) != -1)
                    {
                        KeyList.Add(ide.Key.ToString());
                    }
                }
            }

            foreach (string key in KeyList)
            {
                Remove(key);
            }
        }
    }
}
