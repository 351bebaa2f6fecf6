/*
 * Sample model with editable text, a read-only count and change notification.
 */
using System;

namespace DraraRia.Model
{
    public interface ISampleModel
    {
        string ModelText { get; set; }
        int ModelCount { get; }
        event EventHandler ModelPropertyChanged;
    }
}
