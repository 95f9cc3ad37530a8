using AutoMate.Interpreter.API;

namespace AutoMate.Interpreter
{
    public partial class AutoMateInterpreter
    {
        /// <summary>Pauses the running task; the threaded interpreter suspends its worker instead.</summary>
        public virtual void Suspend()
        {
            PauseTask();
        }

        /// <summary>Starts a paused task again.</summary>
        public virtual void Resume()
        {
            if (State == TaskInterpreterState.Paused)
                StartTask();
        }
    }
}
