/*
 * Base for the view controls hosted by a WorkerWindow. A view is given SetInput, then
 * PrepareForWork, and it raises WorkStarting when its work begins and WorkFinished when it ends.
 * GetOutput returns the view's result, and the default members do nothing and return
 * default(TOutput).
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace Frontend
{
    public class WorkerUserControl<TInput, TOutput> : UserControl, IDisposable, INotifyPropertyChanged,
        IWorkInput<TInput>, IWorkOutput<TOutput>, IPrepareForWork, INotifyWorkStarting, INotifyWorkFinished
    {
        public WorkerUserControl()
        {
            // Bindings in each view's XAML resolve against the control's own properties.
            DataContext = this;
            // App.UICultureChanged is static, so the control stays referenced by it until Dispose
            // unsubscribes.
            App.UICultureChanged += App_UICultureChanged;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                App.UICultureChanged -= App_UICultureChanged;
            }
        }

        protected virtual void App_UICultureChanged(object? sender, EventArgs e)
        {
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling member's name when no name is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        #endregion

        public virtual void SetInput(TInput input)
        {
        }

        public virtual TOutput GetOutput()
        {
            return default!;
        }

        public virtual void PrepareForWork()
        {
        }

        public event EventHandler? WorkStarting;
        protected void OnWorkStarting() => WorkStarting?.Invoke(this, EventArgs.Empty);

        public event EventHandler? WorkFinished;
        protected void OnWorkFinished() => WorkFinished?.Invoke(this, EventArgs.Empty);
    }
}
