// Stand-in for the Elravo host's API: the host's services (manifest, texts, progress output,
// message box, commands, licences, hashes).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Input;
using Elravo.ModelFramework;

namespace Elravo.Utils
{
    public enum LogEntryType
    {
        Key,
        Warning,
        ErrorMessage
    }

    /// <summary>
    /// The host's progress bar and output pane for one report run.
    /// </summary>
    public class ProgressSegment
    {
        public double MaxProgress { get; private set; }

        public double CurrentValue { get; private set; }

        public void SetMaxProgress(double aMaxProgress)
        {
            MaxProgress = aMaxProgress;
        }

        public virtual void SetProgress(double aValue)
        {
            CurrentValue = aValue;
        }

        public virtual void ReportProgress(string aMessage, bool aShowInOutput, LogEntryType aType)
        {
            Console.WriteLine(aType + ": " + aMessage);
        }
    }
}

namespace Elravo.Utils.Manifests
{
    public class ApplicationManifest
    {
        public static ApplicationManifest Instance { get; } = new ApplicationManifest();

        /// <summary>
        /// The program's folder, with a trailing separator.
        /// </summary>
        public string BasePath { get; set; } = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        /// <summary>
        /// False when the host runs in batch mode, without a user to answer.
        /// </summary>
        public bool IsInteractive { get; set; } = true;
    }
}

namespace Elravo.Utils.Exceptions
{
    public class BaseException : Exception
    {
        /// <summary>
        /// A message that starts with "/" is a text key, shown in the host's language.
        /// </summary>
        public BaseException(string aMessage)
            : base(aMessage.StartsWith("/") ? RootModel.Instance.TextRepository.LocalizeStringNoFormat(aMessage.Substring(1)) : aMessage)
        {
        }
    }
}

namespace Elravo.Utils.StaticUtils
{
    public static class HashUtils
    {
        /// <summary>
        /// 32-bit FNV-1a hash of the text's UTF-8 bytes.
        /// </summary>
        public static uint GetStringHash(string aText)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(aText))
            {
                hash = (hash ^ b) * 16777619;
            }
            return hash;
        }

        public static ushort FoldHash32(uint aHash)
        {
            return (ushort)((aHash >> 16) ^ (aHash & 0xFFFF));
        }
    }

    public static class DebugUtils
    {
        public static void Verify(bool aCondition)
        {
            System.Diagnostics.Debug.Assert(aCondition);
        }
    }
}

namespace Elravo.Utils.Data
{
    public class FileCategory
    {
        public enum Names
        {
            Image,
            Video,
            Audio,
            Document
        }

        public FileCategory(Names aCategory)
        {
            Category = aCategory;
        }

        public Names Category { get; private set; }
    }
}

namespace Elravo.Tools.Licensing
{
    public static class LicenseGlobals
    {
        public const string AccessExport = "AccessExport";
    }
}

namespace Elravo.ModelFramework.Localization
{
    /// <summary>
    /// The host's texts: lines of key=text read from a texts file; an unknown key comes back as is.
    /// </summary>
    public class TextRepository
    {
        private readonly Dictionary<string, string> mTexts = new Dictionary<string, string>();

        public void Load(string aFileName)
        {
            foreach (string line in File.ReadAllLines(aFileName))
            {
                int split = line.IndexOf('=');
                if (split > 0 && !line.StartsWith("#"))
                    mTexts[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }

        public string LocalizeStringNoFormat(string aKey)
        {
            string text;
            return mTexts.TryGetValue(aKey, out text) ? text : aKey;
        }

        /// <summary>
        /// A text by its key, as the host's views bind them.
        /// </summary>
        public string this[string aKey]
        {
            get { return LocalizeStringNoFormat(aKey); }
        }

        public string LocalizeString(string aKey, params object[] aParams)
        {
            return string.Format(LocalizeStringNoFormat(aKey), aParams);
        }
    }

    public class MultiLanguageTextModel
    {
        public ulong Id { get; set; }
        public string Text { get; set; }
    }
}

namespace Elravo.Localization
{
    public class LocalizationHelper
    {
        public static LocalizationHelper Instance { get; } = new LocalizationHelper();

        public string GetText(ModelFramework.Localization.MultiLanguageTextModel aText)
        {
            return aText == null ? null : aText.Text;
        }
    }
}

namespace Elravo.Wpf.Framework.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> mExecute;

        public DelegateCommand(Action<object> aExecute)
        {
            mExecute = aExecute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object aParameter)
        {
            return true;
        }

        public void Execute(object aParameter)
        {
            mExecute(aParameter);
        }
    }
}

namespace Elravo.Wpf.Framework.Windows
{
    /// <summary>
    /// The host's message box; here the message goes to the host's error output.
    /// </summary>
    public static class MessageBoxEx
    {
        public static void Show(string aMessage)
        {
            Console.Error.WriteLine(aMessage);
        }
    }
}

namespace Elravo.Wpf.Framework.Graph
{
    public struct WorldPoint
    {
        public WorldPoint(double aX, double aY)
        {
            X = aX;
            Y = aY;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }
}

namespace Elravo.ModelFramework
{
    public class PropertyChangedNotifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string aPropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(aPropertyName));
        }
    }

    public class RootModel
    {
        public static RootModel Instance { get; } = new RootModel();

        public Localization.TextRepository TextRepository { get; } = new Localization.TextRepository();
    }
}

// Namespaces that the plug-in names in using directives without taking a type from them.
namespace Elravo.Utils.Trace { internal static class NamespaceMarker { } }
namespace Elravo.Utils.Macros { internal static class NamespaceMarker { } }
namespace Elravo.ElravoObject { internal static class NamespaceMarker { } }
namespace Elravo.Models.Voice { internal static class NamespaceMarker { } }
namespace Elravo.Reporting.Shared.Resources { internal static class NamespaceMarker { } }
