/*
 * Base for windows that take an input, run a task through hosted WorkerUserControl views and
 * produce an output. ShowAndWait lets a non-UI thread open such a window on the application
 * dispatcher, block until it closes and receive its GetOutput. SetView builds a view, feeds it
 * input, prepares it and stores it in a named property. It also forwards the view's WorkStarting
 * and WorkFinished events to overridable handlers.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Frontend
{
    public class WorkerWindow<TInput, TOutput> : Window, IDisposable, INotifyPropertyChanged,
        IWorkInput<TInput>, IWorkOutput<TOutput>, IPrepareForWork
    {
        public WorkerWindow()
        {
            DataContext = this;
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

        protected void SetView<TView, TViewInput, TViewOutput>(string propName, TViewInput viewInput = default!) where TView : WorkerUserControl<TViewInput, TViewOutput>, new()
        {
            var view = new TView();
            view.SetInput(viewInput);
            try
            {
                // If preparation throws, the half-built view is disposed to drop its culture
                // subscription, and the exception propagates.
                view.PrepareForWork();
            }
            catch (Exception)
            {
                view.Dispose();
                throw;
            }

            view.WorkStarting += (sender, e) => View_WorkStarting(sender, e);
            view.WorkFinished += (sender, e) => View_WorkFinished(sender, e);
            // propName must name a public instance property on the runtime window type whose type
            // accepts a TView; otherwise this line throws.
            GetType().GetProperty(propName)!.SetValue(this, view);
        }

        protected virtual void View_WorkStarting(object? sender, EventArgs e)
        {
        }

        protected virtual void View_WorkFinished(object? sender, EventArgs e)
        {
        }

        protected static TOutput ShowAndWait<TWindow>(TInput input = default!) where TWindow : WorkerWindow<TInput, TOutput>, new()
        {
            TOutput output = default!;

            var app = Application.Current;
            // Without a running Application there is no dispatcher, so the default output is
            // returned at once.
            if (app == null)
            {
                return output;
            }

            using var done = new ManualResetEvent(false);
            // The window is created on the dispatcher thread. Calling this from that same thread
            // would block it in WaitOne before the queued work could run.
            app.Dispatcher.InvokeAsync(() =>
            {
                TWindow window = new();
                window.SetInput(input);
                try
                {
                    window.PrepareForWork();
                }
                catch (Exception)
                {
                    // A failed PrepareForWork goes through the same close path, so the caller is
                    // still released and gets the window's GetOutput.
                    window_Closed(window, EventArgs.Empty);
                    return;
                }

                window.Closed += window_Closed;
                window.Show();
            }, DispatcherPriority.Normal);

            done.WaitOne();
            return output;

            void window_Closed(object? sender, EventArgs e)
            {
                var window = (TWindow)sender!;
                // output is written on the UI thread and read by the waiting thread after done.Set
                // releases it.
                output = window.GetOutput();
                window.Dispose();
                done.Set();
            }
        }
    }
}
