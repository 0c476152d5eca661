/*
 * Handles a sign-up form: it checks that all five fields are filled and the email matches a
 * pattern, then serializes a users record and posts it to the Firebase USERS node. A busy
 * indicator is shown before the checks and hidden after whichever branch runs. On success the page
 * closes itself as a modal.
 */
using Plugin.FilePicker;
using System;
using Firebase.Database.Query;
using Firebase.Database;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AudioUploader
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class signUpPage : ContentPage
    {
        public signUpPage()
        {
            InitializeComponent();
        }

        //Is Email
        public bool isValidEmail()
        {
            return System.Text.RegularExpressions.Regex.IsMatch(mailId.Text, @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        private async void Btn1_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                act1.IsVisible = true;
                act1.IsRunning = true;
            });
            if (string.IsNullOrEmpty(name.Text) || string.IsNullOrEmpty(mailId.Text) || string.IsNullOrEmpty(password.Text) || string.IsNullOrEmpty(phone.Text) || string.IsNullOrEmpty(address.Text) )
            {
                await DisplayAlert("Alert", "Please enter all of the fields", "OK");
            }
            else if (!isValidEmail())
            {
                await DisplayAlert("Alert", "Please enter a valid email ID", "OK");
            }
            else
            {
                try
                {
                    var dataToPost = JsonConvert.SerializeObject(new users()
                    {
                        name = name.Text,
                        mailId = mailId.Text,
                        password = PasswordHash.Create(password.Text),
                        phone = phone.Text,
                        address = address.Text,

                    });
                    // PostAsync adds a new child with a server-generated key, so each sign-up
                    // creates a separate entry.
                    await new FirebaseClient(App.DatabaseUrl).Child("USERS")
                   .PostAsync(dataToPost);

                    await DisplayAlert("Success", "Done,please login with your mail id and password ", "Ok");
                    // This assumes the page was pushed with PushModalAsync.
                    await Navigation.PopModalAsync();
                }
                catch(Exception ex)
                {
                    await DisplayAlert("Important", "Error occured,No internet connectivity ,if you feel its something else,please contact support", "Ok");
                }

            }
            // Every branch reaches this point, because the catch handles post failures, so the
            // indicator is always hidden.
            Device.BeginInvokeOnMainThread(() =>
            {
                act1.IsVisible = false;
                act1.IsRunning = false;
        });
        }

    }
}
