// Stand-in for MelonLoader, the mod loader, which can't run here. It is not the loader: it holds only
// the members that the mod calls. The host (example/) does the loader's part: it finds the mod by its
// MelonInfo attribute, creates it, calls its hooks and steps the coroutines once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }
    }

    public abstract class MelonMod
    {
        private MelonLogger.Instance _logger;
        public MelonLogger.Instance LoggerInstance =>
            _logger ??= new MelonLogger.Instance(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        // One line a message, with the mod's name.
        public class Instance
        {
            private readonly string name;
            public Instance(string name) { this.name = name; }
            public void Msg(string txt) => Console.WriteLine("[" + name + "] " + txt);
            public void Warning(string txt) => Console.WriteLine("[" + name + "] [Warning] " + txt);
        }
    }

    public static class MelonCoroutines
    {
        private class Running
        {
            public IEnumerator routine;
            public float wait;
        }

        private static readonly List<Running> running = new List<Running>();

        public static object Start(IEnumerator routine)
        {
            running.Add(new Running { routine = routine });
            return routine;
        }

        // The loader's part, called by the host once a frame: each coroutine started before this frame
        // runs to its next yield, unless a WaitForSeconds still holds it.
        public static void Step()
        {
            foreach (var r in running.ToArray())
            {
                r.wait -= Time.deltaTime;
                if (r.wait > 0f) continue;
                if (!r.routine.MoveNext()) { running.Remove(r); continue; }
                r.wait = r.routine.Current is WaitForSeconds w ? w.seconds : 0f;
            }
        }
    }
}
