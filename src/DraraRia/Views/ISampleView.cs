/*
 * View contract with editable text, a Show call and a presenter setter.
 */
using DraraRia.Presenters;

namespace DraraRia.Views
{
    public interface ISampleView
    {
        string ViewText { get; set; }

        void Show();
        SamplePresenter samplePresenter { set; }

    }
}
