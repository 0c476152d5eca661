/*
 * Runs the login screen: a picker chooses admin or user mode, and the login button checks the
 * typed id and password against records read from the Firebase Realtime Database. Admin records
 * come from the ADMINUPLOADER node and their password is compared as stored. User records come
 * from USERS and their password is checked through PasswordHash.Matches. A match opens the admin
 * or user page modally, and a spinner shows while the check runs.
 */
using Firebase.Database;
using Firebase.Database.Query;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AudioUploader
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Only the picker handler changes these flags, and it always sets them to opposite values,
        /// so each click runs just one login branch.
        /// </summary>
        public bool isAdmin;
        public bool isUser = true;
        public MainPage()
        {
            InitializeComponent();
            // Starts in user mode, since the picker handler treats every index other than 0 as
            // user.
            picker1.SelectedIndex = 1;
        }

        /// <summary>
        /// Writes one fixed admin record as JSON under ADMINUPLOADER; any failure of the write,
        /// whatever its cause, shows the connectivity alert.
        /// </summary>
        public async void createAdmin()
        {
            var firebase = new FirebaseClient(App.DatabaseUrl);

            var item = new admin()
            {
                mailId = "admin12345",
                password = "CHANGE_ME"
            };
            var json = JsonConvert.SerializeObject(item);
            try
            {
                await firebase.Child("ADMINUPLOADER").PostAsync(json, true);
                await DisplayAlert("Done", "Match added", "Ok");
            }
            catch (Exception)
            {
                await DisplayAlert("Important", "Error occured,No internet connectivity ,if you feel its something else,please contact support", "Ok");
            }
        }


        private void OnTapGestureRecognizerTapped2(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new signUpPage());
        }

        private void OnTapGestureRecognizerTapped1(object sender, EventArgs e)
        {
        }

        private void Picker1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 0 selects admin mode; every other index, including -1 when nothing is
            // selected, selects user mode.
            if(picker1.SelectedIndex == 0)
            {
                isUser = false;
                isAdmin = true;
            }
            else
            {
                isUser = true;
                isAdmin = false;
            }
        }

        public async Task<List<admin>> GetAdmin()
        {
            var firebase = new FirebaseClient(App.DatabaseUrl);

            // Reads every child of ADMINUPLOADER once, copies the id and password, and keeps only
            // entries whose two fields both equal the typed text exactly; an empty list means no
            // match, and network errors reach the caller.
            return (from f in await firebase.Child("ADMINUPLOADER").OnceAsync<admin>()

                       select new admin
                       {
                           mailId = f.Object.mailId,
                           password = f.Object.password
                       }).Where(y => y.mailId == mailId.Text && y.password == password.Text).ToList();
        }

        public async Task<List<users>> GetUser()
        {
            var firebase = new FirebaseClient(App.DatabaseUrl);

            // Works like GetAdmin but reads USERS, checks the password through
            // PasswordHash.Matches with the stored value passed first, and keeps the name, address
            // and phone for the next page.
            return (from f in await firebase.Child("USERS").OnceAsync<users>()

                       select new users
                       {
                           mailId = f.Object.mailId,
                           password = f.Object.password,
                           address =f.Object.address,
                           name = f.Object.name,
                           phone = f.Object.phone
                       }).Where(y => y.mailId == mailId.Text && PasswordHash.Matches(y.password, password.Text)).ToList();
        }

        private async void Btn1_Clicked(object sender, EventArgs e)
        {
            // The spinner is switched on before any await, so it stays visible while the database
            // is read.
            Device.BeginInvokeOnMainThread(() =>
            {
                act1.IsVisible = true;
                act1.IsRunning = true;
            });

            if (isAdmin)
            {
                // Empty fields stop the admin check before any network call is made.
                if (string.IsNullOrEmpty(mailId.Text) || string.IsNullOrEmpty(password.Text))
                {
                    await DisplayAlert("", "Please enter all of the fields", "Ok");
                }
                else
                {
                    List<admin> items = new List<admin>();
                    try
                    {
                        items = await GetAdmin();
                    }
                    catch (Exception)
                    {
                        // No internet connectivity: no admin is found, and the alert below says so.
                    }

                    if (items.Count() > 0)
                    {
                        // Re-checks only the first matching record against the current field text;
                        // if several records match, the rest are ignored.
                        if (items[0].mailId == mailId.Text && items[0].password == password.Text)
                        {
                            await Navigation.PushModalAsync(new adminPage());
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
            }
            // This is a separate if rather than an else, but because the flags are always
            // opposite, only one of the two branches runs.
            if (isUser)
            {
                if (string.IsNullOrEmpty(mailId.Text) || string.IsNullOrEmpty(password.Text))
                {
                    await DisplayAlert("", "Please enter all of the fields", "Ok");
                }
                else
                {
                    List<users> items = new List<users>();
                    try
                    {
                        items = await GetUser();
                    }
                    catch (Exception)
                    {
                        // No internet connectivity: no user is found, and the alert below says so.
                    }

                    if (items.Count() > 0)
                    {
                        if (items[0].mailId == mailId.Text && PasswordHash.Matches(items[0].password, password.Text))
                        {
                            // The user page receives the stored mail id, name and phone of the
                            // first matching record.
                            await Navigation.PushModalAsync(new userPage(items[0].mailId,items[0].name,items[0].phone));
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
            }
            // Hides the spinner after either branch ends, including when an alert was shown
            // instead of navigating.
            Device.BeginInvokeOnMainThread(() =>
            {
                act1.IsVisible = false;
                act1.IsRunning = false;
            });
        }
    }
}
