/*
 * Holds a contact's endpoints for choosing a number to call, either picked from ContactEndpoints
 * or typed manually. SelectedContactEndpoint carries the number in use either way.
 */
using MUC.Framework;

namespace MUC.ViewModel
{
    public class LyncCallNumberViewModel : ViewModelBase
    {
        #region Private Fields

        private string[] _contactEndpoints = new string[0];
        private string _selectedContactEndpoint = string.Empty;
        private string _manuelContactEndpoint = string.Empty;

        #endregion

        public string[] ContactEndpoints
        {
            get { return _contactEndpoints; }
            set
            {
                _contactEndpoints = value;
                OnPropertyChanged("ContactEndpoints");

                // Auto-selects the first endpoint only when nothing is selected yet. For example,
                // setting ["a","b"] with an empty selection selects "a", while an existing
                // selection is kept.
                if( string.IsNullOrEmpty(SelectedContactEndpoint) && value != null && value.Length > 0 )
                    SelectedContactEndpoint = value[0];
            }
        }

        public string SelectedContactEndpoint
        {
            get { return _selectedContactEndpoint; }
            set
            {
                _selectedContactEndpoint = value;
                OnPropertyChanged("SelectedContactEndpoint");

                // Picking from the list clears any manual entry.
                _manuelContactEndpoint = string.Empty;
                OnPropertyChanged("ManuelContactEndpoint");
            }
        }

        public string ManuelContactEndpoint
        {
            get { return _manuelContactEndpoint; }
            set
            {
                _manuelContactEndpoint = value;
                OnPropertyChanged("ManuelContactEndpoint");

                // Writes the backing field directly, so the selection follows the typed text
                // without the setter above erasing the manual entry.
                _selectedContactEndpoint = value;
                OnPropertyChanged("SelectedContactEndpoint");
            }
        }
    }
}
