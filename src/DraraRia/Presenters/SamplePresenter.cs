/*
 * Connects a sample view to a SampleModel: a button click sets the model text, and the model's
 * change event makes the presenter copy that text into the view and show it.
 */
using System;
using System.Windows.Forms;
using Slf;
using DraraRia.Views;
using DraraRia.Model;
using DraraRia.Common;

namespace DraraRia.Presenters
{
    public class SamplePresenter
    {
        private readonly ISampleView _view;
        readonly SampleModel model;

        public SamplePresenter(ISampleView view, SampleModel model)
        {
            _view = view;
            this.model = model;

            view.samplePresenter = this;   //  Set the presenter inside the view.

            model.ModelPropertyChanged += model_ModelTextChanged;
        }

        public string Text
        {
            get
            {
                return _view.ViewText;
            }

            set
            {
                _view.ViewText = value;
            }
        }

        public void OnButtonClick()
        {
            log.Info(Helpers.GetTraceMessage(" ", "OnButtonClick"));

            // ModelCount is read while the text is built, so each click raises it; the first click
            // gives "Button clicked 1 times." The setter then raises ModelPropertyChanged, which
            // runs model_ModelTextChanged before this method returns.
            model.ModelText = "Button clicked " + model.ModelCount + " times.";
        }

        private void model_ModelTextChanged(object sender, EventArgs e)
        {
            // The message box blocks until it is dismissed, before the view is updated.
            MessageBox.Show("Event from model received");

            _view.ViewText = model.ModelText;
            _view.Show();
        }


        private static readonly ILogger log = LoggerService.GetLogger();
    }
}
