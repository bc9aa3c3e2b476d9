/*
 * Bindable item for one currency. Code and Name are plain properties, while Index and Rate raise
 * PropertyChanged when they change. A Rate change also raises Sample, so the bound preview text is
 * refreshed.
 */
using System;
using System.ComponentModel;

namespace AltaVo.Views.Tools
{
    public class CurrencyRate : INotifyPropertyChanged
    {
        private double _rate;
        private int _index;

        public string Code { get; set; }
        public string Name { get; set; }

        public int Index
        {
            get { return _index; }
            set { if (_index == value) return; _index = value; Raise("Index"); }
        }

        public double Rate
        {
            get { return _rate; }
            set
            {
                // Changes smaller than 1e-9 are ignored, so tiny floating-point differences raise
                // no notification.
                if (Math.Abs(_rate - value) < 1e-9) return;
                _rate = value; Raise("Rate"); Raise("Sample");
            }
        }

        public string Sample
        {
            // Shows the rate with up to six decimals; a change to Code raises no notification for
            // Sample.
            get { return "1 " + Code + " = " + Rate.ToString("0.######") + " 人民币"; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Raise(string property)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave it null.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(property));
        }
    }
}
