using Newtonsoft.Json;
namespace DraraRia
{
    /// <summary>
    /// Class NavigationList.  An alternate to List{T} with extensions for navigation.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class NavigationList<T> : System.Collections.Generic.List<T>
    {
        /// <summary>
        /// The current index
        /// </summary>
        int _currentIndex;
        /// <summary>
        /// Gets or sets the current index.
        /// </summary>
        /// <value>The current index.</value>
        public int CurrentIndex {
            get 
            { 
                // Clamping writes back to the field, so a value set out of range is pulled into
                // 0..Count-1 here. On an empty list it ends at 0, and the indexer then throws.
                if (_currentIndex > Count-1) _currentIndex = Count-1;
                if (_currentIndex < 0) _currentIndex = 0;
                return _currentIndex;
            }
            set { _currentIndex = value; }
        }
        /// <summary>
        /// Gets the move next.
        /// </summary>
        /// <value>The move next.</value>
        public T MoveNext
        {
            get
            {
                // Past the end the clamp keeps the last item. With 3 items at index 2, this
                // returns index 2 again and does not wrap.
                _currentIndex++;
                return this[CurrentIndex];
            }
        }
        /// <summary>
        /// Gets the move previous.
        /// </summary>
        /// <value>The move previous.</value>
        public T MovePrevious
        {
            get
            {
                // Before the start the clamp holds at index 0.
                _currentIndex--;
                return this[CurrentIndex];
            }
        }
        /// <summary>
        /// Gets the current.
        /// </summary>
        /// <value>The current.</value>
        public T Current
        {
            get { return this[CurrentIndex]; }
        }
        /// <summary>
        /// Gets the first.
        /// </summary>
        /// <value>The first.</value>
        public T First
        {
            get 
            {
                _currentIndex = 0;
                return this[CurrentIndex]; 
            }
        }
        /// <summary>
        /// Gets the last.
        /// </summary>
        /// <value>The last.</value>
        public T Last
        {
            get 
            {
                _currentIndex = this.Count - 1;
                return this[CurrentIndex]; 
            }
        }
    }
}
