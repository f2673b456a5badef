// Stand-in for Unity's player loop (no Unity here): the frame as Unity runs it, its messages,
// coroutines and time, driven by play/ at real time or by a test one fixed step at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The frame loop and the hooks that play/ and the tests drive it with.</summary>
    public static partial class EngineLoop
    {
        /// <summary>
        /// Runs Unity's frame order only when Step or Run is called: FixedUpdate, Start, Update,
        /// coroutines, LateUpdate, OnGUI, then end-of-frame destroys. Behaviours sit in one list
        /// sorted by DefaultExecutionOrder, and their messages are found by name and called through
        /// delegates cached per type. Every clock moves by the step it is given and is never read
        /// from the system clock.
        /// </summary>
        private const float FixedStep = 0.02f;
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> DestroyQueue = new List<Object>();
        private static readonly List<Routine> Routines = new List<Routine>();
        private static readonly Dictionary<(Type, string, bool), Func<MonoBehaviour, object, object>> Invokers =
            new Dictionary<(Type, string, bool), Func<MonoBehaviour, object, object>>();
        private static float _fixedTime;
        private static bool _quitRequested;

        /// <summary>The arguments the game was started with.</summary>
        internal static string[] Arguments { get; private set; } = new string[0];

        /// <summary>Set once the game has quit; the loop runs no more frames.</summary>
        public static bool HasQuit { get; private set; }

        /// <summary>Every exception a script threw (Unity logs them and goes on).</summary>
        public static readonly List<string> Errors = new List<string>();

        static partial void BeginFrameDevices();
        static partial void BeginGui();
        static partial void EndGui();
        static partial void SaveOnQuit();

        /// <summary>Starts the game: runs its [RuntimeInitializeOnLoadMethod] methods, those
        /// before the scene load first.</summary>
        public static void Boot(string[] arguments, params Assembly[] game)
        {
            Arguments = arguments ?? new string[0];
            // Unity guarantees no order among these methods. Here, within each load type, they run
            // sorted by the declaring type's full name and then by method name, ordinally.
            var methods = game.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.attribute != null)
                .OrderBy(x => x.attribute.LoadType == RuntimeInitializeLoadType.BeforeSceneLoad ? 0 : 1)
                .ThenBy(x => x.method.DeclaringType.FullName, StringComparer.Ordinal)
                .ThenBy(x => x.method.Name, StringComparer.Ordinal)
                .ToList();
            foreach (var (method, _) in methods)
            {
                try
                {
                    method.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Report(method.DeclaringType.Name + "." + method.Name, e.InnerException);
                }
            }
        }

        /// <summary>Runs the game for that many seconds of frames of the given length.</summary>
        public static void Run(float seconds, float step = FixedStep)
        {
            for (float t = 0f; t < seconds - 1e-4f && !HasQuit; t += step)
                Step(step);
        }

        /// <summary>One frame: input, FixedUpdate, Start, Update, coroutines, LateUpdate, OnGUI,
        /// then what was destroyed goes.</summary>
        public static void Step(float deltaSeconds)
        {
            if (HasQuit) return;
            float delta = Math.Min(deltaSeconds, 1f / 3f);
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaSeconds;
            Time.unscaledTime += deltaSeconds;
            // In Unity, realtimeSinceStartup reads the wall clock. Here it moves by the given
            // step, as unscaledTime does, so WaitForSecondsRealtime counts stepped time and a test
            // can skip ahead without waiting.
            Time.realtimeSinceStartup += deltaSeconds;
            Time.deltaTime = delta;
            Time.time += delta;

            BeginFrameDevices();
            RunStarts();
            _fixedTime += delta;
            while (_fixedTime >= FixedStep)
            {
                _fixedTime -= FixedStep;
                Time.deltaTime = FixedStep;
                Phase("FixedUpdate");
                Time.deltaTime = delta;
            }
            RunStarts();
            Phase("Update");
            RunRoutines();
            Phase("LateUpdate");
            BeginGui();
            Phase("OnGUI");
            EndGui();
            EndFrame();
        }

        internal static void Register(MonoBehaviour behaviour)
        {
            int order = OrderOf(behaviour.GetType());
            int at = Behaviours.Count;
            while (at > 0 && OrderOf(Behaviours[at - 1].GetType()) > order) at--;
            Behaviours.Insert(at, behaviour);
        }

        private static int OrderOf(Type type) => type.GetCustomAttribute<DefaultExecutionOrder>(true)?.Order ?? 0;

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (mb.Started || !mb.Awoken || !mb.isActiveAndEnabled) continue;
                mb.Started = true;
                if (Call(mb, "Start", null) is IEnumerator routine) StartCoroutine(mb, routine);
            }
        }

        private static void Phase(string message)
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
                if (mb.Awoken && mb.isActiveAndEnabled && (mb.Started || message == "OnGUI")) Call(mb, message, null);
        }

        /// <summary>Calls a message method (public or private) on a behaviour; what it throws is
        /// reported and the frame goes on.</summary>
        internal static object Call(MonoBehaviour behaviour, string message, object argument)
        {
            var key = (behaviour.GetType(), message, argument != null);
            if (!Invokers.TryGetValue(key, out var invoke))
                Invokers[key] = invoke = MakeInvoker(key.Item1, message, argument != null) ?? (argument != null ? MakeInvoker(key.Item1, message, false) : null);
            if (invoke == null) return null;
            try
            {
                return invoke(behaviour, argument);
            }
            catch (Exception e)
            {
                Report(behaviour.GetType().Name + "." + message, e);
                return null;
            }
        }

        private static Func<MonoBehaviour, object, object> MakeInvoker(Type type, string message, bool withArgument)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    ParameterInfo[] parameters = m.GetParameters();
                    if (m.Name != message || m.IsGenericMethod || parameters.Length != (withArgument ? 1 : 0)) continue;
                    var target = Expression.Parameter(typeof(MonoBehaviour));
                    var argument = Expression.Parameter(typeof(object));
                    Expression[] args = withArgument ? new Expression[] { Expression.Convert(argument, parameters[0].ParameterType) } : new Expression[0];
                    Expression call = Expression.Call(Expression.Convert(target, m.DeclaringType), m, args);
                    Expression body = m.ReturnType == typeof(void)
                        ? Expression.Block(call, Expression.Constant(null, typeof(object)))
                        : Expression.Convert(call, typeof(object));
                    return Expression.Lambda<Func<MonoBehaviour, object, object>>(body, target, argument).Compile();
                }
            return null;
        }

        private static void Report(string where, Exception e)
        {
            string text = $"{e.GetType().Name} in {where}: {e.Message}\n{e.StackTrace}";
            Errors.Add(text);
            Console.Error.WriteLine(text);
        }

        // -- Coroutines ---------------------------------------------------------

        private sealed class Routine
        {
            public MonoBehaviour Owner;
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public Func<bool> Ready;
            public int SteppedFrame;
            public Coroutine Handle;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (owner.gameObject == null || !owner.gameObject.ActiveInHierarchy)
            {
                Report(owner.GetType().Name + ".StartCoroutine", new InvalidOperationException("Coroutine couldn't be started because the game object is inactive."));
                return null;
            }
            var r = new Routine { Owner = owner, Handle = new Coroutine() };
            r.Stack.Push(routine);
            Advance(r);
            if (!r.Handle.Done) Routines.Add(r);
            return r.Handle;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Routine r in Routines)
                if (ReferenceEquals(r.Owner, owner)) r.Handle.Done = true;
        }

        private static void RunRoutines()
        {
            foreach (Routine r in Routines.ToArray())
            {
                if (r.Handle.Done) continue;
                if (r.Owner == null || !r.Owner.gameObject.ActiveInHierarchy) { r.Handle.Done = true; continue; }
                bool ready = r.Ready == null ? r.SteppedFrame < Time.frameCount : r.Ready();
                if (ready) Advance(r);
            }
            Routines.RemoveAll(r => r.Handle.Done);
        }

        private static void Advance(Routine r)
        {
            r.Ready = null;
            r.SteppedFrame = Time.frameCount;
            while (true)
            {
                IEnumerator top = r.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Report(r.Owner.GetType().Name + " coroutine", e);
                    r.Handle.Done = true;
                    return;
                }
                if (!moved)
                {
                    r.Stack.Pop();
                    if (r.Stack.Count == 0) { r.Handle.Done = true; return; }
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        float until = Time.time + wait.Seconds;
                        r.Ready = () => Time.time >= until;
                        return;
                    case WaitForSecondsRealtime wait:
                        float untilReal = Time.realtimeSinceStartup + wait.Seconds;
                        r.Ready = () => Time.realtimeSinceStartup >= untilReal;
                        return;
                    case IEnumerator nested:
                        r.Stack.Push(nested);
                        continue;
                    case Coroutine other:
                        r.Ready = () => other.Done;
                        return;
                    case AsyncOperation operation:
                        r.Ready = () => operation.isDone;
                        return;
                    default:
                        return;
                }
            }
        }

        // -- Destroy and quit ---------------------------------------------------

        internal static void QueueDestroy(Object o)
        {
            if (!DestroyQueue.Contains(o)) DestroyQueue.Add(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.IsDestroyed) return;
            switch (o)
            {
                case GameObject go:
                    DestroyTree(go);
                    break;
                // Destroying a Transform is ignored here without a word, while Unity refuses it
                // and logs an error.
                case Transform _:
                    break;
                case Component c:
                    Retire(c, c.gameObject.ActiveInHierarchy);
                    c.gameObject.Detach(c);
                    break;
                default:
                    o.IsDestroyed = true;
                    break;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transform.Children.ToArray())
                DestroyTree(child.gameObject);
            bool active = go.ActiveInHierarchy;
            foreach (Component c in go.Components.ToArray())
                if (!(c is Transform)) Retire(c, active);
            go.transform.Unlink();
            go.transform.IsDestroyed = true;
            go.IsDestroyed = true;
            GameObject.Forget(go);
        }

        private static void Retire(Component c, bool active)
        {
            if (c.IsDestroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.Awoken && mb.enabled && active) Call(mb, "OnDisable", null);
                StopCoroutines(mb);
                if (mb.Awoken) Call(mb, "OnDestroy", null);
            }
            c.IsDestroyed = true;
        }

        private static void EndFrame()
        {
            while (DestroyQueue.Count > 0)
            {
                Object[] batch = DestroyQueue.ToArray();
                DestroyQueue.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            Behaviours.RemoveAll(b => b.IsDestroyed);
            if (_quitRequested) Quit();
        }

        internal static void RequestQuit() => _quitRequested = true;

        private static void Quit()
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
                if (mb.Awoken && mb.isActiveAndEnabled) Call(mb, "OnApplicationQuit", null);
            SaveOnQuit();
            foreach (GameObject go in GameObject.Live.ToArray())
                if (!go.IsDestroyed && go.transform.parent is null) DestroyTree(go);
            HasQuit = true;
        }
    }

    /// <summary>Frame time, read by the game; set by the loop.</summary>
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>What a coroutine can yield to wait.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine; yielding it waits for its end.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal bool Done;
    }

    /// <summary>Waits that many seconds of game time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    /// <summary>Waits that many seconds of real time.</summary>
    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;

        public WaitForSecondsRealtime(float time)
        {
            Seconds = time;
        }
    }

    /// <summary>Work that finishes later; a coroutine yielding it waits until isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone => IsDone;

        internal virtual bool IsDone => true;
    }
}
