/*
 * Parses the XML markup of one task step into an action tag, an optional activity id and an
 * ordered list of name/value parameters, and gives case-insensitive read and write access to those
 * parameters. The AM_ parameters are decoded on every read into error-handling settings: the flow
 * change after an error, the error codes it covers and a numbered list of ErrorAction objects. Set
 * changes only the parameter list, so MarkupNoCDATA reflects edits while Markup keeps the text
 * first parsed. AmPluginComponent.CreateParam is the public way to build one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace AutoMate.Plugins
{
    /// <summary>
    /// The parsed AML of one step: its action tag, activity id and named parameters (the element's
    /// attributes, matched case-insensitively). Attributes starting with AM_ are the step's
    /// error-handling options.
    /// </summary>
    public class AmlParam : ICloneable
    {
        public enum OnErrorAlterFlowType
        {
            EndTask = 0,
            ContinueNextStep,
            BreakLoop,
            GoToLable,
            GoToStepNumber
        }

        private const string ActivityAttribute = "ACTIVITY";
        /// <summary>
        /// Position here is the enum value: the index found in this array is cast to
        /// ErrorActionType, so EMAIL at index 1 becomes ErrorActionSendEmail, and both lists must
        /// keep the same order.
        /// </summary>
        private static readonly string[] ErrorActionNames = { "SOUND", "EMAIL", "AWSLOG", "IMPORTATTACHMENTS", "SET", "RUN", "CLEAR", "USERLOG", "SYSTEMLOG" };

        /// <summary>
        /// A list rather than a dictionary keeps attribute order and allows names that differ only
        /// in case; every lookup returns the first match.
        /// </summary>
        private List<KeyValuePair<string, string>> _Parameters = new List<KeyValuePair<string, string>>();

        internal AmlParam(string markup)
        {
            Markup = markup;
            // XElement.Parse throws on malformed markup; only the root element's attributes are
            // read, and child elements and text are ignored.
            XElement element = XElement.Parse(markup);
            ActionTag = element.Name.LocalName;
            foreach (XAttribute a in element.Attributes())
            {
                // ACTIVITY in any case becomes ActivityId and is kept out of the parameters, so
                // GetParameters never lists it.
                if (a.Name.LocalName.Equals(ActivityAttribute, StringComparison.OrdinalIgnoreCase))
                    ActivityId = a.Value;
                else
                    _Parameters.Add(new KeyValuePair<string, string>(a.Name.LocalName, a.Value));
            }
        }

        public string Markup { get; private set; }

        /// <summary>The markup of the current parameter values.</summary>
        public string MarkupNoCDATA
        {
            get
            {
                // Rebuilt from the current state; the id is always written as upper-case ACTIVITY,
                // whatever case the source used.
                var element = new XElement(ActionTag);
                if (!string.IsNullOrEmpty(ActivityId))
                    element.SetAttributeValue(ActivityAttribute, ActivityId);
                foreach (var p in _Parameters)
                    element.SetAttributeValue(p.Key, p.Value);
                return element.ToString(SaveOptions.DisableFormatting);
            }
        }

        public string ActionTag { get; private set; }
        public string ActivityId { get; private set; }
        public ActivityInfo Activity { get; set; }

        /// <summary>Fills ActivityId from the resolved activity when the step named none.</summary>
        public void ApplyActivityConstraints(object constraints)
        {
            // Fills the id only when it is empty; an id the step named explicitly is never
            // replaced.
            if (string.IsNullOrEmpty(ActivityId) && Activity != null)
                ActivityId = Activity.GetMetadata().Id;
        }

        public IEnumerable<string> GetParameters() => _Parameters.Select(p => p.Key).ToList();

        public bool Has(string name) => IndexOf(name) >= 0;

        public string GetString(string name)
        {
            int i = IndexOf(name);
            return i < 0 ? null : _Parameters[i].Value;
        }

        public void Set(string name, string value)
        {
            // An update keeps the key's original casing; a new name is appended at the end.
            int i = IndexOf(name);
            if (i < 0)
                _Parameters.Add(new KeyValuePair<string, string>(name, value));
            else
                _Parameters[i] = new KeyValuePair<string, string>(_Parameters[i].Key, value);
        }

        public object Clone()
        {
            // MemberwiseClone shares Activity and the strings, but the parameter list is copied,
            // so Set on the copy leaves the original unchanged.
            var copy = (AmlParam)MemberwiseClone();
            copy._Parameters = new List<KeyValuePair<string, string>>(_Parameters);
            return copy;
        }

        private int IndexOf(string name) => _Parameters.FindIndex(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase));

        public OnErrorAlterFlowType OnErrorAlterFlow
        {
            get
            {
                // A missing AM_ONERROR becomes an empty string and falls to EndTask, as does any
                // unknown value; matching ignores case, so "continue" gives ContinueNextStep.
                switch ((GetString("AM_ONERROR") ?? string.Empty).ToUpperInvariant())
                {
                    case "CONTINUE": return OnErrorAlterFlowType.ContinueNextStep;
                    case "BREAKLOOP": return OnErrorAlterFlowType.BreakLoop;
                    case "GOTOLABEL": return OnErrorAlterFlowType.GoToLable;
                    case "GOTOSTEP": return OnErrorAlterFlowType.GoToStepNumber;
                    default: return OnErrorAlterFlowType.EndTask;
                }
            }
        }

        public string GotoLabel => GetString("AM_GOTOLABEL");

        public List<int> ErrorCodes
        {
            get
            {
                // "10, 20,,30" gives [10, 20, 30]; a non-numeric entry makes int.Parse throw
                // System.FormatException, not the FormatException declared in Plugins.cs.
                return (GetString("AM_ERRORCODES") ?? string.Empty)
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(c => int.Parse(c.Trim(), CultureInfo.InvariantCulture)).ToList();
            }
        }

        /// <summary>
        /// Only "true" in any letter case counts; a missing or other value means the codes are not
        /// exclusions.
        /// </summary>
        public bool ErrorCodesAreExclusions => string.Equals(GetString("AM_ERRORCODESEXCLUDE"), "True", StringComparison.OrdinalIgnoreCase);

        /// <summary>AM_ERRORACTION1, AM_ERRORACTION2 ... as "TYPE;param1;param2"; ";;" stays in a parameter.</summary>
        public List<ErrorAction> ErrorActions
        {
            get
            {
                var actions = new List<ErrorAction>();
                // Numbering starts at 1 and stops at the first missing number, so with 1, 2 and 4
                // present only 1 and 2 are read.
                for (int n = 1; Has("AM_ERRORACTION" + n); n++)
                {
                    List<string> parts = SplitAtSingleSemicolon(GetString("AM_ERRORACTION" + n));
                    // An unknown type name skips that one entry, but the scan goes on with the
                    // next number.
                    int type = Array.IndexOf(ErrorActionNames, parts[0].Trim().ToUpperInvariant());
                    if (type < 0)
                        continue;
                    // The parameters are the parts after the type; any ";;" inside them stays as
                    // two semicolons.
                    actions.Add(new ErrorAction((ErrorActionType)type, parts.Skip(1).ToList()));
                }
                return actions;
            }
        }

        private static List<string> SplitAtSingleSemicolon(string text)
        {
            var parts = new List<string>();
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != ';')
                    continue;
                // A ";;" pair is passed over, so "a;;;b" splits only at the third semicolon into
                // "a;;" and "b".
                if (i + 1 < text.Length && text[i + 1] == ';')
                {
                    i++;
                    continue;
                }
                parts.Add(text.Substring(start, i - start));
                start = i + 1;
            }
            // Adds the text after the last split, so "A;" gives "A" and "", and empty text gives
            // one empty part.
            parts.Add(text.Substring(start));
            return parts;
        }
    }

    public static class AmPluginComponent
    {
        /// <summary>
        /// The constructor is internal, so code outside the assembly builds an AmlParam through
        /// this method.
        /// </summary>
        public static AmlParam CreateParam(string aml) => new AmlParam(aml);
    }

    /// <summary>
    /// Declared in the same order as ErrorActionNames, which ErrorActions relies on when it casts
    /// an index.
    /// </summary>
    public enum ErrorActionType
    {
        ErrorActionSpeakText = 0,
        ErrorActionSendEmail,
        ErrorActionWriteToAWSLog,
        ErrorActionImportEmailAttachments,
        ErrorActionSet,
        ErrorActionRun,
        ErrorActionClear,
        ErrorActionWriteToUserLog,
        ErrorActionWriteToSystemLog
    }

    /// <summary>An action run when the step fails.</summary>
    public class ErrorAction
    {
        public ErrorAction(ErrorActionType type, List<string> parameters)
        {
            Type = type;
            Parameters = parameters;
        }

        public ErrorActionType Type { get; private set; }
        public List<string> Parameters { get; private set; }
    }
}
