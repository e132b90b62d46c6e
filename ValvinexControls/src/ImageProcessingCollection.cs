namespace Valvinex.Controls
{
    /// <summary>
    /// An ArrayList of ImageProcessing functions, as well as a name.
    /// </summary>
    public class ImageProcessingCollection : System.Collections.ArrayList 
    {
        /// <summary>
        /// The name of the collection.
        /// </summary>
        public string	Name;
        /// <summary>
        /// An ArrayList that carries a name. ToString returns the name, so list controls display
        /// it.
        /// </summary>
        public ImageProcessingCollection( string name ) 
        {
            this.Name = name;
        }
        public override string ToString() 
        {
            return Name;
        }
    }
}
