using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace ModelDownloader.ViewModels
{
    public abstract class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Notify on a specific Property changed.
        /// If the dispatcher would exceute on a different thread switch to that thread or use current one.
        /// </summary>
        /// <param name="dispatcher">The dispatcher of the UI thread.</param>
        /// <param name="propertyName">The name of the property.</param>
        protected void notify(Dispatcher dispatcher, [CallerMemberName] string propertyName = null)
        {
            // Copied to a local so a subscriber leaving after the null check cannot make the call
            // fail.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null) return;
            PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
            if (!dispatcher.CheckAccess())
            {
                // Queued without waiting, so listeners hear of the change only after this method
                // returns.
                dispatcher.BeginInvoke(handler, this, e);
                return;
            }
            handler(this, e);
        }
        /// <summary>
        /// Notify that all Properties got changed.
        /// </summary>
        /// <param name="dispatcher">The dispatcher<see cref="Dispatcher"/></param>
        protected void notifyAll(Dispatcher dispatcher)
        {
            // The cast picks the string overload, since a bare null would match both; a null name
            // tells WPF bindings that every property changed.
            notify(dispatcher, (string)null);
        }
        /// <summary>
        /// Notify with prepared event arguments, switching to the dispatcher's thread if needed.
        /// </summary>
        /// <param name="dispatcher">The dispatcher<see cref="Dispatcher"/></param>
        /// <param name="pcea">The pcea<see cref="PropertyChangedEventArgs"/></param>
        protected void notify(Dispatcher dispatcher, PropertyChangedEventArgs pcea)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null) return;
            if (!dispatcher.CheckAccess())
            {
                // Subscribers added after this call are not reached.
                dispatcher.BeginInvoke(handler, this, pcea);
                return;
            }
            handler(this, pcea);
        }
    }
}
