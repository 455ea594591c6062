// Plays Capture One's part for the VelnoVio plugin: starts it in its output folder as Capture One does, then runs
// the commands read from standard input, one a line (see README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using PhaseOne.Plugin;

namespace CaptureOneHost
{
    internal static class Program
    {
        private static void Main()
        {
            // The caller's folder is kept before the working folder changes, so file names given
            // to publish are still resolved against the folder where the host was started.
            var startFolder = Environment.CurrentDirectory;
            // Maps the host's build output folder to the plugin's by swapping the
            // example/CaptureOneHost path part for src/VelnoVio. manifest.xml and the plugin
            // assembly are then read relative to that folder.
            Environment.CurrentDirectory =
                AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("example", "CaptureOneHost"),
                    Path.Combine("src", "VelnoVio"));
            // The manifest's entryPoint text names both the assembly file (entryPoint + ".dll")
            // and the exported type to create. Single throws if no exported type has that name, or
            // if more than one does.
            var entryPoint = XDocument.Load("manifest.xml").Root.Element("entryPoint").Value;
            var plugin = Activator.CreateInstance(Assembly.LoadFrom(Path.GetFullPath(entryPoint + ".dll"))
                .GetExportedTypes().Single(type => type.Name == entryPoint));
            // The same instance is later cast to the publishing, file-handling, processing and
            // action-settings interfaces, so it must implement all of them.
            var preferences = (ISettingsPlugin) plugin;

            string line;
            // Input ends at the end of the stream or at a line that is exactly "quit". An empty
            // line, or one whose first word is unknown, does nothing.
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                var words = line.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                switch (words.FirstOrDefault())
                {
                    case "prefs":
                        ShowPanel(preferences);
                        break;
                    case "set":
                        // The value is every word after the key, joined by single spaces, so "set
                        // email a  b" gives "a b": runs of spaces collapse because empty entries
                        // were dropped. A missing key throws IndexOutOfRangeException, which ends
                        // the host.
                        preferences.UpdateSettings(words[1], string.Join(" ", words.Skip(2)));
                        break;
                    case "click":
                        // Finds the button by Id among the children of all groups and passes that
                        // instance. Single throws if no button matches or several do. The panel is
                        // printed again afterwards because a click can change it.
                        preferences.HandleEvent(SettingsEvent.ButtonClicked, preferences.GetSettings()
                            .SelectMany(group => group.Children).OfType<ButtonItem>().Single(b => b.Id == words[1]));
                        ShowPanel(preferences);
                        break;
                    case "publish":
                        Publish(plugin, words[1], words.Skip(2), startFolder);
                        break;
                }
            }
        }

        private static void ShowPanel(ISettingsPlugin preferences)
        {
            // Groups are flattened and only their children are printed, one line each with the
            // type name, Id, quoted Label and value.
            foreach (var element in preferences.GetSettings().SelectMany(group => group.Children))
            {
                // A password prints only its length, so a 6-character SecureString shows "6
                // characters". Buttons and labels print an empty value.
                var value = element is TextItem text ? text.Value
                    : element is PasswordItem password ? password.Value.Length + " characters"
                    : element is BoolItem flag ? flag.Value.ToString() : "";
                Console.WriteLine($"{element.GetType().Name} {element.Id} \"{element.Label}\" {value}");
            }
        }

        /// <summary>
        /// Formats an export setting. Nested dictionaries recurse as "{key = value, ...}", other
        /// non-string sequences are joined with commas, and any other value uses ToString, so a
        /// null value throws.
        /// </summary>
        private static string Show(object value) =>
            value is IDictionary<string, object> fields
                ? "{" + string.Join(", ", fields.Select(field => field.Key + " = " + Show(field.Value))) + "}"
                : value is IEnumerable values && !(value is string) ? string.Join(", ", values.Cast<object>())
                : value.ToString();

        /// <summary>Files come first, then KEY=VALUE pairs; words after a pair belong to its value.</summary>
        private static void Publish(object plugin, string actionId, IEnumerable<string> words, string startFolder)
        {
            var files = new List<string>();
            var given = new Dictionary<string, string>();
            string key = null;
            // Example: "a.jpg b.jpg set=My Set" gives two files and set = "My Set". A word with
            // '=' starts a new pair and is split at its first '='. After the first pair, words
            // without '=' are appended to the last key and are never taken as files.
            foreach (var word in words)
            {
                if (word.Contains("="))
                {
                    key = word.Substring(0, word.IndexOf('='));
                    given[key] = word.Substring(key.Length + 1);
                }
                else if (key != null) given[key] += " " + word;
                else files.Add(Path.GetFullPath(Path.Combine(startFolder, word)));
            }

            // Every offered action is printed before the requested one is looked up, so an unknown
            // id still shows which actions were available.
            var actions = ((IPublishingPlugin) plugin).GetPublishingActions(files.Count).ToList();
            actions.ForEach(offered => Console.WriteLine($"action {offered.Identifier} \"{offered.Name}\""));
            var action = actions.FirstOrDefault(offered => offered.Identifier == actionId);
            if (action == null)
            {
                Console.WriteLine("not offered: " + actionId);
                return;
            }

            var processing = (IVariantProcessing) plugin;
            foreach (var setting in processing.GetProcessingSettingsForAction(action))
            {
                Console.WriteLine($"export {setting.Key} = {Show(setting.Value)}");
            }

            Console.WriteLine("export settings shown: " + processing.GetProcessingSettingsVisibilityForAction(action));

            var form = (IActionSettings) plugin;
            var values = new Dictionary<string, object>();
            // Starts from an empty values dictionary. Each item's own value is recorded first,
            // then replaced by a given pair and reported through UpdateSettings, so the plugin
            // receives changes in form order. Items that are neither BoolItem nor TextItem throw
            // InvalidCastException.
            foreach (var item in form.GetSettings(action, values).SelectMany(group => group.Children))
            {
                values[item.Id] = item is BoolItem flag ? (object) flag.Value : ((TextItem) item).Value;
                if (given.TryGetValue(item.Id, out var entered))
                {
                    // A BoolItem value must parse as true or false, in any letter case; otherwise
                    // bool.Parse throws and the host ends.
                    values[item.Id] = item is BoolItem ? (object) bool.Parse(entered) : entered;
                    form.UpdateSettings(action, values, item.Id, values[item.Id]);
                }
            }

            var refused = form.ValidateSettings(action, values).Messages;
            foreach (var message in refused)
            {
                Console.WriteLine($"refused {message.Key}: {message.Value}");
            }

            // Nothing is published if validation returned any message.
            if (refused.Count > 0)
            {
                return;
            }

            // Every task gets a copy of all form values in its Settings before it starts.
            foreach (var task in ((IFileHandlingPlugin) plugin).GetTasks(action, files))
            {
                foreach (var value in values)
                {
                    task.Settings[value.Key] = value.Value;
                }

                try
                {
                    // The callback prints each report and always returns false, so it never
                    // cancels.
                    var result = ((IPublishingPlugin) plugin).StartPublishingTask(task, (current, total, message) =>
                    {
                        Console.WriteLine($"progress {current}/{total} {message}");
                        return false;
                    });
                    Console.WriteLine("published: " + result.Uri);
                }
                catch (Exception error)
                {
                    // A failing task prints its message, and the loop goes on with the next task.
                    Console.WriteLine("error: " + error.Message);
                }
            }
        }
    }
}
