/*
 * Screen that says whether an update is required or optional and offers a button that raises
 * WorkStarting. Message picks its text from the UpdateNecessity input and is announced again
 * whenever the UI culture changes.
 */
using System;
using System.Windows;

namespace Frontend
{
    public partial class UpdateAvailableView : WorkerUserControl<UpdateNecessity, object>
    {
        private UpdateNecessity _updateNecessity = default;

        public override void SetInput(UpdateNecessity input) => _updateNecessity = input;

        public string Message => _updateNecessity == UpdateNecessity.Required ? Properties.Resources.UpdateRequired : Properties.Resources.UpdateOptional;

        protected override void App_UICultureChanged(object? sender, EventArgs e)
        {
            App.Log("call");
            // Raising the Message change makes the binding fetch the text again in the new
            // culture.
            OnPropertyChanged(nameof(Message));
        }

        public override void PrepareForWork()
        {
            App.Log("call");
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e) => OnWorkStarting();
    }
}
