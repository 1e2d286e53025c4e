/*
 * Base implementing INotifyPropertyChanged; RaiseOnPropertyChanged calls subscribers synchronously
 * with this as sender and does nothing when none are attached.
 */
using System.ComponentModel;

namespace DradeRix
{
    public class PropertyChangedEvent : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaiseOnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
    }
}
