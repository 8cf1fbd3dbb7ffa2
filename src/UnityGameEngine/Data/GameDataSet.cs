/*
 * Merges lists of record dictionaries into DataDef collections, matching records to existing defs
 * by ID or by a named key field. Matched defs are updated in place through ReadData rather than
 * replaced, so references held elsewhere stay current; unmatched records become new instances of
 * T. ReadData is an empty virtual hook for subclasses that unpack a full definitions dictionary.
 */
using System;
using System.Collections.Generic;

namespace UnityGameEngine.Data
{
    public class GameDataSet
    {
        public GameDataSet()
        {

        }

        /// <summary>
        /// Work grows as records times list length, since AddOrUpdateRecordList matches each record
        /// with a linear scan.
        /// </summary>
        public void AddRecordSet<T>(List<Dictionary<string, object>> records, List<T> defs) where T : DataDef, new()
        {
            for (int i = 0; i < records.Count; ++i)
            {
                AddOrUpdateRecordList<T>(records[i], defs);
            }
        }

        public void AddRecordSet<T>(List<Dictionary<string, object>> records, List<T> defs, Dictionary<int, T> defsByID) where T : DataDef, new()
        {
            for (int i = 0; i < records.Count; ++i)
            {
                T currentDef = AddOrUpdateRecordList<T>(records[i], defs);
                // When the ID is already in the dictionary, ReadData runs again on the
                // dictionary's object; if that is the same object as the list entry, the record is
                // read into it twice.
                if (defsByID.ContainsKey(currentDef.ID))
                {
                    defsByID[currentDef.ID].ReadData(records[i]);
                    continue;
                }
                else
                    defsByID[currentDef.ID] = currentDef;
            }
        }

        /// <summary>
        /// VERY VERY IMPORTANT FUNCTION
        /// In place of reading in JSON defs repeatedly, this function handles 
        /// how the data is put from dictionaries into objects
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="records"></param>
        /// <param name="defs"></param>
        public void AddRecordSet<T, TKey>(List<Dictionary<string, object>> records, string keyName, Dictionary<TKey, T> defsByKey) where T : DataDef, new()
        {
            for (int i = 0; i < records.Count; ++i)
            {
                // Records without keyName are skipped. Convert.ChangeType coerces the raw value to
                // TKey, so a number stored as long becomes an int key when TKey is int, and an
                // unconvertible value throws.
                if (records[i].ContainsKey(keyName))
                {
                    TKey key = (TKey)Convert.ChangeType(records[i][keyName], typeof(TKey));
                    if (defsByKey.ContainsKey(key))
                    {
                        defsByKey[key].ReadData(records[i]);
                    }
                    else
                    {
                        T result = new T();
                        result.ReadData(records[i]);
                        defsByKey[key] = result;
                    }
                }
                else
                {
                    continue;
                }
            }
        }

        public void AddRecordSet<T, TKey>(List<Dictionary<string, object>> records, List<T> defs, string keyName, Dictionary<TKey, T> defsByKey) where T : DataDef, new()
        {
            for (int i = 0; i < records.Count; ++i)
            {
                if (records[i].ContainsKey(keyName))
                {
                    TKey key = (TKey)Convert.ChangeType(records[i][keyName], typeof(TKey));
                    // The record also passes through the ID-matched list; when the key is already
                    // present, the dictionary keeps its existing object.
                    T newDef = AddOrUpdateRecordList<T>(records[i], defs);

                    if (defsByKey.ContainsKey(key))
                        defsByKey[key].ReadData(records[i]);
                    else
                        defsByKey[key] = newDef;


                }
                else
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// Builds a throwaway T only to learn the record's ID. If a def with that ID exists, it is
        /// re-read and returned; otherwise the new one is appended. For example, with IDs 1 and 2
        /// in defs, a record with ID 2 updates defs[1], while ID 3 is added at the end.
        /// </summary>
        public T AddOrUpdateRecordList<T>(Dictionary<string, object> data, List<T> defs) where T : DataDef, new()
        {
            T newDef = new T();
            newDef.ReadData(data);
            for (int i = 0; i < defs.Count; ++i)
            {
                if (defs[i].ID == newDef.ID)
                {
                    defs[i].ReadData(data);
                    return defs[i];
                }
            }
            defs.Add(newDef);
            return newDef;
        }

        public virtual void ReadData(Dictionary<string, object> details)
        {

        }
    }
}
