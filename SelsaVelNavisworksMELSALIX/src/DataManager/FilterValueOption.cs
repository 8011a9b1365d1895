/*
 * Represents one distinct value in a filter list, with a bindable checked state.
 */
using System.ComponentModel;
namespace SelsaVel.Navisworks.MELSALIX.DataManager
{
    internal sealed class FilterValueOption : INotifyPropertyChanged
    {
        internal string Value;
        private bool selected;

        /// <summary>
        /// Null and empty values both display as "(Vacías)".
        /// </summary>
        public string Display { get { return string.IsNullOrEmpty(Value) ? "(Vacías)" : Value; } }
        /// <summary>
        /// Raises PropertyChanged only when the value actually changes, so setting the same value
        /// again notifies no one.
        /// </summary>
        public bool Selected { get { return selected; } set { if (selected == value) return; selected = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Selected")); } }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
