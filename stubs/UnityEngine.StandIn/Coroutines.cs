// Stand-in for Unity's coroutine scheduler: yields of null, WaitForSeconds(Realtime), WaitUntil/WaitWhile
// (CustomYieldInstruction), WaitForEndOfFrame, nested routines and other coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    internal static class Coroutines
    {
        private static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(owner, routine);
            s_Running.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine coroutine)
        {
            if (coroutine == null || coroutine.m_Owner != owner) return;
            coroutine.m_Done = true;
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_Running)
            {
                if (c.m_Owner == owner && c.m_Stack.Count > 0 && c.m_Stack.ToArray()[c.m_Stack.Count - 1] == routine) c.m_Done = true;
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Running)
            {
                if (c.m_Owner == owner) c.m_Done = true;
            }
        }

        internal static void Clear() => s_Running.Clear();

        /// <summary>Resumes what waits: the main pass after Update, or the end-of-frame pass.</summary>
        internal static void Tick(bool endOfFrame)
        {
            foreach (Coroutine c in s_Running.ToArray())
            {
                if (c.m_Done) continue;
                if (endOfFrame != c.m_Waiting is WaitForEndOfFrame) continue;
                if (!IsReady(c)) continue;
                Advance(c);
            }
            s_Running.RemoveAll(c => c.m_Done);
        }

        private static bool IsReady(Coroutine c)
        {
            switch (c.m_Waiting)
            {
                case null:
                    return Time.frameCount >= c.m_ResumeFrame;
                case WaitForSeconds w:
                    return Time.time >= c.m_ResumeTime;
                case WaitForSecondsRealtime w:
                    return Time.realtimeSinceStartup >= c.m_ResumeTime;
                case CustomYieldInstruction custom:
                    return !custom.keepWaiting;
                case Coroutine other:
                    return other.m_Done;
                case AsyncOperation operation:
                    return operation.isDone;
                case WaitForEndOfFrame _:
                    return true;
                default:
                    // WaitForFixedUpdate ends up here, so it resumes in the next frame's pass
                    // after Update. Unity resumes it after the next physics step, and this frame
                    // loop runs no FixedUpdate.
                    return Time.frameCount >= c.m_ResumeFrame;
            }
        }

        private static void Advance(Coroutine c)
        {
            while (!c.m_Done)
            {
                if (Object.IsNull(c.m_Owner))
                {
                    c.m_Done = true;
                    return;
                }
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.m_Done = true;
                    return;
                }
                if (!moved)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0)
                    {
                        c.m_Done = true;
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                {
                    c.m_Stack.Push(nested);
                    continue;
                }
                c.m_Waiting = current;
                c.m_ResumeFrame = Time.frameCount + 1;
                if (current is WaitForSeconds seconds) c.m_ResumeTime = Time.time + seconds.m_Seconds;
                else if (current is WaitForSecondsRealtime realtime) c.m_ResumeTime = Time.realtimeSinceStartup + realtime.waitTime;
                return;
            }
        }
    }
}

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Waiting;
        internal int m_ResumeFrame;
        internal float m_ResumeTime;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        private float m_WaitUntil = -1f;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }
}
