// Stand-in for Unity's coroutines and yield instructions, run by the frame loop after Update.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    /// <summary>
    /// Here a YieldInstruction that Coroutine.Ready times itself; in Unity it is a
    /// CustomYieldInstruction, so it is also an IEnumerator.
    /// </summary>
    public class WaitForSecondsRealtime : YieldInstruction
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// This base class is always done; Unity's AsyncOperation reports false until its operation
        /// finishes.
        /// </summary>
        public virtual bool isDone => true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour _owner;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool _done;
        object _wait;
        float _until;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        // Whether what the routine last yielded lets it go on this frame.
        internal bool Ready()
        {
            switch (_wait)
            {
                case null: return true;
                case WaitForSecondsRealtime _: return Time.unscaledTime >= _until;
                case Coroutine c: return c._done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal void Advance()
        {
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Lifecycle.Report(e); Finish(); return; }
                if (_done) return;
                if (!more) { _stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                _wait = y;
                if (y is WaitForSecondsRealtime wr) _until = Time.unscaledTime + wr.waitTime;
                else if (y is AsyncOperation op && op.isDone) { _wait = null; }
                return;
            }
            Finish();
        }

        void Finish()
        {
            _done = true;
            _owner._coroutines.Remove(this);
        }
    }
}
