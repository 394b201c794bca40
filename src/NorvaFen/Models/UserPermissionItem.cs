/*
 * A bindable permission toggle: setting IsAllowed raises PropertyChanged only when the value
 * actually changes.
 */
using System.ComponentModel;
namespace NorvaFen.Models
{
    public sealed class UserPermissionItem:INotifyPropertyChanged
    {
        private bool _isAllowed;
        public string Key{get;set;}
        public string Group{get;set;}
        public string Title{get;set;}
        public bool IsAllowed{get=>_isAllowed;set{if(_isAllowed==value)return;_isAllowed=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(IsAllowed)));}}
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
