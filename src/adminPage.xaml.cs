/*
 * Lists the audio entries kept under the "Audios" node of a Firebase Realtime Database, uploads
 * picked files to Firebase Storage and records their download links, deletes entries by link, and
 * shows a second list after a credential check. Each handler shows the act1 spinner, awaits its
 * network work, then binds gridView2 and gridView3 to one freshly fetched list so both views
 * match. Network errors are caught and turned into an alert, and the spinner is hidden afterwards.
 * Selecting a row in either list opens playerPage modally with that row's link and name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Firebase.Database;
using Firebase.Database.Query;
using Firebase.Storage;
using Newtonsoft.Json;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AudioUploader
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class adminPage : ContentPage
    {
        /// <summary>
        /// Static, so the flag is shared by every adminPage instance and outlives any one page;
        /// only a successful login in Button_Clicked sets it, and nothing here resets it.
        /// </summary>
        public static bool isAdmin;
        public adminPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs each time the page appears, including on return from the modal playerPage, so the
        /// list is fetched again every time.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            Device.BeginInvokeOnMainThread(() => {
                act1.IsVisible = true;
                act1.IsRunning = true;


            });
            try
            {
                // One list instance is assigned to both views, so they always show the same
                // entries.
                var d = await GetAudios();
                gridView2.ItemsSource = d;
                gridView3.ItemsSource = d;
            }
            catch (Exception)
            {
                await DisplayAlert("Important", "Error occured,No internet connectivity ,if you feel its something else,please contact support", "Ok");
            }

            Device.BeginInvokeOnMainThread(() => {
                act1.IsVisible = false;
                act1.IsRunning = false;


            });

        }
        int id = 0;

        /// <summary>
        /// Reads the whole Audios node and takes the first entry whose audioLink equals the
        /// argument, then deletes that entry by its database key. No match means nothing is
        /// deleted, and if several entries share a link only the first is removed. Only the
        /// database entry is removed; the file in storage is not touched.
        /// </summary>
        public async Task DeleteAudio(string audioLink)
        {
            var firebase = new FirebaseClient(App.DatabaseUrl);
            var toDeleteAudio = (await firebase
              .Child("Audios")
              .OnceAsync<audios>()).Where(a => a.Object.audioLink == audioLink).FirstOrDefault();
            if (toDeleteAudio != null)
            {
                await firebase.Child("Audios").Child(toDeleteAudio.Key).DeleteAsync();
            }
        }
        /// <summary>
        /// Copies the three fields of every entry into new audios objects; an empty node yields an
        /// empty list.
        /// </summary>
        public async Task<List<audios>> GetAudios()
        {
            var firebase = new FirebaseClient(App.DatabaseUrl);
            return (await firebase
              .Child("Audios")
              .OnceAsync<audios>()).Select(item => new audios
              {
                  audioLink = item.Object.audioLink,
                  audioName = item.Object.audioName,
                  uploadedby = item.Object.uploadedby
              }).ToList();
        }
        private async void OnTapGestureRecognizerTapped(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() => {
                act1.IsVisible = true;
                act1.IsRunning = true;
            });

            // The tapped Label must sit directly in a Grid whose child at index 1 carries the
            // row's audios item as its BindingContext; this lookup runs before the try block.
            var audio = ((sender as Label).Parent as Grid).Children[1].BindingContext as audios;

            try
            {
                await DeleteAudio(audio.audioLink);

                // Fetched again after the delete so both views drop the removed entry.
                var d = await GetAudios();
                gridView2.ItemsSource = d;
                gridView3.ItemsSource = d;
            }
            catch (Exception)
            {
                await DisplayAlert("Important", "Error occured,No internet connectivity ,if you feel its something else,please contact support", "Ok");
            }

            Device.BeginInvokeOnMainThread(() => {
                act1.IsVisible = false;
                act1.IsRunning = false;
            });
        }

        private void GridView2_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            audios obj = e.SelectedItem as audios;
            if (obj == null)
            {
                return;
            }
            Navigation.PushModalAsync(new playerPage(obj.audioLink, obj.audioName));
        }
        /// <summary>
        /// The name may contain "/", which places the file under a folder path in the bucket.
        /// </summary>
        public async Task<string> StoreAudio(Stream audioStream, string fileName)
        {
            await new FirebaseStorage(App.StorageBucket)
                .Child(fileName)
                .PutAsync(audioStream);

            return "";
        }
        private async void Btn1_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() => {
                act1.IsVisible = true;
                act1.IsRunning = true;
            });
            FileData fileData = await CrossFilePicker.Current.PickFile();
            if (fileData == null)
            {
                Device.BeginInvokeOnMainThread(() => {
                    act1.IsVisible = false;
                    act1.IsRunning = false;
                });
                return; // user canceled file picking
            }

            // The extension is the last dot-separated part of the full path; for
            // "/sdcard/Music/song.mp3" it is "mp3". A path with no dot gives a single part, so the
            // whole path becomes the extension.
            var x = fileData.FilePath.Split('.');
            // A folder of its own for each upload keeps a file of the same name uploaded before as it is.
            string fileName = Guid.NewGuid() + "/" + fileData.FileName + "." + x.Last();

            try
            {
                // The picked file's stream is disposed once the upload finishes and before the
                // download link is requested.
                using (var stream = fileData.GetStream())
                {
                    await StoreAudio(stream, fileName);
                }
                // The download URL is stored as audioLink, which is also the value DeleteAudio
                // later matches on.
                var link = await new FirebaseStorage(App.StorageBucket)
                    .Child(fileName)
                    .GetDownloadUrlAsync();
                var firebase = new FirebaseClient(App.DatabaseUrl);
                // The entry is serialized to a JSON string first, and uploadedby is always
                // "Users"; PostAsync stores it under a new key generated by the database.
                var item = JsonConvert.SerializeObject(new audios() { audioName = fileData.FileName, uploadedby = "Users", audioLink = link });
                await firebase
                  .Child("Audios")
                  .PostAsync(item);

                var d = await GetAudios();
                gridView2.ItemsSource = d;
                gridView3.ItemsSource = d;
                await DisplayAlert("Done", "Uploaded the audio", "Ok");
            }
            catch (Exception)
            {
                await DisplayAlert("Important", "Error occured,No internet connectivity ,if you feel its something else,please contact support", "Ok");
            }
            Device.BeginInvokeOnMainThread(() => {
                act1.IsVisible = false;
                act1.IsRunning = false;
            });


        }

        /// <summary>
        /// Fetches every ADMINUPLOADER entry and keeps only those whose mailId and password both
        /// equal the entered texts exactly, so the comparison is case-sensitive. With no match the
        /// list is empty.
        /// </summary>
        public async Task<List<admin>> GetAdmin()
        {
            var firebase = new FirebaseClient(App.DatabaseUrl);
            return (await firebase
              .Child("ADMINUPLOADER")
              .OnceAsync<admin>()).Select(item => new admin
              {
                  mailId = item.Object.mailId,
                  password = item.Object.password
              }).Where(item => item.mailId == ent1.Text && item.password == Password.Text).ToList();
        }

        private void OnTapGestureRecognizerTappedA(object sender, EventArgs e)
        {
            popupLoginView.IsVisible = true;
        }

        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            popupLoginView.IsVisible = false;
        }

        private async void Button_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() => {
                act1.IsVisible = true;
                act1.IsRunning = true;
            });
            // If either field is null or empty, no network call is made.
            if (string.IsNullOrEmpty(ent1.Text) || string.IsNullOrEmpty(Password.Text))
            {
                await DisplayAlert("", "Please enter all of the fields", "Ok");
            }
            else
            {
                // Starts as an empty list so that when GetAdmin throws, the count below is zero
                // and the "No admin exists" alert is shown.
                var a = new List<admin>();
                try
                {
                    a = await GetAdmin();
                }
                catch (Exception)
                {
                    // No internet connectivity: no admin is found, and the alert below says so.
                }
                if (a.Count() > 0)
                {
                    if (a[0].mailId == ent1.Text && a[0].password == Password.Text)
                    {
                        // After login the plain list gridView2 is hidden, gridView3 is shown in
                        // its place and the login popup closes.
                        isAdmin = true;
                        gridView2.IsVisible = false;
                        gridView3.IsVisible = true;
                        popupLoginView.IsVisible = false;
                    }
                    else
                    {
                        await DisplayAlert("", "User id and Password doesnot match", "Ok");
                    }
                }
                else
                {
                    await DisplayAlert("Alert", "No admin exists with this id,please create one or no internet connectivity", "Ok");
                }
            }
            Device.BeginInvokeOnMainThread(() => {
                act1.IsVisible = false;
                act1.IsRunning = false;
            });
        }

        /// <summary>
        /// Same behaviour as GridView2_ItemSelected, for the list shown after login. A null
        /// selection, such as when the selection is cleared, is ignored.
        /// </summary>
        private void GridView3_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            audios obj = e.SelectedItem as audios;
            if (obj == null)
            {
                return;
            }
            Navigation.PushModalAsync(new playerPage(obj.audioLink, obj.audioName));
        }
    }
}
