using System;
using System.Windows;

namespace Docker.WPF
{
    /// <summary>
    /// One editable row of a list; a change of its value is handed to the list's owner.
    /// </summary>
    public class EditableString : BindableBase
    {
        private readonly Action<EditableString> _onChange;
        private string _value;
        private bool _isAlternate;
        private Visibility _showBluePrint = Visibility.Collapsed;

        public EditableString(Action<EditableString> onChange)
        {
            _onChange = onChange;
        }

        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                OnPropertyChanged();
                _onChange(this);
            }
        }

        public bool IsAlternate
        {
            get { return _isAlternate; }
            set
            {
                _isAlternate = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Shows the placeholder text of an empty row.
        /// </summary>
        public Visibility ShowBluePrint
        {
            get { return _showBluePrint; }
            set
            {
                _showBluePrint = value;
                OnPropertyChanged();
            }
        }
    }
}
