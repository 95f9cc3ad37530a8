using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AutoMate.Plugins;
using AutoMate.Utilities.v11;

namespace AutoMate.Tasks.Serializers
{
    public interface ITaskReader : IDisposable
    {
        Task ReadRuntime(Uri taskUri, IPluginCoordinator pc);
        Task Deserialize(string aml, IPluginCoordinator pc);
        void DecryptAML(Task task, string password, IPluginCoordinator pc);
    }

    public static class TaskSerializer
    {
        /// <summary>A new reader each time; the callers dispose it.</summary>
        public static ITaskReader DefaultReader => new AmlTaskReader();
    }

    /// <summary>Reads task files (AML): a TASK element holding VARIABLE, ATTACHMENT and FUNCTION elements.</summary>
    internal class AmlTaskReader : ITaskReader
    {
        public Task ReadRuntime(Uri taskUri, IPluginCoordinator pc)
        {
            // The file name without its extension is the fallback name: a file named Backup.aml
            // gives "Backup" unless the root has a NAME attribute.
            var task = Read(File.ReadAllText(taskUri.LocalPath), Path.GetFileNameWithoutExtension(taskUri.LocalPath));
            task.Uri = taskUri;
            return task;
        }

        public Task Deserialize(string aml, IPluginCoordinator pc)
        {
            var task = Read(aml, null);
            task.Uri = new Uri("aml://" + task.Name + ".aml");
            return task;
        }

        /// <summary>Decrypts the body of an encrypted task and fills the task; a wrong password throws.</summary>
        public void DecryptAML(Task task, string password, IPluginCoordinator pc)
        {
            // The marker character is prepended because DecryptAutoMateString throws on text that
            // does not start with it; a wrong password throws there, too.
            string inner = StringManager.DecryptAutoMateString("\u0001" + task.EncryptedBody, password);
            // The decrypted text is the inner content, so it is wrapped in a TASK root to give
            // Fill the same shape as a plain task; the wrapper has no METAGUID, so Fill keeps the
            // one read from the outer root.
            Fill(task, XElement.Parse("<TASK>" + inner + "</TASK>"));
            // These run only after Fill returns, so if decryption or parsing throws, the task
            // stays encrypted and keeps its body.
            task.AMLIsEncrypted = false;
            task.EncryptedBody = null;
        }

        public void Dispose()
        {
        }

        private static Task Read(string aml, string defaultName)
        {
            // Whitespace is kept in element values; the encrypted body and attachment content are
            // trimmed where they are read.
            XElement root = XElement.Parse(aml, LoadOptions.PreserveWhitespace);
            // The root must be TASK in any case; anything else throws InvalidDataException before
            // a Task is created.
            if (!root.Name.LocalName.Equals("TASK", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The text is not a task: its root element is " + root.Name.LocalName + ".");
            var task = new Task { Name = Attr(root, "NAME") ?? defaultName };
            task.MetaGuid = Attr(root, "METAGUID");
            // Only "True" (in any case) marks the task encrypted; any other value or a missing
            // attribute means plain AML.
            if (string.Equals(Attr(root, "ENCRYPTED"), "True", StringComparison.OrdinalIgnoreCase))
            {
                task.AMLIsEncrypted = true;
                // XElement.Value joins all descendant text into one string, which is kept unparsed
                // until DecryptAML runs.
                task.EncryptedBody = root.Value.Trim();
            }
            else
                Fill(task, root);
            return task;
        }

        private static void Fill(Task task, XElement root)
        {
            // When this root has no METAGUID, for example the wrapper built by DecryptAML, the
            // value already on the task is kept.
            task.MetaGuid = Attr(root, "METAGUID") ?? task.MetaGuid;
            foreach (XElement e in root.Elements())
            {
                // Element names are upper-cased so that any casing matches; unknown elements are
                // skipped without error.
                switch (e.Name.LocalName.ToUpperInvariant())
                {
                    case "VARIABLE":
                        task.Variables.Add(ReadVariable(e));
                        break;
                    case "ATTACHMENT":
                        string source = Attr(e, "SOURCE");
                        task.Attachments.Add(new Attachment
                        {
                            Name = Attr(e, "NAME"),
                            SourceUri = source == null ? null : new Uri(source),
                            Content = string.IsNullOrWhiteSpace(e.Value) ? null : Convert.FromBase64String(e.Value.Trim())
                        });
                        break;
                    case "FUNCTION":
                        task.Functions.Add(ReadFunction(e));
                        break;
                }
            }
        }

        private static Variable ReadVariable(XElement e)
        {
            // A missing VALUE leaves DefaultValue null, which makes the variable count as a
            // required parameter.
            return new Variable
            {
                Name = Attr(e, "NAME"),
                Type = Enum<AMVariableType>(e, "TYPE", AMVariableType.Variable),
                DefaultValue = Attr(e, "VALUE"),
                Accessibility = Enum<AccessLevel>(e, "ACCESS", AccessLevel.Private),
                TextType = Enum<VariableTextType>(e, "TEXTTYPE", VariableTextType.NotSpecified),
                XSize = Int(e, "XSIZE"),
                YSize = Int(e, "YSIZE"),
                ZSize = Int(e, "ZSIZE")
            };
        }

        private static Function ReadFunction(XElement e)
        {
            var function = new Function
            {
                Name = Attr(e, "NAME"),
                Accessibility = Enum<AccessLevel>(e, "ACCESS", AccessLevel.Private),
                ReturnType = Enum<AMVariableType>(e, "RETURNTYPE", AMVariableType.Void)
            };
            // One counter serves every step of this function, nested ones included, so indexes
            // start at 0 and are unique within the function.
            int index = 0;
            foreach (XElement child in e.Elements())
            {
                // PARAMETER children may appear among the steps; they do not use up a step index.
                if (child.Name.LocalName.Equals("PARAMETER", StringComparison.OrdinalIgnoreCase))
                    function.Parameters.Add(ReadVariable(child));
                else
                    function.Steps.Add(ReadStep(child, function, ref index));
            }
            return function;
        }

        /// <summary>Steps are numbered in document order through every nesting level.</summary>
        private static IStep ReadStep(XElement e, IStepBlock parent, ref int index)
        {
            // Only "True" (in any case) disables a step.
            bool disabled = string.Equals(Attr(e, "AM_DISABLED"), "True", StringComparison.OrdinalIgnoreCase);
            string name = e.Name.LocalName;
            if (name.Equals("LABEL", StringComparison.OrdinalIgnoreCase))
                return new Label { Name = Attr(e, "NAME"), StepIndex = index++, Parent = parent, IsDisabled = disabled };
            if (name.Equals("COMMENT", StringComparison.OrdinalIgnoreCase))
                return new Comment { StepIndex = index++, Parent = parent, IsDisabled = disabled };

            // Only the tag and its attributes are kept, so a block's Aml has no nested steps: <IF
            // A="1"><X/></IF> gives <IF A="1" />.
            string aml = new XElement(e.Name, e.Attributes()).ToString(SaveOptions.DisableFormatting);
            // Any element with child elements becomes a block, whatever its name.
            ExecutableStep step = e.HasElements ? new ExecutableBlock { ElementName = name } : new ExecutableStep();
            step.Aml = aml;
            step.AmlParameters = AmPluginComponent.CreateParam(aml);
            // The parent is numbered before its children (pre-order): an IF gets 0, and its two
            // children get 1 and 2.
            step.StepIndex = index++;
            step.Parent = parent;
            step.IsDisabled = disabled;
            var block = step as ExecutableBlock;
            if (block != null)
                foreach (XElement child in e.Elements())
                    block.Steps.Add(ReadStep(child, block, ref index));
            return step;
        }

        private static string Attr(XElement e, string name)
        {
            // Takes the first attribute whose local name matches in any case, ignoring namespaces,
            // and returns null when there is none.
            return e.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        private static int Int(XElement e, string name)
        {
            string value = Attr(e, name);
            // A missing or empty attribute gives 0; non-numeric text throws FormatException.
            return string.IsNullOrEmpty(value) ? 0 : int.Parse(value);
        }

        private static T Enum<T>(XElement e, string name, T fallback) where T : struct
        {
            string value = Attr(e, name);
            // Parsing ignores case, so ACCESS="public" gives Public; an unknown name throws
            // ArgumentException, and Enum.Parse also accepts numeric text.
            return string.IsNullOrEmpty(value) ? fallback : (T)System.Enum.Parse(typeof(T), value, true);
        }
    }
}
