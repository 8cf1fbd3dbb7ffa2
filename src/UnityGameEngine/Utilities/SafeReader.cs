/*
 * Binds one Dictionary<string, object> to the static SafeRead helper. Each method calls the
 * SafeRead method of the same name with its own arguments and returns that result unchanged. Every
 * method except GetDouble also passes the stored dictionary, so callers reading many keys name the
 * dictionary only once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace UnityGameEngine.Utilities
{
	public class SafeReader {
		Dictionary<string,object> dict;

		public SafeReader(Dictionary<string,object> dict) {
			// The reference is kept, not copied, so later changes to the dictionary show up in
			// reads.
			this.dict = dict;
		}

		public List<object> ListObject(string key)
		{
			return SafeRead.ListObject(dict, key);
		}

		public List<Dictionary<string,object>> ListDictStrObj(string key)
		{
			return SafeRead.ListDictStrObj(dict, key);
		}

		public List<bool> ListBool(string key, bool withError = true)
		{
			return SafeRead.ListBool(dict, key, withError);
		}

		public List<string> ListString(string key, string singularKey = null, bool withError = true)
		{
			return SafeRead.ListString(dict, key, singularKey, withError);
		}

		public List<int> ListInt(string key, string singularKey = null, bool withError = true)
		{
			return SafeRead.ListInt(dict, key, singularKey, withError);
		}

		public List<double> ListDouble(string key, string singularKey = null, bool withError = true)
		{
			return SafeRead.ListDouble(dict, key, singularKey, withError);
		}

		public Dictionary<string, object> DictStrObj(string key)
		{
			return SafeRead.DictStrObj(dict, key);
		}

		public Dictionary<int, object> DictIntObj(string key)
		{
			return SafeRead.DictIntObj(dict, key);
		}

		public int Int(string key)
		{
			return SafeRead.Int(dict, key);
		}

		public uint UInt(string key)
		{
			return SafeRead.UInt(dict, key);
		}

		public double Double(string key)
		{
			return SafeRead.Double(dict, key);
		}

		public long Long(string key)
		{
			return SafeRead.Long(dict, key);
		}

		public bool Bool(string key)
		{
			return SafeRead.Bool(dict, key);
		}

		/// <summary>
		/// Works on the object it is given, not on the stored dictionary.
		/// </summary>
		public double GetDouble(object o)
		{
			return SafeRead.GetDouble(o);
		}

		public string GetString(string key)
		{
			return SafeRead.GetString(dict, key);
		}

		public bool IsType<T>(string key)
		{
			return SafeRead.IsType<T>(dict, key);
		}
	}
}
