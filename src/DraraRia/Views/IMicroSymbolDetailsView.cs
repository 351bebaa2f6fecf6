/*
 * View contract for a microcontroller symbol: the symbol list and chosen name, its address and
 * value, a switch for protected-memory writes and an updates toggle.
 */
using DraraRia.Presenters;
using System.Collections.Generic;

namespace DraraRia.Views
{
    public interface IMicroSymbolDetailsView
    {
        #region Properties

        IList<string> SymbolList { get; set; }
        string SelectedSymbolName { get; }
        int Address { set; }
        int Value { get; set; }
        bool AllowWritesToProtectedMemory { get; set; }
        bool UpdatesEnabled { set; }

        #endregion

        #region Presenter

        MicroSymbolDetailsPresenter Presenter { set; }

        #endregion

    }
}
