/*
 * View contract that shows and returns text and takes its presenter.
 */
using DraraRia.Presenters;

namespace DraraRia.Views
{
	public interface IFirmwareView
	{

		void SetViewText(string text);
		string GetViewText();
		FirmwarePresenter Presenter { set; }
	}
}
