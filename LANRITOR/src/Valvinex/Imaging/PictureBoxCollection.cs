using System;
using System.Collections;
using System.Windows.Forms;

namespace Valvinex.Imaging
{
	/// <summary>
	/// The picture boxes of the stored image tabs, by tab name.
	/// </summary>
	public class PictureBoxCollection : System.Collections.DictionaryBase
	{
		public PictureBox this[string key]
		{
			get
			{
				return (PictureBox)Dictionary[key];
			}
		}

		/// <summary>
		/// A name that is already stored keeps its first picture box, as in ValvinexImageCollection.
		/// </summary>
		public void Add(string key, PictureBox value)
		{
			if (!Dictionary.Contains(key))
				Dictionary.Add(key, value);
		}

		public bool Contains(string key)
		{
			return Dictionary.Contains(key);
		}

		public void Remove(string key)
		{
			Dictionary.Remove(key);
		}
	}
}
