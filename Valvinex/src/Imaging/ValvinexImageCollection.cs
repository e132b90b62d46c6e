/*
 * Keeps ValvinexImage objects under string keys on top of DictionaryBase. Its hooks reject any key
 * that is not exactly a string and any value that is not exactly a ValvinexImage. Add ignores
 * every exception, so a duplicate key or a rejected type leaves the collection unchanged without
 * notice.
 */
using System;
using System.Collections;

namespace Valvinex.Imaging
{
	/// <summary>
	/// Summary description for ValvinexImageCollection.
	/// </summary>
	public class ValvinexImageCollection : System.Collections.DictionaryBase
	{
		public ValvinexImageCollection()
		{

		}

		public ValvinexImage this[string key]
		{
			get
			{
				// A key that is not present yields null, since the underlying Hashtable returns
				// null for it.
				return(ValvinexImage)Dictionary[key];
			}
			set
			{
				// Replaces the value under the key or adds it, after the checks in OnValidate and
				// OnSet.
				Dictionary[key]=value;
			}
		}

		public ICollection Keys
		{
			get
			{
				return Dictionary.Keys;
			}
		}

		public ICollection Values
		{
			get
			{
				return Dictionary.Values;
			}
		}

		public void Add(string key, ValvinexImage value)
		{
            
            try
            {
                Dictionary.Add(key, value);
            }
            catch
            {
                //Do nothing
            }
		}

		public bool Contains(string key)
		{
			return Dictionary.Contains(key);
		}

		public void Remove(string key)
		{
			Dictionary.Remove(key);
		}


		protected override void OnInsert(Object key,Object value)
		{
			// Exact type comparison, so subclasses of ValvinexImage are rejected along with other
			// types; a null value throws NullReferenceException here rather than
			// ArgumentException.
			if(key.GetType() != System.Type.GetType("System.String"))
				throw new ArgumentException("key must be of type String.","key");
			else if(value.GetType() != System.Type.GetType("Valvinex.Imaging.ValvinexImage"))
				throw new ArgumentException("value must be of type ValvinexImage.","value");
		}

		/// <summary>
		/// Only the key is checked here; the value being removed is not inspected.
		/// </summary>
		protected override void OnRemove(Object key,Object value)
		{
			if(key.GetType() != System.Type.GetType("System.String"))
				throw new ArgumentException("key must be of type String.","key");
		}

		protected override	void OnSet(Object key, Object oldValue, Object newValue)
		{
			if(key.GetType() != System.Type.GetType("System.String"))
				throw new ArgumentException("key must be of type String.","key");
			else if(newValue.GetType() != System.Type.GetType("Valvinex.Imaging.ValvinexImage"))
				throw new ArgumentException("newValue must be of type ValvinexImage.","newValue");
		}

		/// <summary>
		/// DictionaryBase runs this ahead of the insert, set and remove hooks, so removing an
		/// existing entry repeats the value type check.
		/// </summary>
		protected override void OnValidate(Object key,Object value)
		{
			if(key.GetType() != System.Type.GetType("System.String"))
				throw new ArgumentException("key must be of type String.","key");     
			else if(value.GetType() != System.Type.GetType("Valvinex.Imaging.ValvinexImage"))
				throw new ArgumentException("value must be of type ValvinexImage.","value");
		}
	}
}
