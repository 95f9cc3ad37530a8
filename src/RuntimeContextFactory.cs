using System;
using AutoMate.Interpreter.Runtime;
using AutoMate.Tasks;
using AutoMate.Interpreter;

namespace AutoMate.Interpreter
{
    class RuntimeContextFactory
    {

        public static RuntimeContext CreateRuntimeContext(string AMLFile, string Password, AutoMateInterpreter HostInterpreter, IPluginCoordinator _Pc, RuntimeContext theParentContext)
        {
            RuntimeContext theContext = new RuntimeContext(HostInterpreter, theParentContext);

            // The path is turned into a file URI by plain string formatting, with no escaping.
            Uri TaskUri = new Uri(string.Format("file://{0}",AMLFile));

            // creates the runtime task
            Task task;
            using (Tasks.Serializers.ITaskReader r = Tasks.Serializers.TaskSerializer.DefaultReader)
            {
                task = r.ReadRuntime(TaskUri, _Pc);
            }

            // if the AML is an encrypted AML, decrypt it using
            // the password passed by the user
            if (task.AMLIsEncrypted)
            {
                using (var reader = Tasks.Serializers.TaskSerializer.DefaultReader)
                    reader.DecryptAML(task, Password, _Pc);
            }

            // this sets up dictionaries and queues for the interpreter
            theContext.ResetExecution(task, _Pc);

            return theContext;
        }
    }
}
