using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using PhaseOne.Plugin;

namespace VelnoVio
{
    public class VelnoVio : IPublishingPlugin, IFileHandlingPlugin, IActionSettings, IVariantProcessing,
        ISettingsPlugin
    {
        /// <summary>
        /// Serialized to JSON by SaveSettings and read back by LoadSettings; both values are also
        /// sent as plain form or JSON fields with every request to the service.
        /// </summary>
        public class PersistentSettings
        {
            public string Email { get; set; }
            public string Password { get; set; }

            /// <summary>
            /// Shows the e-mail but only the password length, so console logs carry no password
            /// text; a null password prints an empty length.
            /// </summary>
            public override string ToString()
            {
                return string.Format("PersistentSettings[ email: {0} pwlen: {1} ]", Email, Password?.Length);
            }
        }

        /// <summary>
        /// Selects the extra controls on the settings page. VerifyLogin only ever sets ShowNothing
        /// or ShowLoginOk, while HandleEvent sets the failed and logged-out states.
        /// </summary>
        public enum LoginStatus
        {
            ShowNothing,
            ShowLoginOk,
            ShowLoginFailed,
            ShowLogoutOk,
        }

        public readonly PluginAction UploadToIxnoTec;
        public readonly PluginAction PrepareUscoRegistration;

        /// <summary>
        /// Static, so all instances share one client; each constructor call replaces it and sets
        /// its base address again.
        /// </summary>
        private static HttpClient _sharedClient;

        /// <summary>
        /// Starts as ShowNothing, the enum's default value, until the constructor's VerifyLogin
        /// call sets it.
        /// </summary>
        public LoginStatus AuthorizationStatus;

        /// <summary>
        /// Loads the action icon into a WPF bitmap that decodes from the opened stream; File.Open
        /// throws if the file is missing.
        /// </summary>
        private static BitmapImage GetImage(String argPath)
        {
            Stream imageStreamSource = File.Open(argPath, FileMode.Open);

            // Create image object
            BitmapImage objBitmapImage = new BitmapImage();

            // Set Properties

            objBitmapImage.BeginInit();
            objBitmapImage.StreamSource = imageStreamSource;
            objBitmapImage.EndInit();
            return objBitmapImage;
        }

        /// <summary>
        /// Replaced as a whole by LoadSettings when a saved file can be read; otherwise it keeps
        /// this instance, whose e-mail and password are null.
        /// </summary>
        public PersistentSettings Settings = new PersistentSettings();

        /// <summary>
        /// Order matters: settings must load before VerifyLogin so the stored credentials are sent,
        /// and the client must exist before VerifyLogin uses it.
        /// </summary>
        public VelnoVio()
        {
            Console.Out.WriteLine("VelnoVio");

            LoadSettings();

            _sharedClient = new HttpClient();
            // An environment variable can override the service address. Relative paths such as
            // api/v1/tool/upload_image resolve against it, which only appends them when the
            // address ends with a slash.
            _sharedClient.BaseAddress =
                new Uri(Environment.GetEnvironmentVariable("IXNOTEC_URL") ?? "https://www.ixnotec.com/");

            // Blocks the constructor for up to a minute while the stored credentials are checked.
            VerifyLogin();

            // The icon path is relative to the process's current directory, and the same bitmap is
            // shared by both actions.
            var icon = GetImage(Environment.CurrentDirectory + "/actionIcon.png");

            UploadToIxnoTec =
                new PluginAction(
                    "Upload selected image(s) to IxnoTec",
                    "uploadToIxnoTec")
                {
                    Image = icon
                };

            PrepareUscoRegistration =
                new PluginAction(
                    "Prepare U.S. Copyright Office registration with IxnoTec",
                    "prepareUscoRegistration")
                {
                    Image = icon
                };
        }


        /// <summary>
        /// Offers both actions only when at least one file is selected; with zero files the host
        /// gets an empty list.
        /// </summary>
        IEnumerable<PluginAction> IPublishingPlugin.GetPublishingActions(int argFilesAmount)
        {
            return argFilesAmount > 0
                ? new PluginAction[]
                {
                    UploadToIxnoTec,
                    PrepareUscoRegistration
                }
                : new PluginAction[]
                {
                };
        }

        /// <summary>
        /// Bundles every file into a single task with a fresh GUID, so one StartPublishingTask call
        /// handles the whole selection; an unknown identifier yields no tasks.
        /// </summary>
        IEnumerable<FileHandlingPluginTask> IFileHandlingPlugin.GetTasks(PluginAction argPluginAction,
            IEnumerable<string> argFiles)
        {
            if (argPluginAction.Identifier == UploadToIxnoTec.Identifier ||
                argPluginAction.Identifier == PrepareUscoRegistration.Identifier)
            {
                return
                    new FileHandlingPluginTask[]
                    {
                        new FileHandlingPluginTask(Guid.NewGuid(), argPluginAction, argFiles)
                    };
            }

            Console.Out.WriteLine("INVALID IDENTIFIER: " + argPluginAction.Identifier);

            return new FileHandlingPluginTask[]
            {
            };
        }

        /// <summary>
        /// Uploads the files one at a time, collecting the numeric id the service returns for each.
        /// Any failure throws and ends the batch, so files before the failing one stay uploaded.
        /// For the registration action, the ids then go together in a second request. The result is
        /// the service base address, or the address returned by the registration request.
        /// </summary>
        PluginActionPublishResult IPublishingPlugin.StartPublishingTask(FileHandlingPluginTask argPluginTask,
            ReportProgress argProgress)
        {
            if ((argPluginTask.PluginAction.Identifier == UploadToIxnoTec.Identifier) ||
                (argPluginTask.PluginAction.Identifier == PrepareUscoRegistration.Identifier))
            {
                // An empty file list throws before any request is made.
                if (!argPluginTask.Files.Any())
                {
                    throw new ArgumentException("no files");
                }

                // gather plugin settings into local vars:

                bool opticalDeduplication = false;
                // These values apply only when the host passes no setting of the expected type;
                // GetSettings supplies its own initial values for the page.
                bool skipDuplicateFilenames = false;
                string imageSet = "Uploaded From CaptureOne";
                {
                    if (argPluginTask.Settings.TryGetValue("optical-deduplication", out var opticalValue) &&
                        opticalValue is bool)
                    {
                        opticalDeduplication = (bool) opticalValue;
                    }

                    if (argPluginTask.Settings.TryGetValue("skip-duplicate-filenames", out var skipValue) &&
                        skipValue is bool)
                    {
                        skipDuplicateFilenames = (bool) skipValue;
                    }

                    if (argPluginTask.Settings.TryGetValue("image-set", out var imageSetValue) &&
                        imageSetValue is string)
                    {
                        imageSet = (string) imageSetValue;
                    }
                }

                string[] files = argPluginTask.Files.ToArray();

                List<string> imageIds = new List<string>();

                for (int i = 0; i < files.Length; i++)
                {
                    Console.Out.WriteLine("publishing " + files[i] + " started...");

                    // The callback gets a zero-based index and the total, so the first of three
                    // files reports 0 of 3; a true return means the user cancelled.
                    bool cancelled = argProgress.Invoke(i, files.Length, "Publishing " + files[i] + ")");

                    if (cancelled)
                    {
                        throw new PluginOperationCancelled();
                    }

                    // Opened read-only with FileShare.Read so other readers can keep the file open
                    // during the upload.
                    StreamContent streamContent =
                        new StreamContent(File.Open(files[i], FileMode.Open, FileAccess.Read, FileShare.Read));

                    MultipartFormDataContent formData = new MultipartFormDataContent();

                    // N.B.! Email and password aren't needed unless the user is
                    // not logged in with a session cookie already.
                    formData.Add(new StringContent(Settings.Email), "tooluser");
                    formData.Add(new StringContent(Settings.Password), "toolpw");
                    // The service receives each flag as "1" or "0".
                    formData.Add(new StringContent(opticalDeduplication ? "1" : "0"), "qopt");
                    formData.Add(new StringContent(skipDuplicateFilenames ? "1" : "0"), "sfed");
                    formData.Add(new StringContent(imageSet), "imageset");

                    string fileName = Path.GetFileName(files[i]);
                    // The file part carries only the file name, never the directory.
                    formData.Add(streamContent, "image", fileName);

                    // Execute the request asynchronously
                    Task<HttpResponseMessage> requestTask =
                        _sharedClient.PostAsync("api/v1/tool/upload_image", formData);

                    // A timeout gives ERR1. If the request itself fails, Wait throws an
                    // AggregateException instead of any of these PluginExceptions.
                    if (!requestTask.Wait(TimeSpan.FromMinutes(1)))
                    {
                        throw new PluginException("Could not upload " + fileName + " (ERR1)");
                    }

                    // Check if the request was successful
                    if (!requestTask.Result.IsSuccessStatusCode)
                    {
                        throw new PluginException("Could not upload " + fileName + " (ERR2)");
                    }

                    Task<string> messageTask = requestTask.Result.Content.ReadAsStringAsync();
                    if (!messageTask.Wait(TimeSpan.FromMinutes(1)))
                    {
                        throw new PluginException("Could not upload " + fileName + " (ERR3)");
                    }

                    // The body must be exactly three space-separated tokens: "OK 15 3" gives code
                    // OK and id 15. The third number is matched but not used.
                    Match match = Regex.Match(messageTask.Result, @"^([^ ]+) ([0-9]+) ([0-9]+)$",
                        RegexOptions.IgnoreCase);
                    if (!match.Success)
                    {
                        throw new PluginException("Could not upload " + fileName + " (ERR4)");
                    }

                    string code = match.Groups[1].Value;
                    // This comparison is case-sensitive even though the pattern uses IgnoreCase,
                    // so a body starting with "ok" ends in ERR5.
                    if (code != "OK")
                    {
                        throw new PluginException("Could not upload " + fileName + " (ERR5)");
                    }

                    // Ids are kept as strings, in upload order.
                    imageIds.Add(match.Groups[2].Value);
                }

                Console.Out.WriteLine("File IDs: " + string.Join(", ", imageIds));

                // A plain upload returns the service base address as its result.
                var url = _sharedClient.BaseAddress;
                if (argPluginTask.PluginAction.Identifier == PrepareUscoRegistration.Identifier)
                {
                    String titleOfWork = "";

                    // The title stays empty when the setting is missing or is not a string.
                    if (argPluginTask.Settings.TryGetValue("title-of-work", out var titleValue) && titleValue is string)
                    {
                        titleOfWork = (string) titleValue;
                    }

                    MultipartFormDataContent formData = new MultipartFormDataContent();

                    // N.B.! Email and password aren't needed unless the user is
                    // not logged in with a session cookie already.
                    formData.Add(new StringContent(Settings.Email), "tooluser");
                    formData.Add(new StringContent(Settings.Password),
                        "toolpw");
                    formData.Add(new StringContent(titleOfWork), "title");

                    // Add a value positive integer for each "name"="image_ids[]" form field
                    foreach (string imageId in imageIds)
                    {
                        // Repeating the "image_ids[]" field sends every id under one name, in the
                        // order the files were uploaded.
                        formData.Add(new StringContent(imageId), "image_ids[]");
                    }

                    Console.Out.WriteLine(string.Format("formData: {0}", formData));

                    // Execute the request asynchronously
                    Task<HttpResponseMessage> requestTask =
                        _sharedClient.PostAsync("api/v1/tool/create_usco_registration",
                            formData);

                    if (!requestTask.Wait(TimeSpan.FromMinutes(1)))
                    {
                        throw new PluginException("Could not create USCO Registration (ERR1)");
                    }

                    // Check if the request was successful
                    if (!requestTask.Result.IsSuccessStatusCode)
                    {
                        throw new PluginException("Could not create USCO Registration (ERR2)");
                    }

                    Task<string> messageTask = requestTask.Result.Content.ReadAsStringAsync();
                    if (!messageTask.Wait(TimeSpan.FromMinutes(1)))
                    {
                        throw new PluginException("Could not create USCO Registration (ERR3)");
                    }

                    // The body is a code, one space, then the rest of the line as the address. The
                    // address must be absolute, or the Uri constructor below throws
                    // UriFormatException.
                    Match match = Regex.Match(messageTask.Result, @"^([^ ]+) (.+)$", RegexOptions.IgnoreCase);
                    if (!match.Success)
                    {
                        throw new PluginException("Could not create USCO Registration (ERR4)");
                    }

                    string code = match.Groups[1].Value;
                    if (code != "OK")
                    {
                        throw new PluginException("Could not create USCO Registration (ERR5)");
                    }

                    string submitUrl = match.Groups[2].Value;
                    url = new Uri(submitUrl);

                    // UseShellExecute lets the operating system open the address with its
                    // registered handler; on .NET Core it defaults to false, and Process.Start
                    // could not launch an address that way.
                    Process.Start(new ProcessStartInfo()
                    {
                        FileName = url.AbsoluteUri,
                        UseShellExecute = true
                    });
                }

                return new PluginActionPublishResult(url);
            }

            // Any action other than the two offered ends here with an exception.
            throw new ArgumentException("Unknown action");
        }

        /// <summary>
        /// Builds one group whose keys must match those read by StartPublishingTask and
        /// ValidateSettings; the title field appears only for the registration action.
        /// </summary>
        IEnumerable<ElementsGroup> IActionSettings.GetSettings(PluginAction argAction,
            IDictionary<string, object> argCurrentValues)
        {
            var children = new List<Element>
            {
                new TextItem("image-set", "Image Set")
                {
                    Value = "Uploaded from CaptureOne"
                },
                new BoolItem("skip-duplicate-filenames", "Skip Duplicate Filenames", true),
                new BoolItem("optical-deduplication", "Perform a conservative optical de-duplication search.",
                    true),
            };
            if (argAction.Identifier == PrepareUscoRegistration.Identifier)
            {
                children.Add(new TextItem("title-of-work", "Title of Work")
                {
                    Value = ""
                });
            }

            return new ElementsGroup[]
            {
                new ElementsGroup("group1", "Options 1", children.ToArray())
            };
        }

        /// <summary>
        /// Ignores every change and always returns false.
        /// </summary>
        bool IActionSettings.UpdateSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues,
            string argUpdatedKey, object argUpdatedValue)
        {
            return false;
        }

        /// <summary>
        /// Checks only image-set. It passes when the value is a string with at least one
        /// non-whitespace character, so a missing key or "   " fails. The registration title is not
        /// checked.
        /// </summary>
        ValidationResult IActionSettings.ValidateSettings(PluginAction argAction,
            IDictionary<string, object> argSettings)
        {
            bool valid = false;

            if (argSettings.TryGetValue("image-set", out var v))
            {
                if (v is string s)
                {
                    if (s.Trim().Length > 0)
                    {
                        valid = true;
                    }
                }
            }

            if (!valid)
            {
                var msgs = new Dictionary<string, string>();
                msgs.Add("image-set", "Please enter the name of the image set into which these images will be uploaded.");
                return new ValidationResult(msgs);
            }

            return new ValidationResult();
        }

        /// <summary>
        /// Has the host render each variant as JPEG at quality 90 with annotations and all
        /// keywords. The long edge is scaled to 3000 pixels but never enlarged, so a 2000-pixel
        /// image stays at 2000.
        /// </summary>
        IDictionary<string, object> IVariantProcessing.GetProcessingSettingsForAction(PluginAction argAction)
        {
            var result = new Dictionary<string, object>();

            result["COSupportedFileFormats"] = new PhaseOne.Plugin.ProcessSettings.COProcessFileFormat[]
            {
                PhaseOne.Plugin.ProcessSettings.COProcessFileFormat.JPEG,
            };

            result["fileFormat"] = PhaseOne.Plugin.ProcessSettings.COProcessFileFormat.JPEG;
            // The cast stores the boxed value as a uint rather than an int.
            result["jpegQuality"] = (uint) 90;
            result["includeAnnotations"] = true;
            result["includeKeywordsMetadata"] = PhaseOne.Plugin.ProcessSettings.COProcessMetadataIncludeKeywords.All;
            result["scaleMethod"] = PhaseOne.Plugin.ProcessSettings.COProcessScaleMethod.LongEdge;
            result["neverUpscale"] = true;
            result["longEdgeScale"] = new Dictionary<string, object>()
            {
                ["length"] = 3000.0f,
                ["unit"] = PhaseOne.Plugin.ProcessSettings.COProcessSizeUnit.Pixel,
            };

            return result;
        }

        ProcessingSettingsVisibility IVariantProcessing.GetProcessingSettingsVisibilityForAction(PluginAction argAction)
        {
            return ProcessingSettingsVisibility.Full;
        }

        /// <summary>
        /// Posts the stored credentials as JSON and checks only the status code, ignoring the body.
        /// A reply within one minute with a success code counts as logged in. A timeout, an error
        /// status, or a network fault (caught as AggregateException from Wait) counts as not logged
        /// in. Failure sets ShowNothing; HandleEvent turns that into ShowLoginFailed when the Login
        /// button started the check.
        /// </summary>
        public void VerifyLogin()
        {
            var jsonContent = new StringContent(
                JsonSerializer.Serialize(new {tooluser = Settings.Email, toolpw = Settings.Password}), Encoding.UTF8,
                "application/json");
            var loginTask = _sharedClient.PostAsync("api/v1/tool/verify_login",
                jsonContent);
            bool loggedIn;
            try
            {
                loggedIn = loginTask.Wait(TimeSpan.FromMinutes(1)) && loginTask.Result.IsSuccessStatusCode;
            }
            catch (AggregateException)
            {
                loggedIn = false;
            }

            if (loggedIn)
            {
                AuthorizationStatus = LoginStatus.ShowLoginOk;
                Console.Out.WriteLine("verifyLogin -> OK");
            }
            else
            {
                AuthorizationStatus = LoginStatus.ShowNothing;
                Console.Out.WriteLine("verifyLogin -> failure");
            }
        }

        /// <summary>
        /// Lives in the user's roaming application-data folder; despite the .json name, the file
        /// holds encrypted bytes.
        /// </summary>
        private static string GetSettingsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CaptureOneVelnoVio.json");
        }

        /// <summary>
        /// Any failure is swallowed and leaves Settings unchanged: a missing file, bytes that will
        /// not decrypt, or invalid JSON. A file holding JSON null sets Settings to null, which the
        /// ?. in the log line tolerates.
        /// </summary>
        public void LoadSettings()
        {
            try
            {
                var encryptedBytes = File.ReadAllBytes(GetSettingsPath());
                // CurrentUser scope means only the same Windows account can decrypt; a file from
                // another account fails here and is silently ignored.
                var decryptedBytes =
                    ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                var jsonSettings = Encoding.UTF8.GetString(decryptedBytes);
                Settings = JsonSerializer.Deserialize<PersistentSettings>(jsonSettings);
            }
            catch (Exception)
            {
            }

            Console.Out.WriteLine("loadSettings:" + Settings?.ToString());
        }

        /// <summary>
        /// Inverse of LoadSettings: serialize, encrypt for the current user, then overwrite the
        /// file. Exceptions here are not caught, so they reach the caller.
        /// </summary>
        public void SaveSettings()
        {
            Console.Out.WriteLine("saveSettings:" + Settings?.ToString());

            var jsonSettings = JsonSerializer.Serialize(Settings);
            var bytes = Encoding.UTF8.GetBytes(jsonSettings);
            var encryptedBytes =
                ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(GetSettingsPath(), encryptedBytes);

            Console.Out.WriteLine("saveSettings -> OK");
        }

        /// <summary>
        /// Shows the login form while logged out, with a status label after a failed login or a
        /// logout; while logged in it shows only the logout button and a label with the e-mail.
        /// </summary>
        IEnumerable<ElementsGroup> ISettingsPlugin.GetSettings()
        {
            var ch = new List<Element>();

            var l_email = new TextItem("email", "E-Mail");
            l_email.Value = Settings.Email;

            var l_password = new PasswordItem("password", "Password");
            // NetworkCredential turns the stored plain string into the SecureString that the
            // password item holds.
            l_password.Value = new NetworkCredential("", Settings.Password).SecurePassword;

            var l_login_button = new ButtonItem("loginButton", "Login");
            var l_logout_button = new ButtonItem("logoutButton", "Logout");

            switch (AuthorizationStatus)
            {
                case LoginStatus.ShowNothing:
                    ch.Add(l_email);
                    ch.Add(l_password);
                    ch.Add(l_login_button);
                    break;

                case LoginStatus.ShowLoginOk:
                    var l_status_shown_ok = new LabelItem("label", "Logged in as " + l_email.Value);
                    ch.Add(l_logout_button);
                    ch.Add(l_status_shown_ok);
                    break;

                case LoginStatus.ShowLoginFailed:
                    var l_status_shown_failed = new LabelItem("label", "Login failed");
                    ch.Add(l_email);
                    ch.Add(l_password);
                    ch.Add(l_login_button);
                    ch.Add(l_status_shown_failed);
                    break;

                case LoginStatus.ShowLogoutOk:
                    var l_status_shown_logout_ok = new LabelItem("label", "You have logged out");
                    ch.Add(l_email);
                    ch.Add(l_password);
                    ch.Add(l_login_button);
                    ch.Add(l_status_shown_logout_ok);
                    break;

                // Reached only by a status value outside the four defined members.
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return new ElementsGroup[]
                {new ElementsGroup("settings", "", ch.ToArray())};
        }

        /// <summary>
        /// Each e-mail or password update rewrites the encrypted file at once, but the new
        /// credentials are not checked until Login is pressed; the method returns false for every
        /// key.
        /// </summary>
        bool ISettingsPlugin.UpdateSettings(string argKey, object argValue)
        {
            if (argKey == "email")
            {
                // Throws InvalidCastException if the host passes a value that is not a string.
                Settings.Email = (string) argValue;
                SaveSettings();
            }

            if (argKey == "password")
            {
                Settings.Password = (string) argValue;
                SaveSettings();
            }

            return false;
        }

        /// <summary>
        /// Login re-runs VerifyLogin with the stored credentials. Logout is purely local: it sends
        /// no request, clears both credentials and saves them. Both return true; any other item
        /// returns false.
        /// </summary>
        bool ISettingsPlugin.HandleEvent(SettingsEvent argSettingsEvent, Item argItem)
        {
            var button = argItem as ButtonItem;
            if (button.Id == "loginButton")
            {
                Console.Out.WriteLine("authenticating user...");

                VerifyLogin();
                if (AuthorizationStatus == LoginStatus.ShowLoginOk)
                {
                    Console.Out.WriteLine("user authenticated");
                }
                else
                {
                    // VerifyLogin only reports ShowNothing, so the failed state is set here to
                    // make the page show the failure label.
                    AuthorizationStatus = LoginStatus.ShowLoginFailed;
                    Console.Out.WriteLine("authentication failed");
                }

                return true;
            }

            if (button.Id == "logoutButton")
            {
                Console.Out.WriteLine("logging out...");

                AuthorizationStatus = LoginStatus.ShowLogoutOk;

                Settings.Email = "";
                Settings.Password = "";
                SaveSettings();

                return true;
            }

            return false;
        }
    }
}
