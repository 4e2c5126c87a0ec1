/*
 * Downloads the update setup from the input URI and launches it, showing a progress bar that turns
 * indeterminate once the stage becomes Launching. SetInput must come before PrepareForWork, which
 * starts the download with the two callbacks below. On failure the view deletes the setup file,
 * records which stage failed and raises WorkFinished. GetOutput then returns that failure kind.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace Frontend
{
    public partial class UpdateInProgressView : WorkerUserControl<Uri, UpdateFailure>
    {
        private Uri? _downloadUri = null;
        /// <summary>
        /// Stays LaunchFailure unless a failure is recorded while the stage equals Downloading.
        /// </summary>
        private UpdateFailure _updateFailure = UpdateFailure.LaunchFailure;
        private UpdateStage _updateStage = default;

        public override void SetInput(Uri input) => _downloadUri = input;

        public UpdateStage UpdateStage
        {
            get { return _updateStage; }
            private set
            {
                if (_updateStage != value)
                {
                    _updateStage = value;
                    OnPropertyChanged(nameof(UpdateStage));
                }
            }
        }

        protected override void App_UICultureChanged(object? sender, EventArgs e)
        {
            App.Log("call");
            OnPropertyChanged(nameof(UpdateStage));
        }

        public override UpdateFailure GetOutput() => _updateFailure;

        public override void PrepareForWork()
        {
            App.Log("call");
            InitializeComponent();
            // InitializeComponent has to come first because the progress callback writes to
            // progressBar.
            App.DownloadSetup(_downloadUri!, DownloadCompleted, DownloadProgressed);
        }

        private void DownloadProgressed(int progressPercentage)
        {
            // Once the stage is Launching, later progress reports are ignored.
            if (UpdateStage == UpdateStage.Launching)
            {
                return;
            }

            progressBar.Value = progressPercentage;
            if (progressPercentage == 100)
            {
                App.Log($"download progress is 100% | artificially transitioning to \"launching\" stage");
                TransitionToLaunching();
            }
        }

        private void DownloadCompleted(bool success)
        {
            void finish()
            {
                App.DeleteSetupFile();
                // Only TransitionToLaunching changes the stage, either at 100% progress or on
                // successful completion, so any later failure, such as LaunchSetupAndShutdown
                // throwing, reports LaunchFailure.
                _updateFailure = (UpdateStage == UpdateStage.Downloading) ? UpdateFailure.DownloadFailure : UpdateFailure.LaunchFailure;
                OnWorkFinished();
            }

            if (!success)
            {
                finish();
                return;
            }

            // Completion can arrive without a 100% progress report, so the stage is forced to
            // Launching here before the launch.
            if (UpdateStage != UpdateStage.Launching)
            {
                App.Log($"transitioning to \"launching\" stage");
                TransitionToLaunching();
            }

            try
            {
                App.LaunchSetupAndShutdown();
            }
            catch (Exception)
            {
                finish();
            }
        }

        private void TransitionToLaunching()
        {
            UpdateStage = UpdateStage.Launching;
            progressBar.IsIndeterminate = true;
        }
    }
}
