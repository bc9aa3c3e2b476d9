/*
 * Tab model whose only notifying property is IsActive, so bound views update only when activation
 * changes. Title, Content and CanClose raise no notification, and CanClose defaults to true.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AltaVo.Models
{
    public class WorkTab : INotifyPropertyChanged
    {
        private bool _isActive;

        public string Title { get; set; }
        public object Content { get; set; }
        public bool CanClose { get; set; } = true;

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive == value) return;
                _isActive = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
