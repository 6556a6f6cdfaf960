using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zalrevel.NeoBeat.Forms
{
    /// <summary>
    /// Base for view models that Forms bindings observe.
    /// </summary>
    public class FormsNotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
