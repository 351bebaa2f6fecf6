/*
 * Holds a text and a counter for a sample view, and raises ModelPropertyChanged each time the text
 * is set.
 */
using System;

namespace DraraRia.Model
{
    public class SampleModel : ISampleModel
    {
        string text;
        int count;

        /// <summary>
        /// The empty delegate lets the setter raise the event when no subscribers are attached.
        /// </summary>
        public event EventHandler ModelPropertyChanged = delegate { };
    
        public string ModelText
        {
            get
            {
                // The first read with no text set stores the current time as the text.
                return text ?? (text = DateTime.Now.ToString());
            }

            set {
                text = value;
                ModelPropertyChanged(this, EventArgs.Empty);
            }
        }

        public int ModelCount
        {
            // Every read increments first, so the first read returns 1.
            get { return ++count; }
        }


    }

}
