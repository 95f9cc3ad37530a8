/*
 * Describes when a breakpoint should stop: always, at an exact hit count, at a hit count or more,
 * or on an expression being true or false. Callers count hits with IncrementHitCount and read
 * IsHitCountReached. The constructor chosen fixes the type.
 */
using AutoMate.Interpreter.API;


namespace AutoMate.Interpreter
{
    public class RuntimeBreakpoint
    {
        public int HitCount { get; private set; }
        public int CurrentHitCount { get; private set; }
        public string Expression { get; private set; }
        public RuntimeBreakpointType BreakpointType { get; private set; }
        public bool IsHitCountReached
        {
            get{ return HitCountReached();}
        }

        /// <summary>
        /// BreakpointType keeps its zero value, Always, and HitCount stays 0, so this breakpoint
        /// reports reached on every hit.
        /// </summary>
        public RuntimeBreakpoint()
        {
            Expression = string.Empty;
        }
        public RuntimeBreakpoint(int theHitCount, bool OrMore = false)
        {
            Expression = string.Empty;
            HitCount = theHitCount;
            if (OrMore)
                BreakpointType = RuntimeBreakpointType.OnHitCountOrMore;
            else
                BreakpointType = RuntimeBreakpointType.OnHitCount;
        }
        public RuntimeBreakpoint(string theExpression, bool OnTrue = true)
        {
            Expression = theExpression;
            if (OnTrue)
                BreakpointType = RuntimeBreakpointType.OnExpressionTrue;
            else
                BreakpointType = RuntimeBreakpointType.OnExpressionFalse;
                
        }
        public RuntimeBreakpoint Copy()
        {
            // MemberwiseClone copies CurrentHitCount too. The copy starts at the same count, then
            // counts on its own, since the counts are value-type ints.
            var bp = (RuntimeBreakpoint)this.MemberwiseClone();
            return bp;
        }
        public void IncrementHitCount()
        {
            CurrentHitCount++;
        }

        private bool HitCountReached()
        {
            bool reached = false;
            switch (BreakpointType)
            {
                case RuntimeBreakpointType.Always:
                    reached = true;
                    break;

                case RuntimeBreakpointType.OnHitCount:
                    // With HitCount 3, this is true only after the third increment; the fourth
                    // gives false again.
                    reached = (HitCount == CurrentHitCount);
                    break;

                case RuntimeBreakpointType.OnHitCountOrMore:
                    // With HitCount 3, this is true after the third increment and every one after
                    // it.
                    reached = (CurrentHitCount >= HitCount);
                    break;

                // Both expression types return false here. Expression is stored, but this class
                // does not evaluate it.
                case RuntimeBreakpointType.OnExpressionTrue:
                    break;

                case RuntimeBreakpointType.OnExpressionFalse:
                    break;
            }
            return reached;
        }

        public enum RuntimeBreakpointType
        {
            Always,
            OnHitCount,
            OnHitCountOrMore,
            OnExpressionTrue,
            OnExpressionFalse,
        }
    }
}
