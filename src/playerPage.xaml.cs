/*
 * Plays one audio URL through the shared CrossMediaManager player and drives a page with a seek
 * slider, a duration label, a busy indicator and play/pause, stop, step and close buttons. The
 * constructor stops any audio already playing and starts the new URL. OnAppearing subscribes to
 * the player's position and state events, and OnDisappearing removes them. Position ticks move the
 * slider unless the user is holding it; on release the page seeks to the last value the slider
 * reported. Any state change hides the busy indicator that was shown on appearing.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Net.Sockets;
using MediaManager;
using MediaManager.Playback;
using Color = Xamarin.Forms.Color;
using PositionChangedEventArgs = MediaManager.Playback.PositionChangedEventArgs;
using System.Net.NetworkInformation;
using System.Net.Http;

namespace AudioUploader 
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class playerPage : ContentPage
    {
        /// <summary>
        /// Last slider value in seconds, updated on every change and used as the seek target on
        /// release.
        /// </summary>
        double cval;
        /// <summary>
        /// True while the user holds the slider, so position ticks don't overwrite the value being
        /// dragged.
        /// </summary>
        bool istouchDown = false;






        private void Handle_ValueChanged(object sender, ValueChangedEventArgs e)
        {

            cval = e.NewValue;


        }

        private void Handle_TouchDown(object sender, EventArgs e)
        {
                    istouchDown = true;
        }
        private void Handle_TouchUp(object sender, EventArgs e)
        {
            // Seeking only on release sends one seek per drag instead of one per value change.
            CrossMediaManager.Current.SeekTo(TimeSpan.FromSeconds(cval));

                    istouchDown = false;



        }

        string downloadUrl;
        string downloadTitle;
        /// <summary>
        /// Press counter for PlayClicked; it starts at 1 because the constructor already started
        /// playback.
        /// </summary>
        int count = 1;
        bool _isLoading;
        public playerPage(string url, string name)
        {
            InitializeComponent();

            try
            { 
                btn1.Image = "Images/pause22.png";

                // The player is shared, so audio from an earlier page must be stopped before the
                // new URL plays.
                if (CrossMediaManager.Current.IsPlaying())
                {
                    CrossMediaManager.Current.Stop();
                }
                titleText.Text = name;
                circImage.Source = "audio2.png";
                downloadUrl = url;
                downloadTitle = name;
                CrossMediaManager.Current.Play(url);
            }

            catch (Exception)
            {
                // Any failure while starting playback only shows a retry alert, and the page stays
                // open.
                DisplayAlert("", "Try again", "OK");
            }

        }

        void Current_PositionChanged(object sender, PositionChangedEventArgs e)
        {

            try
            {
                // Maximum and the Duration label are set on every tick because the duration can become
                // known only after playback starts.
                ProgressBar.Maximum = Convert.ToInt32(CrossMediaManager.Current.Duration.TotalSeconds);
                Duration.Text = CrossMediaManager.Current.Duration.TotalSeconds.ToString() + "seconds";

                ProgressBar.Minimum = 0;
                if (!istouchDown)
                {

                    ProgressBar.Value = e.Position.TotalSeconds;
                }
            }

            catch (Exception)
            {

            }



        }



        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The indicator stays visible until the player raises its next StateChanged event.
            Device.BeginInvokeOnMainThread(() => { act1.IsVisible = true; act1.IsRunning = true; });
            // The player is one for the whole app: this page follows it while it is shown, and lets go
            // when it disappears.
            CrossMediaManager.Current.PositionChanged += Current_PositionChanged;
            CrossMediaManager.Current.StateChanged += Current_stateChanged;

        }

      

        void Current_stateChanged(object sender, StateChangedEventArgs e)
        {
         
             Device.BeginInvokeOnMainThread(() => { act1.IsVisible = false; act1.IsRunning = false; });
            
          


        }
        private void PlayClicked(object sender, EventArgs e)
        {

            // With count 1, the first press is odd and shows the play icon, since PlayPause pauses
            // the running audio; count becomes 2, so the next press shows pause.
            if (count % 2 == 0)
            {
                btn1.Image = "Images/pause22.png";

            }
            else {
                btn1.Image = "Images/play22.png";


            }

            count++;

            CrossMediaManager.Current.PlayPause();

        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            CrossMediaManager.Current.PositionChanged -= Current_PositionChanged;
            CrossMediaManager.Current.StateChanged -= Current_stateChanged;

        }
        private void StopClicked(object sender, EventArgs e)
        {
            CrossMediaManager.Current.Stop();
        }
        void StepBackwardClicked(object sender, EventArgs e)
        {
            CrossMediaManager.Current.StepBackward();
        }

        void StepForwardClicked(object sender, EventArgs e)
        {
            CrossMediaManager.Current.StepForward();
        }

        void CloseClicked(object sender, EventArgs e)
        {
            // Resolves the platform's IClose implementation through DependencyService and calls
            // killApp on it.
            DependencyService.Get<IClose>().killApp();

        }
    }
}
