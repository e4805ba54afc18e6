/*
 * Holds one 16-bit register value with its fixed position. Every set raises PropertyChanged for
 * "Value", even when the value is unchanged, and that event drives listeners such as graph
 * refreshes.
 */
using System.ComponentModel;

namespace WPF_GUI
{
    public class Register : INotifyPropertyChanged
    {
        private ushort _value;
        public byte Position { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public ushort Value
        {
            get { return _value; }
            set
            {
                _value = value; OnPropertyChanged("Value");
            }
        }

        public Register(byte position)
        {
            Position = position;
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
