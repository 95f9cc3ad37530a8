/*
 * Discovers action plug-ins by reflection and resolves a parsed step to the activity that runs it.
 * PluginCoordinator loads the AutoMate.Actions.*.dll files of a folder, creates one instance per
 * concrete action class, and one per activity class whose [Activity] names an action already
 * loaded, linking it to that action. GetActivityInfo then takes an AmlParam, finds the action
 * whose [ActionMetadata] tag matches the step's tag, and picks an activity by id, or the default
 * one when the step names none. The enums and exception types here are shared with plug-ins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AutoMate.Tasks;

namespace AutoMate.Plugins
{
    /// <summary>
    /// A flags enum, so Console | Agent, value 3, marks an activity that runs in both.
    /// </summary>
    [Flags]
    public enum ExecutionSuite
    {
        Console = 1,
        Agent = 2
    }

    /// <summary>
    /// Returned by IActionRuntimeCallback.StartLoop.
    /// </summary>
    public enum StartLoopResult
    {
        Success = 0,
        AlreadyStarted
    }

    public enum TimeoutTimeUnit
    {
        Milliseconds = 0,
        Seconds,
        Minutes,
        Hours
    }

    /// <summary>Metadata of an action: its step tag, name and licence component id.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActionMetadataAttribute : Attribute
    {
        public string Tag { get; set; }
        public string Name { get; set; }
        public int LicenseId { get; set; }
    }

    /// <summary>Names the action an activity belongs to and whether its parameters are expanded.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public ActivityAttribute(Type action)
        {
            Action = action;
        }

        public Type Action { get; private set; }
        public bool ExpandRuntimeAttributes { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityMetadataAttribute : Attribute
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public ExecutionSuite SupportedSuite { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>An action; subclasses carry [ActionMetadata].</summary>
    public abstract class ActionInfo
    {
        /// <summary>
        /// inherit is false, so the attribute must sit on the concrete class itself; First throws
        /// InvalidOperationException when it is absent, and Tag and Name read it again by
        /// reflection on each call.
        /// </summary>
        public ActionMetadataAttribute GetMetadata() => (ActionMetadataAttribute)GetType().GetCustomAttributes(typeof(ActionMetadataAttribute), false).First();

        public string Tag => GetMetadata().Tag;
        public string Name => GetMetadata().Name;
    }

    /// <summary>An activity of an action; subclasses carry [Activity] and [ActivityMetadata].</summary>
    public abstract class ActivityInfo
    {
        /// <summary>
        /// Set by PluginCoordinator when it links the activity to its action.
        /// </summary>
        public ActionInfo Action { get; internal set; }

        public ActivityMetadataAttribute GetMetadata() => (ActivityMetadataAttribute)GetType().GetCustomAttributes(typeof(ActivityMetadataAttribute), false).First();

        public string Title => GetMetadata().Title;
    }

    /// <summary>
    /// Loads every AutoMate.Actions.*.dll of the application folder and keeps one instance per
    /// action and activity class.
    /// </summary>
    public class PluginCoordinator : IPluginCoordinator
    {
        /// <summary>
        /// Maps a library's file name, compared case-insensitively, to its full path.
        /// </summary>
        private readonly Dictionary<string, string> _Libraries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One shared instance per type; the lookup methods below hand out these same objects.
        /// </summary>
        private readonly Dictionary<Type, ActionInfo> _Actions = new Dictionary<Type, ActionInfo>();
        private readonly Dictionary<Type, ActivityInfo> _Activities = new Dictionary<Type, ActivityInfo>();

        public PluginCoordinator(string appPath)
        {
            // GetFiles searches only the top folder, not subfolders.
            foreach (string file in Directory.GetFiles(appPath, "AutoMate.Actions.*.dll"))
            {
                Type[] types;
                try
                {
                    // A file that fails to load or list its types is skipped and never added to
                    // _Libraries.
                    types = Assembly.LoadFile(file).GetExportedTypes();
                }
                catch (Exception)
                {
                    continue;
                }
                _Libraries[Path.GetFileName(file)] = file;
                // IsSubclassOf excludes the base class itself; CreateInstance needs a public
                // parameterless constructor and sits outside the try, so a failure there
                // propagates out of the constructor.
                foreach (Type type in types.Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(ActionInfo))))
                    _Actions[type] = (ActionInfo)Activator.CreateInstance(type);
                // Activities are linked after the actions of the same file, and _Actions grows
                // across files, so an activity can bind to an action from an earlier file but not
                // from a later one.
                foreach (Type type in types.Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(ActivityInfo))))
                {
                    var attr = (ActivityAttribute)type.GetCustomAttributes(typeof(ActivityAttribute), false).FirstOrDefault();
                    ActionInfo action;
                    // An activity without [Activity], or whose action was not loaded, is left out.
                    if (attr == null || !_Actions.TryGetValue(attr.Action, out action))
                        continue;
                    var activity = (ActivityInfo)Activator.CreateInstance(type);
                    activity.Action = action;
                    _Activities[type] = activity;
                }
            }
        }

        public ActivityInfo GetActivityInfo(AmlParam aml, ref bool isActionDefined)
        {
            // Takes the first action whose tag matches, ignoring case; if two share a tag,
            // dictionary order decides.
            ActionInfo action = _Actions.Values.FirstOrDefault(a => string.Equals(a.Tag, aml.ActionTag, StringComparison.OrdinalIgnoreCase));
            // Set on every path, so the caller learns whether the tag is known even when no
            // activity is returned.
            isActionDefined = action != null;
            if (action == null)
                return null;
            IEnumerable<ActivityInfo> activities = _Activities.Values.Where(a => a.Action == action);
            if (string.IsNullOrEmpty(aml.ActivityId))
                return activities.FirstOrDefault(a => a.GetMetadata().IsDefault);
            // The id matches ignoring case; an unknown id returns null while isActionDefined stays
            // true.
            return activities.FirstOrDefault(a => string.Equals(a.GetMetadata().Id, aml.ActivityId, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<string> GetLibraries() => _Libraries.Keys.ToList();

        /// <summary>
        /// The indexer throws KeyNotFoundException for an unknown name; names match ignoring case.
        /// </summary>
        public string GetRuntimeLibraryPath(string library) => _Libraries[library];

        public ActionInfo GetActionInstance(Type actionType)
        {
            ActionInfo action;
            // Returns null for a type that was never registered.
            return _Actions.TryGetValue(actionType, out action) ? action : null;
        }

        public ActivityInfo GetActivityInstance(Type activityType)
        {
            ActivityInfo activity;
            return _Activities.TryGetValue(activityType, out activity) ? activity : null;
        }

        /// <summary>
        /// Returns a copy, so later changes to the registry don't affect it.
        /// </summary>
        public IEnumerable<ActionInfo> GetActionInstances() => _Actions.Values.ToList();
    }

    /// <summary>An error raised by an activity, with its error code.</summary>
    public class AutoMateException : Exception
    {
        public AutoMateException(string message, int code) : base(message)
        {
            Code = code;
        }

        public int Code { get; private set; }
    }

    /// <summary>A parameter value that is not a whole number.</summary>
    public class FormatException : Exception
    {
        /// <summary>
        /// FormatException("Timeout") gives the message "The parameter Timeout is not a whole
        /// number."; inside this namespace the name refers to this class, not
        /// System.FormatException.
        /// </summary>
        public FormatException(string paramName) : base("The parameter " + paramName + " is not a whole number.")
        {
        }
    }

    public class MissingRequiredParameterException : Exception
    {
        public MissingRequiredParameterException(string paramName) : base("The parameter " + paramName + " is missing.")
        {
        }
    }
}
