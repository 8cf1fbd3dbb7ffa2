/*
 * Reads typed values out of nested Dictionary<string, object> data so that a missing or mistyped
 * entry does not throw. Most readers catch a failure, log the key with Debug.LogError and return a
 * neutral default such as 0, false, string.Empty or an empty collection; UInt and the range
 * readers are the main departures. Collection readers accept either an already typed list or a
 * List<object> and convert each element with Convert. Composite readers build on simpler ones:
 * DictIntInt and DictIntListBool on DictIntObj, GetRect on DictStrObj and Double, and ListString,
 * ListInt and ListDouble on AsList, which can replace a comma-separated string with its split
 * items. The range readers turn a "min,max" string or a single number into a pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityGameEngine.Utilities
{
    public static class SafeRead
    {

        /* Lists */

        /// <summary>
        /// The short form of a list: "1,2,3" is read as three items and a lone value as one.
        /// </summary>
        private static List<object> ShortList(object value)
        {
            // A string is split on every comma and each piece trimmed, so "1, 2,3" becomes the
            // strings "1", "2" and "3". The items stay strings and the typed list readers convert
            // them afterwards. A string with no comma, "" included, yields exactly one item.
            if (value is string)
                return ((string)value).Split(',').Select(item => (object)item.Trim()).ToList();
            // Any non-string value, null included, becomes a one-item list.
            return new List<object> { value };
        }

        /// <summary>
        /// The dictionary to read key from as a list: with skipNullOrEmptyString a null or "" value
        /// reads as an empty list, with shortList a value that is no list reads as its short form.
        /// </summary>
        private static Dictionary<string, object> AsList(Dictionary<string, object> dict, string key, bool shortList, bool skipNullOrEmptyString)
        {
            // A missing key or a value that is already any IList returns the caller's dictionary
            // unchanged; the later branches build a separate one-entry dictionary instead of
            // writing into the caller's.
            if (!dict.ContainsKey(key) || dict[key] is System.Collections.IList)
                return dict;
            // The empty check runs before the short form, so with both flags set "" reads as no
            // items rather than as the single empty item ShortList would give.
            if (skipNullOrEmptyString && (dict[key] == null || dict[key] as string == ""))
                return new Dictionary<string, object> { { key, new List<object>() } };
            // The substitute holds only key, so any later lookup of another key in it, such as
            // ListString's singularKey fallback, finds nothing.
            if (shortList)
                return new Dictionary<string, object> { { key, ShortList(dict[key]) } };
            // With shortList off a plain value passes through, and the calling reader's cast
            // decides how it fails.
            return dict;
        }

        /// <summary>
        /// Tries a List&lt;object&gt; first and, if that cast fails, copies an object[] into a new
        /// list. The first failure is logged before the array is tried, so an array value still
        /// produces one error line, and a missing key logs twice and gives an empty list.
        /// </summary>
        public static List<object> ListObject(this Dictionary<string, object> dict, string key)
        {
            List<object> list = null;
            bool success = false;
            // Try as Generic
            try
            {
                // A null value passes this cast, so null is returned rather than an empty list. A
                // stored list is returned by reference, not copied.
                list = (List<object>)dict[key];
                success = true;
            }
            catch
            {
                list = new List<object>();
                Debug.LogError("Key " + key + " not read");
            }
            // If failed try as array of objects
            if (!success)
            {
                try
                {
                    object[] arr = (object[])dict[key];
                    list.AddRange(arr);
                }
                catch
                {
                    list = new List<object>();
                    Debug.LogError("Key " + key + " not read");
                }
            }
            return list;
        }

        public static List<Dictionary<string, object>> ListDictStrObj(this Dictionary<string, object> dict,
            string key)
        {
            List<object> result = null;
            List<Dictionary<string, object>> list =
                new List<Dictionary<string, object>>();
            // An already typed list is copied into a fresh list, so changing the result does not
            // alter the stored one.
            if (dict.ContainsKey(key) &&
                dict[key] is List<Dictionary<string, object>>)
            {
                list.AddRange((List<Dictionary<string, object>>)(dict[key]));
                return list;
            }

            try
            {
                // Otherwise each element of a List<object> is cast in turn. A non-dictionary
                // element throws and is logged, and the dictionaries added before it are still
                // returned. A missing key or null value ends with an empty list.
                result = (List<object>)dict[key];
                foreach (object o in result)
                {
                    Dictionary<string, object> value =
                        (Dictionary<string, object>)o;
                    list.Add(value);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError(e.ToString());
                Debug.LogError("Key " + key + " not read");
            }
            return list;
        }

        /// <summary>
        /// Only a List&lt;object&gt; value is read, and only its List&lt;object&gt; elements are
        /// kept. Other elements are skipped without a log, and a missing key or any other value
        /// type gives an empty list with no error.
        /// </summary>
        public static List<List<object>> ListListObj(Dictionary<string, object> dict,
            string key)
        {
            try
            {
                List<List<object>> result = new List<List<object>>();
                if (dict.ContainsKey(key) && dict[key] is List<object>)
                {
                    List<object> objs = (List<object>)dict[key];
                    for (int i = 0; i < objs.Count; i++)
                    {
                        object o = objs[i];
                        if (o is List<object>)
                        {
                            List<object> value = (List<object>)o;
                            result.Add(value);
                        }
                    }
                }
                return result;
            }
            catch (System.Exception e)
            {
                Debug.LogError(e.ToString());
                Debug.LogError("Key " + key + " not read");
            }
            return new List<List<object>>();
        }
       
        public static Dictionary<int, List<bool>> DictIntListBool(Dictionary<string, object> dict,
            string key)
        {
            Dictionary<int, List<bool>> result = new Dictionary<int, List<bool>>();
            try
            {
                // DictIntObj maps a list value to index keys 0, 1, ... or parses numeric string
                // keys, so both a list of lists and a map such as {"3": [true]} can be read here.
                Dictionary<int, object> fromData = DictIntObj(dict, key);
                foreach (KeyValuePair<int, object> pair in fromData)
                {
                    // Might be some bool lists
                    if (pair.Value is List<bool>)
                    {
                        // A List<bool> is stored by reference, shared with the source data.
                        result.Add(pair.Key, (List<bool>)pair.Value);
                    }
                    // Actual bool lists or int lists get passed as this
                    // but doesn't like direct cast so we loop and create
                    // new list
                    if (pair.Value is List<object>)
                    {
                        // Convert.ToBoolean accepts bools, numbers (non-zero is true) and the
                        // strings "True" and "False" in any case. A failure stops the loop, and
                        // the entries added before it are kept.
                        result.Add(pair.Key,
                            ((List<object>)pair.Value).Select(Convert.ToBoolean).
                                                    ToList());
                    }
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError(e.ToString());
                Debug.LogError("Key " + key + " not read");
            }
            return result;
        }

        /// <summary>
        /// A missing key or a value of any other type returns an empty list without logging;
        /// withError only silences the log for a failed conversion. A stored List&lt;bool&gt; is
        /// returned by reference.
        /// </summary>
        public static List<bool> ListBool(Dictionary<string, object> dict, string key, bool withError = true)
        {
            try
            {
                if (dict.ContainsKey(key))
                {
                    if (dict[key] is List<bool>)
                    {
                        return (List<bool>)dict[key];
                    }
                    if (dict[key] is List<object>)
                    {
                        return ((List<object>)dict[key]).Select(Convert.ToBoolean).ToList();
                    }
                }
            }
            catch
            {
                if (withError)
                {
                    Debug.LogError("Key " + key + " not read ");
                }
            }
            return new List<bool>();
        }

        /// <summary>
        /// Example with shortList: {"tags": "a, b"} reads as ["a", "b"]. Without shortList a plain
        /// string fails the cast below, and only singularKey can still supply a value.
        /// </summary>
        public static List<string> ListString(this Dictionary<string, object> dict,
            string key, string singularKey = null, bool withError = true, bool shortList = false, bool skipNullOrEmptyString = false)
        {
            dict = AsList(dict, key, shortList, skipNullOrEmptyString);
            List<string> list = null;
            try
            {
                if (dict.ContainsKey(key))
                {
                    // Any other list type, List<string> included, fails this cast and goes to the
                    // catch. A non-string element fails too, while null elements are kept as null.
                    List<object> values = (List<object>)dict[key];
                    list = new List<string>();
                    for (int i = 0; i < values.Count; i++)
                    {
                        list.Add((string)values[i]);
                    }
                }
                else if (singularKey != null && dict.ContainsKey(singularKey))
                {
                    return new List<string> { GetString(dict, singularKey) };
                }
            }
            catch (System.Exception e)
            {
                // The fallback is looked up in the dictionary returned by AsList, which lacks
                // singularKey when AsList built a substitute.
                if (singularKey != null && dict.ContainsKey(singularKey))
                {
                    return new List<string> { GetString(dict, singularKey) };
                }
                list = new List<string>();
                if (withError)
                {
                    Debug.LogError("Key " + key + " not read " + e.ToString());
                }
            }
            // list is still null only when neither key nor singularKey exists; that case returns
            // an empty list without a log.
            if (list == null)
            {
                list = new List<string>();
            }
            return list;
        }

        /// <summary>
        /// Example: with shortList, {"ids": "4, 7"} becomes ["4", "7"] and then [4, 7].
        /// Convert.ToInt32 rounds doubles to the nearest integer with halves going to even, so 2.5
        /// reads as 2.
        /// </summary>
        public static List<int> ListInt(this Dictionary<string, object> dict,
            string key, string singularKey = null, bool withError = true, bool shortList = false, bool skipNullOrEmptyString = false)
        {
            dict = AsList(dict, key, shortList, skipNullOrEmptyString);
            try
            {
                if (dict.ContainsKey(key))
                {
                    if (dict[key] is List<int>)
                    {
                        // A List<int> is returned by reference rather than copied.
                        return (List<int>)dict[key];
                    }
                    // Other IList types that AsList passes through, such as an object[], match
                    // neither branch and give an empty list without a log.
                    if (dict[key] is List<object>)
                    {
                        return ((List<object>)dict[key]).Select(Convert.ToInt32).ToList();
                    }
                }
                else if (singularKey != null && dict.ContainsKey(singularKey))
                {
                    // The singular value goes through Int, which logs its own failures and returns
                    // 0.
                    return new List<int> { Int(dict, singularKey) };
                }
            }
            catch
            {
                if (withError)
                {
                    Debug.LogError("Key " + key + " not read ");
                }
            }
            return new List<int>();
        }

        public static List<double> ListDouble(Dictionary<string, object> dict,
            string key, string singularKey = null, bool withError = true, bool shortList = false, bool skipNullOrEmptyString = false)
        {
            dict = AsList(dict, key, shortList, skipNullOrEmptyString);
            try
            {
                if (dict.ContainsKey(key))
                {
                    if (dict[key] is List<double>)
                    {
                        return (List<double>)dict[key];
                    }
                    if (dict[key] is List<object>)
                    {
                        return ((List<object>)dict[key]).Select(Convert.ToDouble).ToList();
                    }
                }
                else if (singularKey != null && dict.ContainsKey(singularKey))
                {
                    return new List<double> { Double(dict, singularKey) };
                }
            }
            catch
            {
                if (withError)
                {
                    Debug.LogError("Key " + key + " not read ");
                }
            }
            return new List<double>();
        }

        /* Dictionaries */

        public static Dictionary<string, object> DictStrObj<T>(Dictionary<T, object> dict,
            T key)
        {
            Dictionary<string, object> result = null;
            try
            {
                // A nested Dictionary<string, object> is returned by reference, so writes to it
                // change the source. Any other value, null included, gives a new empty dictionary
                // without logging; only a missing key is logged.
                if (dict[key] is Dictionary<string, object>)
                {
                    result = (Dictionary<string, object>)dict[key];
                }
                else
                {
                    result = new Dictionary<string, object>();
                }
            }
            catch
            {
                result = new Dictionary<string, object>();
                Debug.LogError("Key " + key + " not read");
            }
            return result;
        }
        public static Dictionary<string, object> DictStrObj(this Dictionary<string, object> dict,
            string key)
        {
            return DictStrObj<string>(dict, key);
        }
        public static Dictionary<int, object> DictIntObj(this Dictionary<string, object> dict,
            string key)
        {
            return DictIntObj<string>(dict, key);
        }
        /// <summary>
        /// Normalises three shapes to int keys. A List&lt;object&gt; maps each index to its item,
        /// so ["a", "b"] gives {0: "a", 1: "b"}. A Dictionary&lt;int, object&gt; is returned by
        /// reference, and a Dictionary&lt;string, object&gt; has its keys parsed.
        /// </summary>
        public static Dictionary<int, object> DictIntObj<T>(Dictionary<T, object> dict, T key)
        {
            Dictionary<string, object> result = null;
            Dictionary<int, object> result2 = new Dictionary<int, object>();
            try
            {
                if (dict[key] is List<object>)
                {
                    List<object> values = (List<object>)dict[key];
                    for (int i = 0; i < values.Count; i++)
                    {
                        result2[i] = values[i];
                    }
                    return result2;
                }
                else if (dict[key] is Dictionary<int, object>)
                {
                    return (Dictionary<int, object>)dict[key];
                }
                // Any other value type fails this cast and yields an empty result with a log. A
                // null value passes the cast and then fails on Keys, with the same outcome.
                result = (Dictionary<string, object>)dict[key];
                foreach (string s in result.Keys)
                {
                    try
                    {
                        // Keys that int.Parse rejects are dropped silently, so {"1": x, "foo": y}
                        // gives {1: x}. Keys that parse to the same number, such as "1" and "01",
                        // keep the value enumerated last.
                        int intKey = int.Parse(s);
                        result2[intKey] = result[s];
                    }
                    catch { }
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError(e.ToString());
                Debug.LogError("Key " + key.ToString() + " not read");
            }
            return result2;
        }

        /// <summary>
        /// Converts every value of the nested dictionary with Convert.ToInt32. ToDictionary throws
        /// on the first bad value before result is set, so a single unconvertible entry empties the
        /// whole result instead of dropping just that entry.
        /// </summary>
        public static Dictionary<string, int> DictStrInt(this Dictionary<string, object> data,
            string key)
        {
            Dictionary<string, int> result = null;
            try
            {
                Dictionary<string, object> fromData = SafeRead.DictStrObj(data, key);
                result = fromData.ToDictionary(kvp => kvp.Key,
                                               kvp => Convert.ToInt32(kvp.Value));
            }
            catch (System.Exception e)
            {
                Debug.LogError(e.ToString());
                Debug.LogError("Key " + key.ToString() + " not read");
            }
            return result ?? new Dictionary<string, int>();
            
        }

        /// <summary>
        /// Same as DictStrInt but over DictIntObj, so a list value such as [5, 6] reads as {0: 5,
        /// 1: 6}.
        /// </summary>
        public static Dictionary<int, int> DictIntInt(Dictionary<string, object> data,
            string key)
        {
            Dictionary<int, int> result = null;
            try
            {
                Dictionary<int, object> fromData = SafeRead.DictIntObj(data, key);
                result = fromData.ToDictionary(kvp => kvp.Key,
                                               kvp => Convert.ToInt32(kvp.Value));
            }
            catch (System.Exception e)
            {
                Debug.LogError(e.ToString());
                Debug.LogError("Key " + key.ToString() + " not read");
            }
            return result ?? new Dictionary<int, int>();

        }

        public static Dictionary<int, double> DictIntDouble(Dictionary<string, object> data,
            string key)
        {
            Dictionary<int, double> result = null;
            try
            {
                Dictionary<int, object> fromData = SafeRead.DictIntObj(data, key);
                result = fromData.ToDictionary(kvp => kvp.Key,
                                               kvp => Convert.ToDouble(kvp.Value));
            }
            catch (System.Exception e)
            {
                Debug.LogError(e.ToString());
                Debug.LogError("Key " + key.ToString() + " not read");
            }
            return result ?? new Dictionary<int, double>();

        }

        /// <summary>
        /// Every key must parse as an int. Unlike in DictIntObj, one non-numeric key makes
        /// int.Parse throw, and the whole result comes back empty. Values that are not dictionaries
        /// become empty dictionaries through DictStrObj.
        /// </summary>
        public static Dictionary<int, Dictionary<string, object>> DictIntDictStrObj(Dictionary<string, object> data,
            string key)
        {
            Dictionary<int, Dictionary<string, object>> result = null;
            try
            {
                Dictionary<string, object> dictIntObj = SafeRead.DictStrObj(data, key);
                result = dictIntObj.ToDictionary(kvp => int.Parse(kvp.Key),
                                                 kvp => SafeRead.DictStrObj(dictIntObj, kvp.Key));
            }
            catch (System.Exception e)
            {
                Debug.LogError(e.ToString());
                Debug.LogError("Key " + key.ToString() + " not read");
            }
            return result ?? new Dictionary<int, Dictionary<string, object>>();

        }

        /// <summary>
        /// A value that is not a Dictionary&lt;string, object&gt; becomes an empty dictionary with
        /// no log. Nested dictionaries are shared by reference with the source.
        /// </summary>
        public static Dictionary<string, Dictionary<string, object>> DictStrDictStrObj(Dictionary<string, object> data,
            string key)
        {
            Dictionary<string, Dictionary<string, object>> result = null;
            try
            {
                Dictionary<string, object> dictIntObj = SafeRead.DictStrObj(data, key);
                result = dictIntObj.ToDictionary(kvp => kvp.Key,
                                                 kvp => SafeRead.DictStrObj(dictIntObj, kvp.Key));
            }
            catch (System.Exception e)
            {
                Debug.LogError(e.ToString());
                Debug.LogError("Key " + key.ToString() + " not read");
            }
            return result ?? new Dictionary<string, Dictionary<string, object>>();

        }

        /* Primatives */

        public static int Int(this Dictionary<string, object> dict, string key)
        {
            return Int<string>(dict, key);
        }

        public static uint UInt(Dictionary<string, object> dict, string key)
        {
            return UInt<string>(dict, key);
        }

        /// <summary>
        /// A missing key gives 0 with no log. A null value converts to 0 without error, and a
        /// failed conversion logs and gives 0. Doubles are rounded with halves going to even, so
        /// 3.5 reads as 4.
        /// </summary>
        public static int Int<T>(Dictionary<T, object> dict, T key)
        {
            if (dict.ContainsKey(key))
            {
                try
                {
                    return Convert.ToInt32(dict[key]);
                }
                catch (System.Exception)
                {
                    Debug.LogError("Key " + key + " not read");
                }
            }
            return 0;
        }
        /// <summary>
        /// Unlike Int, a missing key is logged, and a failed conversion is not caught: a negative
        /// or non-numeric value throws to the caller.
        /// </summary>
        public static uint UInt<T>(Dictionary<T, object> dict, T key)
        {
            if (dict.ContainsKey(key))
            {
                return Convert.ToUInt32(dict[key]);
            }
            Debug.LogError("Key " + key + " not read");
            return 0;
        }

        /// <summary>
        /// Any failure, a missing key included, logs and gives 0. A null value converts to 0
        /// without a log.
        /// </summary>
        public static double Double(this Dictionary<string, object> dict, string key)
        {
            double result = 0d;
            try
            {
                result = GetDouble(dict[key]);
            }
            catch
            {
                result = 0d;
                Debug.LogError("Key " + key + " not read");
            }
            return result;
        }

        public static long Long(Dictionary<string, object> dict, string key)
        {
            long result = 0L;
            try
            {
                // Same pattern as Double but with Convert.ToInt64, which rounds doubles with
                // halves going to even.
                result = Convert.ToInt64(dict[key]);
            }
            catch
            {
                result = 0L;
                Debug.LogError("Key " + key + " not read");
            }
            return result;
        }

        public static bool Bool(this Dictionary<string, object> dict, string key)
        {
            bool result = false;
            try
            {
                // Only a boxed bool unboxes here. A string "true" or a number 1 fails the cast and
                // reads as false with a log, unlike in ListBool, which converts.
                result = (bool)dict[key];
            }
            catch
            {
                result = false;
                Debug.LogError("Key " + key + " not read");
            }
            return result;
        }

        /* Misc */
        public static bool IsType<T>(Dictionary<string, object> dict, string key)
        {
            try
            {
                // A missing key is caught and reads as false, and so does a null value, since null
                // never matches T.
                return dict[key] is T;
            }
            catch
            {
                return false;
            }
        }

        public static double GetDouble(this object o)
        {
            return Convert.ToDouble(o);
        }

        public static string GetString(this Dictionary<string, object> dict,
            string key)
        {
            string result = string.Empty;
            try
            {
                // Only a string value is returned. A number or other type fails the cast, logs and
                // gives string.Empty, while a null value passes the cast and comes back as null.
                result = (string)dict[key];
            }
            catch
            {
                result = string.Empty;
                Debug.LogError("Key " + key + " not read");
            }
            return result;
        }

        /// <summary>
        /// Any of x, y, width and height that is absent defaults to 0, and a missing or
        /// non-dictionary entry gives an all-zero Rect; {"x": 10, "width": 5} gives Rect(10, 0, 5,
        /// 0). Values are read as double and narrowed to float.
        /// </summary>
        public static Rect GetRect(Dictionary<string, object> dict,
            string key)
        {
            Dictionary<string, object> rectDict = new Dictionary<string, object>();
            if (dict.ContainsKey(key))
            {
                rectDict = DictStrObj(dict, key);
            }

            float x = rectDict.ContainsKey("x")
                ? (float)Double(rectDict, "x")
                : 0f;

            float y = rectDict.ContainsKey("y")
                ? (float)Double(rectDict, "y")
                : 0f;

            float width = rectDict.ContainsKey("width")
                ? (float)Double(rectDict, "width")
                : 0f;

            float height = rectDict.ContainsKey("height")
                ? (float)Double(rectDict, "height")
                : 0f;

            Rect theRect = new Rect(
                x,
                y,
                width,
                height);
            return theRect;
        }

        /* Ranges */

        // NoTag is when key has no _min or _max appended
        // Instead value for the key is in format "min,max"
        // Ex: "damage":"10,20"
        public static Pair<int, int> IntRangeNoTag(Dictionary<string, object> dict,
            string name, int defaultValue = 0)
        {
            // The string must split into exactly two parts, and int.Parse allows spaces around
            // each, so "10, 20" gives (10, 20). A one-part string such as "10" or any parse
            // failure falls through to (defaultValue, defaultValue), and no failure here is
            // logged.
            try
            {
                if (dict.ContainsKey(name) && dict[name] is string)
                {
                    string[] arr = ((string)dict[name]).Split(',');
                    if (arr.Length == 2)
                    {
                        return new Pair<int, int>(int.Parse(arr[0]), int.Parse(arr[1]));
                    }
                }
                else if (dict.ContainsKey(name))
                {
                    // A non-string value reads through Int, so a bad value gives (0, 0) with a log
                    // rather than the default pair.
                    int single = Int(dict, name);  // Simple key, will be same for all returned values
                    return new Pair<int, int>(single, single);
                }
            }
            catch
            {

            }
            return new Pair<int, int>(defaultValue, defaultValue);
        }

        /// <summary>
        /// Both parts are parsed with the invariant culture, so "1.5,2.5" gives (1.5, 2.5) whatever
        /// the current culture. As in IntRangeNoTag, a one-part string gives the default pair, and
        /// a non-string value reads through Double, giving (0, 0) when that fails.
        /// </summary>
        public static Pair<double, double> DoubleRangeNoTag(Dictionary<string, object> dict,
            string name, double defaultValue = 0d)
        {
            try
            {
                if (dict.ContainsKey(name) && dict[name] is string)
                {
                    string[] arr = ((string)dict[name]).Split(',');
                    if (arr.Length == 2)
                    {
                        return new Pair<double, double>(double.Parse(arr[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(arr[1], System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                else if (dict.ContainsKey(name))
                {
                    double single = Double(dict, name);  // Simple key, will be same for all returned values
                    return new Pair<double, double>(single, single);
                }
            }
            catch
            {

            }
            return new Pair<double, double>(defaultValue, defaultValue);
        }

        /// <summary>
        /// Looks for prefix + "_range" first: with prefix "speed", {"speed_range": "1,3"} gives (1,
        /// 3) and {"speed": 2} gives (2, 2). A malformed "_range" string gives the default without
        /// trying the plain key, which is read only when "_range" is absent or not a string.
        /// </summary>
        public static Pair<double, double> DoubleRange(Dictionary<string, object> dict,
            string prefix, double defaultValue = 0d)
        {
            try
            {
                if (dict.ContainsKey(prefix + "_range") && dict[prefix + "_range"] is string)
                {
                    string[] arr = ((string)dict[prefix + "_range"]).Split(',');
                    if (arr.Length == 2)
                    {
                        return new Pair<double, double>(double.Parse(arr[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(arr[1], System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                else if (dict.ContainsKey(prefix))
                {
                    double single = Double(dict, prefix);  // Simple key, will be same for all returned values
                    return new Pair<double, double>(single, single);
                }
            }
            catch
            {

            }
            return new Pair<double, double>(defaultValue, defaultValue);
        }

        // For range with two reference points, once this they are the same reference
        public static RefPair<double, double> DoubleRangeRef(this Dictionary<string, object> dict,
                                                            string prefix)
        {
            // Reads the same two keys as DoubleRange but has no default: when neither key yields a
            // value, or parsing fails, null is returned.
            try
            {
                if (dict.ContainsKey(prefix + "_range") && dict[prefix + "_range"] is string)
                {
                    string[] arr = ((string)dict[prefix + "_range"]).Split(',');
                    if (arr.Length == 2)
                    {
                        return new RefPair<double, double>(double.Parse(arr[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(arr[1], System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                else if (dict.ContainsKey(prefix))
                {
                    double single = Double(dict, prefix);  // Simple key, will be same for all returned values
                    return new RefPair<double, double>(single, single);
                }
            }
            catch
            {

            }
            return null;
        }
    }
}
