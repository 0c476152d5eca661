using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.FilePicker;
using System.IO;
using Firebase.Database;
using Newtonsoft.Json;
using Firebase.Storage;
using System.Threading.Tasks;
using Firebase.Database.Query;
using Plugin.FilePicker.Abstractions;

namespace AudioUploader
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class userPage : ContentPage
    {
        /// <summary>
        /// Holds the uploader name written into each new database record; only the name constructor
        /// argument is kept.
        /// </summary>
        string uploadedby = "";
        public userPage(string id, string name, string phone)
        {
            InitializeComponent();
            uploadedby = name;
            
        }

        /// <summary>
        /// async void override, so a failed read is caught here: it alerts, and the indicator hides.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            Device.BeginInvokeOnMainThread(() =>
            {
                this.act1.IsVisible = true;
                this.act1.IsRunning = true;
            });
            try
            {
                var contents = await GetAudios();
                gridView2.ItemsSource = contents;
            }
            catch (Exception)
            {
                await this.DisplayAlert("Important", "Error occured,No internet connectivity ,if you feel its something else,please contact support", "Ok");
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                this.act1.IsVisible = false;
                this.act1.IsRunning = false;
            });
        }

        /// <summary>
        /// Always returns an empty string; an upload failure goes on to the caller, and callers fetch
        /// the download link separately.
        /// </summary>
        public async Task<string> StoreAudio(Stream audioStream, string fileName)
        {
            await new FirebaseStorage(App.StorageBucket).Child(fileName).PutAsync(audioStream);
            return "";
        }

        async void Btn1_Clicked(object sender, EventArgs e)
        {
           
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.act1.IsVisible = true;
                    this.act1.IsRunning = true;
                });
                var fileData = await CrossFilePicker.Current.PickFile();
                if (fileData == null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        this.act1.IsVisible = false;
                        this.act1.IsRunning = false;
                    });
                    return; // user canceled file picking
                }
                // The extension is the text after the last dot of the path; with no dot the whole
                // path becomes the "extension".
                var type = fileData.FilePath.Split('.');
                // The object key is the picked file name plus its extension, in a folder of its own
                // for each upload, so a file of the same name uploaded before stays as it is.
                var fileName = Guid.NewGuid() + "/" + fileData.FileName+"."+ type.Last();
                using (var stream = fileData.GetStream())
                {
                    await StoreAudio(stream, fileName);
                }
                var link = await new FirebaseStorage(App.StorageBucket).Child(fileName).GetDownloadUrlAsync();

                await new FirebaseClient(App.DatabaseUrl).Child("Audios").PostAsync(JsonConvert.SerializeObject(new audios
                {

                    audioName = fileData.FileName,
                    uploadedby = uploadedby,
                    audioLink = link
                }), true);
                // Reloads the whole list from the database so the new record appears.
                var contents = await GetAudios();
                gridView2.ItemsSource = contents;
                await this.DisplayAlert("Done", "Uploaded the audio", "Ok");
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.act1.IsVisible = false;
                    this.act1.IsRunning = false;
                });
            }
            catch (Exception ex1)
            {
                // Any failure in picking, uploading or saving ends here: it alerts and hides the indicator.
                System.Console.WriteLine("Exception choosing file: " + ex1.ToString());
                await this.DisplayAlert("Important", "Error occured,No internet connectivity ,if you feel its something else,please contact support", "Ok");
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.act1.IsVisible = false;
                    this.act1.IsRunning = false;
                });
            }
        }

        public async Task<List<audios>> GetAudios()
        {
            // Downloads every record under "Audios" in one read, with no paging.
            var contents1 = (await new FirebaseClient(App.DatabaseUrl).Child("Audios")
            .OnceAsync<audios>());

            var contents = contents1.Select(item => new audios
            {
                audioLink = item.Object.audioLink,
                audioName = item.Object.audioName,
                uploadedby= item.Object.uploadedby

            }).ToList();
            return contents;
          
           
        }

        private void GridView2_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var h = e.SelectedItem as audios;
            // SelectedItem is null when the selection is cleared: no audio is chosen then.
            if (h == null)
            {
                return;
            }
            Navigation.PushModalAsync(new playerPage(h.audioLink, h.audioName));
        }
    }
}
