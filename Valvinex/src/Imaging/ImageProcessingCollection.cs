namespace Valvinex.Imaging {
	using System.Collections;

	/// <summary>
	/// Collection of image processors to be implemented
	/// </summary>
    public class ImageProcessingCollection : ArrayList {
		public string Name;

		public ImageProcessingCollection(string name) {
			this.Name = name;
		}

		/// <summary>
		/// Returning the name makes list controls display the collection by its name.
		/// </summary>
		public override string ToString() {
			return Name;
		}

    }
}
