using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using PhaseOne.Plugin;
using PhaseOne.Plugin.ProcessSettings;
using Xunit;
using Plugin = VelnoVio.VelnoVio;

namespace VelnoVio.Tests
{
    public class VelnoVioTests : IClassFixture<ServiceFixture>, IDisposable
    {
        private readonly ServiceFixture _service;
        private readonly List<Plugin> _started = new List<Plugin>();

        public VelnoVioTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>Ends the plugins as Capture One's exit would, closing the icon that each holds open.</summary>
        public void Dispose()
        {
            // The list is never cleared. A test that calls this early, as the sign-in test does,
            // disposes the same streams again when xUnit calls it at the end.
            _started.ForEach(plugin => plugin.UploadToIxnoTec.Image.StreamSource.Dispose());
        }

        private Plugin Start()
        {
            _started.Add(new Plugin());
            return _started.Last();
        }

        /// <summary>
        /// The default "secret" matches the account the fixture gives the service; any other
        /// password is refused by it.
        /// </summary>
        private Plugin NewPlugin(string password = "secret")
        {
            var plugin = Start();
            ISettingsPlugin settings = plugin;
            settings.UpdateSettings("email", "me@example.com");
            settings.UpdateSettings("password", password);
            return plugin;
        }

        /// <summary>
        /// Lists each panel element by its Id, except LabelItems, which show their Label so that
        /// status texts such as "Logged in as ..." can be compared.
        /// </summary>
        private static string[] Panel(ISettingsPlugin settings) =>
            settings.GetSettings().SelectMany(g => g.Children).Select(e => e is LabelItem ? e.Label : e.Id).ToArray();

        /// <summary>
        /// Uses the field ids of the plugin's action form; both deduplication flags are off unless
        /// asked for.
        /// </summary>
        private static Dictionary<string, object> Form(string imageSet, bool skipNames = false, bool optical = false) =>
            new Dictionary<string, object>
            {
                ["image-set"] = imageSet, ["skip-duplicate-filenames"] = skipNames, ["optical-deduplication"] = optical
            };

        /// <summary>
        /// Each file goes in its own new random folder under the fixture folder, so several files
        /// can share a name, as the duplicate-filename test needs.
        /// </summary>
        private string Image(string name, string content)
        {
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_service.Folder, Path.GetRandomFileName()))
                .FullName, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Does what the host does, minus the form. Exactly one task is expected, the given values
        /// are copied into its Settings, and a missing callback becomes one that never cancels.
        /// </summary>
        private static PluginActionPublishResult Publish(Plugin plugin, PluginAction action, string[] files,
            Dictionary<string, object> form, ReportProgress progress = null)
        {
            var task = ((IFileHandlingPlugin) plugin).GetTasks(action, files).Single();
            foreach (var value in form)
            {
                task.Settings[value.Key] = value.Value;
            }

            return ((IPublishingPlugin) plugin).StartPublishingTask(task, progress ?? ((current, total, message) => false));
        }

        [Fact]
        public void OffersBothActionsWithTheIconForSelectedFilesOnly()
        {
            IPublishingPlugin plugin = NewPlugin();
            var actions = plugin.GetPublishingActions(2).ToArray();
            Assert.Equal(new[] {"uploadToIxnoTec", "prepareUscoRegistration"}, actions.Select(a => a.Identifier));
            Assert.Equal(new[] {"Upload selected image(s) to IxnoTec", "Prepare U.S. Copyright Office registration with IxnoTec"},
                actions.Select(a => a.Name));
            Assert.All(actions, a => Assert.NotNull(a.Image.StreamSource));
            // No action is offered when zero files are selected.
            Assert.Empty(plugin.GetPublishingActions(0));
        }

        [Fact]
        public void MakesOneTaskForEitherActionAndNoneForAnUnknownOne()
        {
            var plugin = NewPlugin();
            IFileHandlingPlugin files = plugin;
            foreach (var action in new[] {plugin.UploadToIxnoTec, plugin.PrepareUscoRegistration})
            {
                var task = files.GetTasks(action, new[] {"a.jpg"}).Single();
                Assert.Same(action, task.PluginAction);
                Assert.Equal(new[] {"a.jpg"}, task.Files);
            }

            // An action with an unknown identifier gets no task.
            Assert.Empty(files.GetTasks(new PluginAction("Other", "other"), new[] {"a.jpg"}));
        }

        [Fact]
        public void ActionSettingsAskTheTitleOnlyForTheRegistrationAndRefuseABlankImageSet()
        {
            var plugin = NewPlugin();
            IActionSettings form = plugin;
            string[] Ids(PluginAction action) => form.GetSettings(action, new Dictionary<string, object>())
                .SelectMany(g => g.Children).Select(e => e.Id).ToArray();
            Assert.Equal(new[] {"image-set", "skip-duplicate-filenames", "optical-deduplication"},
                Ids(plugin.UploadToIxnoTec));
            Assert.Equal(new[] {"image-set", "skip-duplicate-filenames", "optical-deduplication", "title-of-work"},
                Ids(plugin.PrepareUscoRegistration));
            // An image set that is only a space is refused, so blank includes whitespace. The
            // message is keyed by the field id.
            Assert.Equal("Please enter the name of the image set into which these images will be uploaded.",
                form.ValidateSettings(plugin.UploadToIxnoTec, Form(" ")).Messages["image-set"]);
            Assert.Empty(form.ValidateSettings(plugin.UploadToIxnoTec, Form("Set")).Messages);
        }

        [Fact]
        public void ExportsJpegAtQuality90WithALongEdgeOf3000PixelsAndShowsAllSettings()
        {
            var plugin = NewPlugin();
            IVariantProcessing processing = plugin;
            var settings = processing.GetProcessingSettingsForAction(plugin.UploadToIxnoTec);
            Assert.Equal(COProcessFileFormat.JPEG, settings["fileFormat"]);
            // The quality must be a boxed uint 90 and the length a boxed float 3000: Assert.Equal
            // compares these values through Equals, which also requires the same type.
            Assert.Equal(90u, settings["jpegQuality"]);
            Assert.Equal(COProcessScaleMethod.LongEdge, settings["scaleMethod"]);
            var longEdge = (IDictionary<string, object>) settings["longEdgeScale"];
            Assert.Equal(3000.0f, longEdge["length"]);
            Assert.Equal(COProcessSizeUnit.Pixel, longEdge["unit"]);
            Assert.Equal(ProcessingSettingsVisibility.Full,
                processing.GetProcessingSettingsVisibilityForAction(plugin.UploadToIxnoTec));
        }

        [Fact]
        public void SignInIsSavedEncryptedAndVerifiedByTheNextStart()
        {
            NewPlugin();
            // Calling Dispose here ends the first plugin, so the next Start can rely only on what
            // was saved to CaptureOneVelnoVio.json in the fixture folder.
            Dispose();
            var saved = File.ReadAllBytes(Path.Combine(_service.Folder, "CaptureOneVelnoVio.json"));
            // The password must not appear as plain UTF-8 text in the saved file.
            Assert.DoesNotContain("secret", Encoding.UTF8.GetString(saved));

            ISettingsPlugin next = Start();
            Assert.Equal(new[] {"logoutButton", "Logged in as me@example.com"}, Panel(next));
            Assert.True(next.HandleEvent(SettingsEvent.ButtonClicked, new ButtonItem("logoutButton", "Logout")));
            Assert.Equal(new[] {"email", "password", "loginButton", "You have logged out"}, Panel(next));
            next.UpdateSettings("email", "me@example.com");
            next.UpdateSettings("password", "secret");
            Assert.True(next.HandleEvent(SettingsEvent.ButtonClicked, new ButtonItem("loginButton", "Login")));
            Assert.Equal(new[] {"logoutButton", "Logged in as me@example.com"}, Panel(next));

            // With the address pointing at port 1, the service cannot confirm the saved sign-in. A
            // new plugin then shows the login fields with no status label instead of appearing
            // logged in.
            Dispose();
            Environment.SetEnvironmentVariable("IXNOTEC_URL", "http://127.0.0.1:1/");
            try
            {
                Assert.Equal(new[] {"email", "password", "loginButton"}, Panel(Start()));
            }
            finally
            {
                // Restored in finally because the environment is process-wide, and other tests
                // create plugins that read it.
                Environment.SetEnvironmentVariable("IXNOTEC_URL", _service.Address);
            }
        }

        [Fact]
        public void UploadPostsEachFileReportsProgressAndReturnsTheServiceAddress()
        {
            var plugin = NewPlugin();
            var steps = new List<string>();
            var result = Publish(plugin, plugin.UploadToIxnoTec, new[] {Image("a.jpg", "a"), Image("b.jpg", "b")},
                Form("Upload"), (current, total, message) =>
                {
                    steps.Add(current + "/" + total);
                    return false;
                });
            // Two files give exactly the reports 0/2 and 1/2; no 2/2 report is expected.
            Assert.Equal(new[] {"0/2", "1/2"}, steps);
            // The result points at the service root.
            Assert.Equal(_service.Address, result.Uri.AbsoluteUri);
            Assert.Matches(@"Upload\n  image \d+ a.jpg 1 bytes\n  image \d+ b.jpg 1 bytes\n", _service.Get(""));
        }

        [Fact]
        public void UploadSkipsDuplicateFilenamesAndOpticalDuplicatesAsTheFormSays()
        {
            var plugin = NewPlugin();
            // There are two files named one.jpg with different contents, and a two.jpg whose
            // content matches the first one.jpg. Skipping by name keeps the first one.jpg and
            // two.jpg. Skipping by content keeps both one.jpg files and drops two.jpg. The
            // lookahead (?!  ) checks that no third image line follows.
            var files = new[] {Image("one.jpg", "A"), Image("one.jpg", "B"), Image("two.jpg", "A")};
            Publish(plugin, plugin.UploadToIxnoTec, files, Form("Skip names", skipNames: true));
            Publish(plugin, plugin.UploadToIxnoTec, files, Form("Skip copies", optical: true));
            var listed = _service.Get("");
            Assert.Matches(@"Skip names\n  image \d+ one.jpg 1 bytes\n  image \d+ two.jpg 1 bytes\n(?!  )", listed);
            Assert.Matches(@"Skip copies\n  image \d+ one.jpg 1 bytes\n  image \d+ one.jpg 1 bytes\n(?!  )", listed);
        }

        [Fact]
        public void RegistrationUploadsTheImagesAndRecordsThemUnderTheTitle()
        {
            var plugin = NewPlugin();
            var form = Form("Registration");
            form["title-of-work"] = "Harbour at dawn";
            // This is the page checked when publishing throws Win32Exception. The service numbers
            // registrations from 1 in order, and only this test creates one.
            var page = "usco_registration/1";
            try
            {
                // The page path is the result address with the service address removed, for
                // example "usco_registration/1".
                page = Publish(plugin, plugin.PrepareUscoRegistration, new[] {Image("c.jpg", "c")}, form).Uri
                    .AbsoluteUri.Substring(_service.Address.Length);
            }
            catch (Win32Exception)
            {
                // Mono 6.8 cannot open the page through the shell
            }

            Assert.Matches(@"^registration 1 Harbour at dawn\n  image \d+ c.jpg 1 bytes\n$", _service.Get(page));
        }

        [Fact]
        public void PublishingNoFilesIsRefused()
        {
            var plugin = NewPlugin();
            // An empty file list must throw ArgumentException.
            Assert.Throws<ArgumentException>(() =>
                Publish(plugin, plugin.UploadToIxnoTec, new string[0], Form("None")));
        }

        [Fact]
        public void CancellingInTheProgressStopsTheUpload()
        {
            var plugin = NewPlugin();
            Assert.Throws<PluginOperationCancelled>(() => Publish(plugin, plugin.UploadToIxnoTec,
                new[] {Image("d.jpg", "d")}, Form("Cancelled"), (current, total, message) => true));
            // A callback that cancels at the first report must make publishing throw
            // PluginOperationCancelled and leave no "Cancelled" image set in the listing.
            Assert.DoesNotContain("Cancelled", _service.Get(""));
        }

        [Fact]
        public void AWrongPasswordIsRefusedOnUploadAndOnLogin()
        {
            var plugin = NewPlugin("wrong");
            // The wrong password makes the upload fail with a PluginException naming the file and
            // ERR2. Then the login button with the same credentials leaves the login fields
            // showing, with "Login failed".
            Assert.Equal("Could not upload e.jpg (ERR2)", Assert.Throws<PluginException>(() =>
                Publish(plugin, plugin.UploadToIxnoTec, new[] {Image("e.jpg", "e")}, Form("Refused"))).Message);
            ISettingsPlugin settings = plugin;
            settings.HandleEvent(SettingsEvent.ButtonClicked, new ButtonItem("loginButton", "Login"));
            Assert.Equal(new[] {"email", "password", "loginButton", "Login failed"}, Panel(settings));
        }
    }
}
