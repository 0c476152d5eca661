/*
 * End-to-end tests that drive the app through the FormsHost console program. Run joins the command
 * arrays into one standard-input script, starts FormsHost.dll with FIREBASE_DATA set to the test's
 * temp folder, and returns everything it printed once it exits with code 0. Assertions read that
 * output, cut into printed screens by Screens and Screen, and read the stored JSON through Node.
 * Wav writes silent PCM files of a chosen length for uploads and playback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace AudioUploader.Tests
{
    /// <summary>
    /// Each test starts the app in the phone stand-in, with a database and bucket of its own, and acts
    /// through the stand-in's commands.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each one gets a fresh folder for its
        /// database file, bucket folder and WAV files, which Dispose deletes recursively.
        /// </summary>
        readonly string data = Directory.CreateTempSubdirectory("audiouploader-").FullName;

        public void Dispose() => Directory.Delete(data, true);

        /// <summary>
        /// type and click find an element either by the page's private field name, such as mailId,
        /// or by its shown text; tap finds a label that has a tap gesture by its text.
        /// </summary>
        static readonly string[] SignUp = { "tap Sign Up", "type name Ann", "type mailId ann@example.com", "type password secret", "type phone 555", "type address Main St 1", "click Sign Up" };
        static readonly string[] SignIn = { "type mailId ann@example.com", "type password secret", "click Sign In" };
        /// <summary>
        /// call createAdmin invokes the page's public parameterless createAdmin, which saves the
        /// admin record that CreateAdminSavesTheAdmin checks, so admin sign-in works on an empty
        /// database.
        /// </summary>
        static readonly string[] AdminSignIn = { "call createAdmin", "choose picker1 Admin Login", "type mailId admin12345", "type password CHANGE_ME", "click Sign In" };
        /// <summary>
        /// A second login inside adminPage, in the popup that the tap opens; ent1 and Password are
        /// the field names of its entries.
        /// </summary>
        static readonly string[] Unlock = { "tap Tap here to login as admin", "type ent1 admin12345", "type Password CHANGE_ME", "click Login" };

        string Run(params string[][] commands)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "FormsHost.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.Environment["FIREBASE_DATA"] = data;
            using var host = Process.Start(start);
            // The whole script goes in at once and standard input is then closed: the host reads
            // lines only as it needs them, and its ReadLine gives null after the last one, which
            // ends its loop.
            host.StandardInput.Write(string.Join("\n", commands.SelectMany(c => c)) + "\n");
            host.StandardInput.Close();
            var output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            // A host that ends on an uncaught exception exits with another code and fails the test
            // here; quit, end of input and back on MainPage all give 0.
            Assert.Equal(0, host.ExitCode);
            return output;
        }

        static string[] Do(params string[] commands) => commands;

        JsonObject Node(string name)
        {
            // The file is named after the host of App.DatabaseUrl, as the local Firebase classes
            // name it; a missing file, a missing key or a non-object value gives an empty object.
            var database = Path.Combine(data, "your-project-id.firebaseio.com.json");
            return File.Exists(database) ? JsonNode.Parse(File.ReadAllText(database))[name] as JsonObject ?? new JsonObject() : new JsonObject();
        }

        /// <summary>
        /// The path line answers the file picker's question on the console; an empty path cancels
        /// the pick.
        /// </summary>
        static string[] Upload(string path) => Do("click Upload", path);

        /// <summary>
        /// Writes a silent 8000 Hz mono 16-bit PCM WAV, which has 16000 data bytes per second: 3
        /// seconds gives 48000 data bytes and a RIFF size of 36 + 48000 = 48036, which TagLib reads
        /// as a 3-second length.
        /// </summary>
        string Wav(string name, int seconds)
        {
            var path = Path.Combine(data, name + ".wav");
            using var writer = new BinaryWriter(File.Create(path));
            int rate = 8000, bytes = rate * 2 * seconds;
            writer.Write("RIFF"u8);
            writer.Write(36 + bytes);
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(rate);
            writer.Write(rate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(bytes);
            writer.Write(new byte[bytes]);
            return path;
        }

        /// <summary>Each screen of the page named, as the stand-in printed it, with what it printed after it.</summary>
        static string[] Screens(string output, string page) =>
            Regex.Split(output, "(?=^== )", RegexOptions.Multiline).Where(s => s.StartsWith($"== {page}\n")).ToArray();

        /// <summary>
        /// The last screen of that page; if there is none, [^1] throws and the test fails.
        /// </summary>
        static string Screen(string output, string page) => Screens(output, page)[^1];

        /// <summary>
        /// Reads the position from a line such as "ProgressBar: 20.9 (0-25)", giving 20.9; with no
        /// match the group is empty and double.Parse throws.
        /// </summary>
        static double Slider(string screen) => double.Parse(Regex.Match(screen, @"ProgressBar: ([\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void StartOpensLoginWithUserLoginChosen()
        {
            var output = Run(Do("quit"));
            // The host prints its first screen before reading any command, so even a lone quit
            // shows MainPage.
            Assert.StartsWith("== MainPage\npicker picker1: User Login\n", output);
        }

        [Fact]
        public void SignUpSavesTheUserAndReturnsToLogin()
        {
            var output = Run(SignUp);
            Assert.Matches(@"alert: Success \|.*\n== MainPage\n", output);
            var user = Node("USERS").Single().Value;
            Assert.Equal(("Ann", "ann@example.com", "555", "Main St 1"),
                ((string)user["name"], (string)user["mailId"], (string)user["phone"], (string)user["address"]));
            Assert.DoesNotContain("secret", user.ToJsonString());
        }

        [Fact]
        public void UserSignInOpensTheUserPage()
        {
            var output = Run(SignUp, SignIn);
            Assert.Contains("== userPage\nlabel: Audios\nbutton btn1: Upload\nlist gridView2:\n", output);
        }

        [Fact]
        public void CreateAdminSavesTheAdmin()
        {
            var output = Run(Do("call createAdmin"));
            Assert.Contains("alert: Done | Match added | [Ok]", output);
            var admin = Node("ADMINUPLOADER").Single().Value;
            Assert.Equal(("admin12345", "CHANGE_ME"), ((string)admin["mailId"], (string)admin["password"]));
        }

        [Fact]
        public void AdminSignInOpensTheAdminPage()
        {
            var output = Run(AdminSignIn);
            Assert.Contains("== adminPage\n", output);
        }

        [Fact]
        public void BothPagesListWhatEitherUploaded()
        {
            // Ann uploads song and goes back, the admin signs in, uploads tune and goes back, then
            // Ann signs in again.
            var output = Run(SignUp, SignIn, Upload(Wav("song", 1)), Do("back"), AdminSignIn, Upload(Wav("tune", 1)), Do("back", "choose picker1 User Login"), SignIn);
            // Screens print only when the top page changes, so the last adminPage screen is the
            // one from admin sign-in, printed before tune was uploaded.
            Assert.Contains("list gridView2:\n  1: song | Ann\nbutton", Screen(output, "adminPage"));
            Assert.Contains("list gridView2:\n  1: song | Ann\n  2: tune | Users\n", Screen(output, "userPage"));
        }

        [Fact]
        public void UploadStoresTheFileAndItsRecord()
        {
            var wav = Wav("song", 1);
            Directory.CreateDirectory(Path.Combine(data, "other"));
            // Another file also named song, in another folder and two seconds long, so its bytes
            // differ from the first file's.
            var other = Wav("other/song", 2);
            var output = Run(SignUp, SignIn, Upload(wav), Upload(other), Do("show"));
            Assert.Contains("alert: Done | Uploaded the audio | [Ok]", output);
            var records = Node("Audios").Select(r => r.Value).ToArray();
            Assert.Equal(new[] { ("song", "Ann"), ("song", "Ann") }, records.Select(r => ((string)r["audioName"], (string)r["uploadedby"])));
            Assert.All(records, r => Assert.StartsWith(new Uri(Path.Combine(data, "audio-files.example")).AbsoluteUri + "/", (string)r["audioLink"]));
            // A second file of the same name leaves the first one as it was uploaded.
            Assert.Equal(new[] { wav, other }.Select(File.ReadAllBytes), records.Select(r => File.ReadAllBytes(new Uri((string)r["audioLink"]).LocalPath)));
            Assert.Contains("list gridView2:\n  1: song | Ann\n  2: song | Ann\n", Screen(output, "userPage"));
        }

        [Fact]
        public void FailedUploadAlertsAndSavesNothing()
        {
            // A plain file where the bucket folder would go makes every storage write fail.
            File.WriteAllText(Path.Combine(data, "audio-files.example"), "");
            var wav = Wav("song", 1);
            var output = Run(SignUp, SignIn, Upload(wav), Do("back"), AdminSignIn, Upload(wav));
            Assert.Equal(2, Regex.Matches(output, "alert: Important \\| Error occured").Count);
            Assert.DoesNotContain("Uploaded the audio", output);
            Assert.Empty(Node("Audios"));
        }

        [Fact]
        public void FailedReadsAlertAndTheAppGoesOn()
        {
            var database = Path.Combine(data, "your-project-id.firebaseio.com.json");
            File.WriteAllText(database, "not json");
            // Both sign-ins fail on the unreadable file; Skip(1) leaves out call createAdmin.
            var output = Run(SignIn, AdminSignIn.Skip(1).ToArray());
            Assert.Equal(2, Regex.Matches(output, "alert: Alert \\| No admin exists with this id").Count);
            // Valid JSON whose one audio record is the number 5, which cannot be read as a record,
            // so each page that lists Audios alerts once.
            File.WriteAllText(database, "{\"Audios\": {\"-x\": 5}}");
            output = Run(SignUp, SignIn, Do("back"), AdminSignIn, Do("show"));
            Assert.Equal(2, Regex.Matches(output, "alert: Important \\| Error occured").Count);
            Assert.DoesNotContain("busy", Screen(output, "adminPage"));
        }

        [Fact]
        public void UnlockShowsDeleteAndCancelClosesThePopup()
        {
            // Opens the popup and shows it, cancels and shows again, then unlocks and shows, which
            // gives the last three adminPage screens in that order.
            var output = Run(AdminSignIn, Upload(Wav("song", 1)), Do("tap Tap here to login as admin", "show", "click Cancel", "show"), Unlock, Do("show"));
            var screens = Screens(output, "adminPage");
            Assert.Contains("entry ent1 (User ID): \nentry Password (Password): \nbutton: Login\nbutton: Cancel\n", screens[^3]);
            Assert.DoesNotContain("entry ent1", screens[^2]);
            Assert.Contains("list gridView3:\n  1: song | Users | Delete\n", screens[^1]);
            Assert.DoesNotContain("entry ent1", screens[^1]);
        }

        [Fact]
        public void DeleteRemovesTheRecordAndReloads()
        {
            // tap Delete 1 taps the Delete label in row 1 of the list; rows follow posting order,
            // so row 1 is song.
            var output = Run(AdminSignIn, Upload(Wav("song", 1)), Upload(Wav("tune", 1)), Unlock, Do("tap Delete 1", "show"));
            Assert.Equal("tune", (string)Node("Audios").Single().Value["audioName"]);
            Assert.Contains("list gridView3:\n  1: tune | Users | Delete\nbutton", Screen(output, "adminPage"));
        }

        [Fact]
        public void PlayShowsTitleDurationAndPosition()
        {
            // tune (25 s) plays first, then the user goes back and selects song (3 s); the screen
            // must show song's title and length and a position of 0.5 to 2.5 s.
            var output = Run(AdminSignIn, Upload(Wav("tune", 25)), Upload(Wav("song", 3)), Do("select gridView2 1", "wait 1.1", "back", "select gridView2 2", "wait 2.2", "show"));
            var screen = Screen(output, "playerPage");
            Assert.Contains("label titleText: song\n", screen);
            Assert.Contains("label Duration: 3seconds\n", screen);
            Assert.Matches(@"ProgressBar: [\d.]+ \(0-3\)", screen);
            Assert.InRange(Slider(screen), 0.5, 2.5);
        }

        [Fact]
        public void CloseEndsTheApp()
        {
            var output = Run(AdminSignIn, Upload(Wav("song", 3)), Do("select gridView2 1", "click btn7", "show"));
            // btn7 ends the process, so the final show never prints and the output ends with the
            // player screen printed when that page opened.
            Assert.EndsWith("button btn7: TabIcons/close.png\n", output);
            Assert.Single(Screens(output, "playerPage"));
        }

        [Fact]
        public void EmptyFieldsAreRefused()
        {
            // Four refusals: user sign-in with nothing typed, admin sign-in with nothing typed,
            // sign-up with only a name, and the unlock popup with only a user id.
            var output = Run(Do("click Sign In", "choose picker1 Admin Login", "click Sign In", "tap Sign Up", "type name Ann", "click Sign Up", "back"),
                AdminSignIn, Do("tap Tap here to login as admin", "type ent1 admin12345", "click Login", "show"));
            Assert.Equal(4, Regex.Matches(output, "Please enter all of the fields").Count);
            Assert.Empty(Node("USERS"));
            Assert.Contains("entry ent1 (User ID): admin12345\n", Screen(output, "adminPage"));
        }

        [Fact]
        public void BadEmailIsRefusedAtSignUp()
        {
            var output = Run(SignUp.Select(c => c.Replace("ann@example.com", "ann.example.com")).ToArray());
            Assert.Contains("alert: Alert | Please enter a valid email ID | [OK]", output);
            // No MainPage screen follows the sign-up page, so the refusal kept the user on that
            // page.
            Assert.DoesNotContain("== MainPage", output.Substring(output.IndexOf("== signUpPage")));
            Assert.Empty(Node("USERS"));
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var wrong = Do("type password wrong", "click Sign In");
            // Wrong passwords are tried for Ann, for the admin and in the unlock popup; the admin
            // signs in with the right one in between, so adminPage shows but gridView3 never does.
            var output = Run(SignUp, SignIn.Take(1).ToArray(), wrong, Do("call createAdmin", "choose picker1 Admin Login", "type mailId admin12345"), wrong,
                Do("type password CHANGE_ME", "click Sign In", "tap Tap here to login as admin", "type ent1 admin12345", "type Password wrong", "click Login", "show"));
            Assert.Equal(3, Regex.Matches(output, "alert: Alert \\| No admin exists with this id").Count);
            Assert.DoesNotContain("== userPage", output);
            Assert.Contains("list gridView2:", Screen(output, "adminPage"));
            Assert.DoesNotContain("gridView3", Screen(output, "adminPage"));
        }

        [Fact]
        public void CancelledPickChangesNothing()
        {
            var output = Run(SignUp, SignIn, Upload(""), Do("show"));
            Assert.DoesNotContain("Uploaded the audio", output);
            Assert.Empty(Node("Audios"));
            Assert.False(Directory.Exists(Path.Combine(data, "audio-files.example")));
        }

        [Fact]
        public void PlayPauseFlipsTheIcon()
        {
            // screens[^3] is the screen printed when playerPage opened, followed by one show after
            // each btn1 click.
            var output = Run(AdminSignIn, Upload(Wav("tune", 25)), Do("select gridView2 1", "wait 1.1", "click btn1", "show", "click btn1", "show"));
            var screens = Screens(output, "playerPage");
            Assert.Contains("button btn1: Images/pause22.png", screens[^3]);
            Assert.Contains("button btn1: Images/play22.png", screens[^2]);
            Assert.Contains("button btn1: Images/pause22.png", screens[^1]);
        }

        [Fact]
        public void SliderAndStepsSeek()
        {
            // Sliding to 20 and waiting gives about 21; btn4 steps back 10 s to about 12 after its
            // wait, and btn6 steps forward 10 s to about 23, each checked within a 2-second range.
            var output = Run(AdminSignIn, Upload(Wav("tune", 25)),
                Do("select gridView2 1", "wait 1.1", "slide ProgressBar 20", "wait 1.1", "show", "click btn4", "wait 1.1", "show", "click btn6", "wait 1.1", "show"));
            var screens = Screens(output, "playerPage");
            Assert.InRange(Slider(screens[^3]), 20, 22);
            Assert.InRange(Slider(screens[^2]), 11, 13);
            Assert.InRange(Slider(screens[^1]), 22, 24);
        }
    }
}
