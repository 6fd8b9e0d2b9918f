// Stand-in for the host application's typed relay command (Zenlelio.Micro): a relay command whose
// action and condition take a parameter of the type.
using System;

namespace Zenlelio.Micro
{
    public partial class RelayCommand<T> : RelayCommand
    {
        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
            : base(parameter => execute((T)parameter), canExecute == null ? (Func<object, bool>)null : parameter => canExecute((T)parameter))
        {
        }
    }
}
