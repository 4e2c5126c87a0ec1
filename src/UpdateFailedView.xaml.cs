/*
 * Screen reporting that an update failed, with a download-failure or launch-failure message and
 * the setup's download link. UpdateFailedInput carries the failure kind and that link, and
 * clicking the hyperlink opens it through App.OpenExternalResource.
 */
using System;
using System.Windows.Navigation;

namespace Frontend
{
    public struct UpdateFailedInput
    {
        public UpdateFailure Failure { get; }
        public Uri DownloadUri { get; }

        public UpdateFailedInput(UpdateFailure failure, Uri downloadUri)
        {
            Failure = failure;
            DownloadUri = downloadUri;
        }
    }

    public partial class UpdateFailedView : WorkerUserControl<UpdateFailedInput, object>
    {
        private UpdateFailedInput _input = default;

        public override void SetInput(UpdateFailedInput input) => _input = input;
        /// <summary>
        /// Any failure other than DownloadFailure shows the launch-failure text.
        /// </summary>
        public string Message => _input.Failure == UpdateFailure.DownloadFailure ? Properties.Resources.UpdateDownloadFailed : Properties.Resources.UpdateLaunchFailed;
        public Uri DownloadUri => _input.DownloadUri;

        protected override void App_UICultureChanged(object? sender, EventArgs e)
        {
            App.Log("call");
            // Only Message is raised again, because DownloadUri does not depend on the culture.
            OnPropertyChanged(nameof(Message));
        }

        public override void PrepareForWork()
        {
            App.Log("call");
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e) => App.OpenExternalResource(e.Uri);
    }
}
