// Stand-in for Capture One's plugin SDK (PhaseOne.Plugin), which ships with Capture One and is not here.
// Plain data holders with only the members that VelnoVio and the example host call.
using System;
using System.Collections.Generic;
using System.Security;
using System.Windows.Media.Imaging;

namespace PhaseOne.Plugin
{
    public interface IPublishingPlugin
    {
        IEnumerable<PluginAction> GetPublishingActions(int argFilesAmount);
        PluginActionPublishResult StartPublishingTask(FileHandlingPluginTask argPluginTask, ReportProgress argProgress);
    }

    public interface IFileHandlingPlugin
    {
        IEnumerable<FileHandlingPluginTask> GetTasks(PluginAction argPluginAction, IEnumerable<string> argFiles);
    }

    public interface IActionSettings
    {
        IEnumerable<ElementsGroup> GetSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues);
        bool UpdateSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues,
            string argUpdatedKey, object argUpdatedValue);
        ValidationResult ValidateSettings(PluginAction argAction, IDictionary<string, object> argSettings);
    }

    public interface IVariantProcessing
    {
        IDictionary<string, object> GetProcessingSettingsForAction(PluginAction argAction);
        ProcessingSettingsVisibility GetProcessingSettingsVisibilityForAction(PluginAction argAction);
    }

    public interface ISettingsPlugin
    {
        IEnumerable<ElementsGroup> GetSettings();
        bool UpdateSettings(string argKey, object argValue);
        bool HandleEvent(SettingsEvent argSettingsEvent, Item argItem);
    }

    /// <summary>Answers true when the user cancelled.</summary>
    public delegate bool ReportProgress(int argCurrent, int argTotal, string argMessage);

    public class PluginAction
    {
        public PluginAction(string argName, string argIdentifier)
        {
            Name = argName;
            Identifier = argIdentifier;
        }

        public string Name { get; }
        public string Identifier { get; }
        public BitmapImage Image { get; set; }
    }

    public class FileHandlingPluginTask
    {
        public FileHandlingPluginTask(Guid argId, PluginAction argAction, IEnumerable<string> argFiles)
        {
            PluginAction = argAction;
            Files = argFiles;
        }

        public PluginAction PluginAction { get; }
        public IEnumerable<string> Files { get; }
        public IDictionary<string, object> Settings { get; } = new Dictionary<string, object>();
    }

    public class PluginActionPublishResult
    {
        public PluginActionPublishResult(Uri argUri)
        {
            Uri = argUri;
        }

        public Uri Uri { get; }
    }

    public class PluginException : Exception
    {
        public PluginException(string argMessage) : base(argMessage)
        {
        }
    }

    public class PluginOperationCancelled : Exception
    {
    }

    public abstract class Element
    {
        protected Element(string argId, string argLabel)
        {
            Id = argId;
            Label = argLabel;
        }

        public string Id { get; }
        public string Label { get; }
    }

    public class ElementsGroup : Element
    {
        public ElementsGroup(string argId, string argLabel, Element[] argChildren) : base(argId, argLabel)
        {
            Children = argChildren;
        }

        public Element[] Children { get; }
    }

    public abstract class Item : Element
    {
        protected Item(string argId, string argLabel) : base(argId, argLabel)
        {
        }
    }

    public class TextItem : Item
    {
        public TextItem(string argId, string argLabel) : base(argId, argLabel)
        {
        }

        public string Value { get; set; }
    }

    public class BoolItem : Item
    {
        public BoolItem(string argId, string argLabel, bool argValue) : base(argId, argLabel)
        {
            Value = argValue;
        }

        public bool Value { get; set; }
    }

    public class PasswordItem : Item
    {
        public PasswordItem(string argId, string argLabel) : base(argId, argLabel)
        {
        }

        public SecureString Value { get; set; }
    }

    public class ButtonItem : Item
    {
        public ButtonItem(string argId, string argLabel) : base(argId, argLabel)
        {
        }
    }

    public class LabelItem : Item
    {
        public LabelItem(string argId, string argLabel) : base(argId, argLabel)
        {
        }
    }

    public class ValidationResult
    {
        public ValidationResult() : this(new Dictionary<string, string>())
        {
        }

        public ValidationResult(IDictionary<string, string> argMessages)
        {
            Messages = argMessages;
        }

        /// <summary>Messages by field; none when the settings are valid.</summary>
        public IDictionary<string, string> Messages { get; }
    }

    public enum ProcessingSettingsVisibility
    {
        Full,
    }

    public enum SettingsEvent
    {
        ButtonClicked,
    }
}

namespace PhaseOne.Plugin.ProcessSettings
{
    public enum COProcessFileFormat
    {
        JPEG,
    }

    public enum COProcessMetadataIncludeKeywords
    {
        All,
    }

    public enum COProcessScaleMethod
    {
        LongEdge,
    }

    public enum COProcessSizeUnit
    {
        Pixel,
    }
}
