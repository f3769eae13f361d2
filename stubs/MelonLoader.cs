// Stand-in for MelonLoader, the host that loads the mod: only the members the mod calls.
using System;
using System.Collections;
using System.IO;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string txt) => Console.WriteLine(txt);
        public static void Error(string txt) => Console.Error.WriteLine(txt);
    }

    public static class MelonCoroutines
    {
        /// <summary>No frames are rendered here, so each frame passes at once and the routine runs to its end.</summary>
        public static object Start(IEnumerator routine)
        {
            while (routine.MoveNext()) { }
            return routine;
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>The folder UserData beside the running program, created when asked for.</summary>
        public static string UserDataDirectory =>
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "UserData")).FullName;
    }
}
