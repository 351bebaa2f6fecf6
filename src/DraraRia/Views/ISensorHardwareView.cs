/*
 * View contract that lists found sensor hardware and reports the chosen device's port string and
 * description.
 */
using DraraRia.Presenters;

namespace DraraRia.Views
{
    public interface ISensorHardwareView
    {
        void SetSensors(SensorHardware sh);

        string SelectedPortString { get; }
        string SelectedDescription { get; }
        SensorHardwarePresenter Presenter { set; }
    }
}
