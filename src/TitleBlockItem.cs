/*
 * One title block attribute: Tag and Key are plain properties set when the item is created, while
 * Value raises PropertyChanged only on an actual change, so a bound editor updates.
 */
namespace SOLRONIX
{
    using System.ComponentModel;

    public class TitleBlockItem : INotifyPropertyChanged
    {
        private string _value;

        public string Tag { get; set; }
        public string Key { get; set; }
        public string Value
        {
            get => _value;
            set
            {
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged(nameof(Value));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
